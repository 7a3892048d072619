/*
 * Checks the RallaRen command factory in both directions: Create must write exact byte arrays, and
 * TryParse must read the same fields back. Each array holds, in order, the header, a one- or
 * two-byte command, a length field and the parameter bytes.
 */
using LorviRio.MgmtTool.Shared.RallaRen;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Shared;

public class RallaRenCodecTests
{
	private readonly RallaRenCommandFactory _factory = new(NullLogger<RallaRenCommand>.Instance);

	[Fact]
	public void GetAndSetWithOneAndTwoByteCommandsEncodeAndDecode()
	{
		// VZ1 GET power: 1-byte header, 1-byte command
		Assert.Equal(new byte[] { 0x00, 0x30, 0x00 }, _factory.Create(0x00, 0x30).ToByteArray());
		// CB GET power: 2-byte command
		Assert.Equal(new byte[] { 0x08, 0xCB, 0x0C, 0x00 }, _factory.Create(0x08, 0xCB0C).ToByteArray());
		// CB SET login with a payload
		var login = _factory.Create(0x09, 0xCB42, [0x02, 0x08, .. "Password"u8.ToArray()], null).ToByteArray();
		// The length byte 0x0A is 10: the two leading parameter bytes plus the eight ASCII bytes
		// of Password.
		Assert.Equal(new byte[] { 0x09, 0xCB, 0x42, 0x0A, 0x02, 0x08, 0x50, 0x61, 0x73, 0x73, 0x77, 0x6F, 0x72, 0x64 }, login);

		var parsed = _factory.TryParse(login);
		Assert.True(parsed.IsSetCommand);
		Assert.True(parsed.Is2ByteCommand);
		Assert.Equal(0xCB42, parsed.Command);
		Assert.Equal(10u, parsed.ParamLength);
		// Param holds the whole parameter, so skipping its first two bytes leaves only the
		// password.
		Assert.Equal("Password"u8.ToArray(), parsed.Param[2..]);

		var vzReply = _factory.TryParse([0x00, 0x30, 0x01, 0x01]);
		Assert.False(vzReply.Is2ByteCommand);
		Assert.Equal(0x30, vzReply.Command);
		Assert.Equal(new byte[] { 0x01 }, vzReply.Param);
	}

	[Fact]
	public void TaggedReplyAndErrorReplyDecode()
	{
		// Four tag bytes sit between header 0x18 and the command, and Create is expected to put a
		// tag in the same place.
		var tagged = _factory.TryParse([0x18, 0x01, 0x02, 0x03, 0x04, 0xCB, 0x0C, 0x01, 0x01]);
		Assert.True(tagged.HasTaggedHeader);
		Assert.Equal(new byte[] { 1, 2, 3, 4 }, tagged.Tag);
		Assert.Equal(0xCB0C, tagged.Command);
		Assert.Equal(new byte[] { 0x01 }, tagged.Param);
		Assert.Equal(new byte[] { 0x18, 0x01, 0x02, 0x03, 0x04, 0xCB, 0x0C, 0x00 }, _factory.Create(0x18, 0xCB0C, [1, 2, 3, 4]).ToByteArray());

		// In this reply the byte after the command is read as an error code, not as a length.
		var error = _factory.TryParse([0x88, 0xCB, 0x0C, 0x08]);
		Assert.True(error.IsErrorReply);
		Assert.Equal(RallaRenErrors.AuthRequired, error.ErrorCode);
	}

	[Fact]
	public void LongParametersTakeTheLengthFieldsOfTheirHeaders()
	{
		// firmware data: SET with a 2-byte length
		var chunk = _factory.Create(0x0D, 0xCB30, new byte[300], null).ToByteArray();
		// 300 is 0x012C, so the length field is written big-endian as 0x01 0x2C.
		Assert.Equal(new byte[] { 0x0D, 0xCB, 0x30, 0x01, 0x2C }, chunk[..5]);
		Assert.Equal(300u, _factory.TryParse(chunk).ParamLength);
		// settings archive: 2-byte header with a 4-byte length
		var archive = _factory.Create(0x0B01, 0xCD02, new byte[70000], null).ToByteArray();
		// 70000 is 0x00011170, so four length bytes follow the two header bytes and the command.
		Assert.Equal(new byte[] { 0x0B, 0x01, 0xCD, 0x02, 0x00, 0x01, 0x11, 0x70 }, archive[..8]);
		Assert.Equal(70000u, _factory.TryParse(archive).ParamLength);
	}
}
