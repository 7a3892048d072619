/*
 * Checks the pieces the firmware jobs rest on without starting the program: the wgz header parser
 * and the RAUC bundle parser against files built by FirmwareFiles, the firmware list XML parser,
 * the version comparer and the download progress tracker. The parsers take paths, so Write first
 * puts the test bytes into a temporary folder owned by the test instance, and Dispose removes that
 * folder with everything written into it.
 */
using System.Text;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;
using LorviRio.MgmtTool.Api.Services.Firmware.Parsers;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Firmware;

/// <summary>
/// The firmware file formats, the order of versions and the download progress the firmware jobs rest on
/// </summary>
public sealed class FirmwareRuleTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder and file names
	/// from different tests never clash.
	/// </summary>
	private readonly string _folder = Directory.CreateTempSubdirectory("lorvirio-fw-rules").FullName;

	public void Dispose() => Directory.Delete(_folder, true);

	private string Write(string name, byte[] content)
	{
		var path = Path.Combine(_folder, name);
		File.WriteAllBytes(path, content);
		return path;
	}

	[Fact]
	public void WgzParserReadsTheHeaderAndRefusesOtherFiles()
	{
		var parser = new FWFileWgzParser(NullLogger<FWFileWgzParser>.Instance);
		// The file on disk has a .tmp name, and the second argument is the name reported back. The
		// device types text "CB1, CBC" comes back as two entries, with the space dropped.
		var file = parser.GetFWFileInfo(Write("upload.tmp", FirmwareFiles.Wgz(23, 1, "1.61a", "42", "CB1, CBC")), "CB1_V1.61a.wgz");
		Assert.Equal(("CB1_V1.61a.wgz", 23, 1, "1.61a", "42", false), (file.FileName, file.FWType, file.FWGroup, file.Version, file.BuildNumber, file.IsRaucb));
		Assert.Equal(["CB1", "CBC"], file.DeviceTypes);

		Assert.Null(parser.GetFWFileInfo(Write("text.wgz", Encoding.UTF8.GetBytes("no firmware at all"))));
		// Ten bytes hold the 4-byte magic, type and group, the version length 5 and just one byte
		// of "1.61a", so the header ends inside the version text.
		Assert.Null(parser.GetFWFileInfo(Write("cut.wgz", FirmwareFiles.Wgz(23, 1, "1.61a")[..10])));
	}

	[Fact]
	public void RaucParserReadsTheSignedManifestAndRefusesOtherFiles()
	{
		var parser = new FWFileRaucParser();
		var (bundle, hash) = FirmwareFiles.Raucb("CB1;CBC", "V1.65a", "20240301120000");
		// Compatible comes back split at ';' and lower-cased, and the version loses its leading
		// "V". VerityHash is the SHA-256 hex of the payload that Raucb wrote into the manifest.
		var cms = parser.Parse(Write("cb1.raucb", bundle));
		Assert.Equal(["cb1", "cbc"], cms.Compatible);
		Assert.Equal(("1.65a", "20240301120000", hash), (cms.Version, cms.Build, cms.VerityHash));

		Assert.Throws<InvalidDataException>(() => parser.Parse(Write("wgz.raucb", FirmwareFiles.Wgz(23, 1, "1.61a"))));
		// Cutting the last byte breaks the 8-byte big-endian CMS size at the end of the bundle.
		Assert.Throws<InvalidDataException>(() => parser.Parse(Write("cut.raucb", bundle[..^1])));
	}

	[Fact]
	public async Task ConfigXmlParserGivesTheFilesNewestFirstWithTheirUrls()
	{
		var parser = new FWConfigXmlParser(NullLogger<FWConfigXmlParser>.Instance);
		// BaseUrl has no trailing slash; the parser adds one before joining the file names.
		var rs = await parser.ParseAndGetServerFWVersions(Write("list.xml", Encoding.UTF8.GetBytes("""
			<FirmwareVersions><BaseUrl>http://127.0.0.1:1/fw</BaseUrl>
			  <Firmware FWType="23" FWGroup="1" Version="1.9a" FileName="a.wgz"><DeviceType>CB1</DeviceType></Firmware>
			  <Firmware FWType="6" Version="1.20a" FileName="b.wgz"/>
			  <Firmware FWType="23" FWGroup="1" Version="1.10a" FileName="c.wgz"><DeviceType>CB1</DeviceType><DeviceType>CBC</DeviceType></Firmware>
			</FirmwareVersions>
			""")));
		Assert.True(rs.Success);
		Assert.Equal("http://127.0.0.1:1/fw/", rs.BaseUrl);
		// The order goes by version alone, across FWType: 1.20a, then 1.10a, then 1.9a, so the
		// parts are compared as numbers, not as text.
		Assert.Equal(["b.wgz", "c.wgz", "a.wgz"], rs.Files.Select(f => f.FileName));
		Assert.Equal("http://127.0.0.1:1/fw/c.wgz", rs.Files[1].Url);
		Assert.Equal(["CB1", "CBC"], rs.Files[1].DeviceTypes);

		// An unclosed root element gives Success false rather than an exception.
		Assert.False((await parser.ParseAndGetServerFWVersions(Write("broken.xml", Encoding.UTF8.GetBytes("<FirmwareVersions>")))).Success);
	}

	[Theory]
	[InlineData("1.10a", "1.9a", 1)]
	[InlineData("1.48b", "1.48a", 1)]
	[InlineData("1.48", "1.48a", -1)]
	[InlineData("V1.50a", "1.50a", 0)]
	[InlineData("1.50a|2024-03-01T12:00", "1.50a|202402011300", 1)]
	[InlineData("1.50a|20240301", "1.50a", 0)]
	[InlineData("1.51a|20230101", "1.50a|20240101", 1)]
	[InlineData("1.0a", null, 1)]
	public void VersionsOrderByNumberThenBuild(string a, string b, int expected)
	{
		// The text after '|' is the build; with no '|', ElementAtOrDefault(1) gives a null build.
		static FirmwareVersion Parse(string v) => v == null ? null : FirmwareVersion.Parse(v.Split('|')[0], v.Split('|').ElementAtOrDefault(1));
		Assert.Equal(expected, Math.Sign(FirmwareVersionComparer.Instance.Compare(Parse(a), Parse(b))));
		// Swapping the operands must flip the sign, so each row also checks that the comparison is
		// antisymmetric.
		Assert.Equal(-expected, Math.Sign(FirmwareVersionComparer.Instance.Compare(Parse(b), Parse(a))));
		// The expected -1, 0 or 1 is cast straight to VersionActuality, so the enum values must
		// match those signs; against a null version the result is Unknown instead.
		Assert.Equal(b == null ? VersionActuality.Unknown : (VersionActuality)expected, FirmwareVersionComparer.CompareActuality(Parse(a), Parse(b)));
	}

	[Fact]
	public void DownloadProgressCountsEachByteOnce()
	{
		// Offsets run from 0 to 999 inclusive. The ranges 500-999 and 0-299 leave a gap of
		// 300-499, which 200-599 fills while overlapping both. The union is exactly 1000 bytes, so
		// the result is 100 percent and one merged range.
		var progress = new FwDownloadProgress(1000);
		progress.AddRange(500, 999);
		progress.AddRange(0, 299);
		progress.AddRange(200, 599);
		Assert.Equal(100, progress.GetProgressPercentage());
		Assert.Single(progress.GetDownloadedRanges());
		// The end offset 1000 is past the last byte, 999.
		Assert.Throws<ArgumentOutOfRangeException>(() => progress.AddRange(900, 1000));
	}
}
