using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LorviRio.MgmtTool.Tests.Firmware;

/// <summary>
/// Firmware files made for the tests: a .wgz as FWFileWgzParser reads it, a .raucb as a RAUC bundle (payload, DER CMS
/// SignedData with the manifest, CMS size as 8 bytes big-endian) signed with a throwaway self-signed certificate
/// </summary>
public static class FirmwareFiles
{
	public static byte[] Wgz(int fwType, int fwGroup, string version, string build = "1", string deviceTypes = "CB1")
	{
		// Magic "WGZ1", then type and group as two bytes each, big-endian; fwType 23 gives 0x00,
		// 0x17.
		var rs = new List<byte>("WGZ1"u8.ToArray()) { (byte)(fwType >> 8), (byte)fwType, (byte)(fwGroup >> 8), (byte)fwGroup };
		foreach (var text in new[] { version, build, deviceTypes })
			rs.AddRange([(byte)Encoding.UTF8.GetByteCount(text), .. Encoding.UTF8.GetBytes(text)]);
		// Random filler, so every file differs and has a realistic size.
		rs.AddRange(RandomNumberGenerator.GetBytes(100_000));
		return [.. rs];
	}

	/// <returns>the bundle and its verity hash</returns>
	public static (byte[] File, string VerityHash) Raucb(string compatible, string version, string build = "20240101120000")
	{
		var payload = RandomNumberGenerator.GetBytes(150_000);
		// The manifest's verity hash here is the SHA-256 of the payload in lowercase hex.
		var hash = Convert.ToHexStringLower(SHA256.HashData(payload));
		var manifest = $"[update]\ncompatible={compatible}\nversion={version}\nbuild={build}\n\n[bundle]\nformat=verity\nverity-hash={hash}\n";
		using var key = RSA.Create(2048);
		// Valid from a day before to a day after now, so small clock differences don't matter.
		using var certificate = new CertificateRequest("CN=test bundle signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
			.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
		// The manifest is embedded in the CMS, not detached, so the parser can read it from the
		// signature.
		var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(manifest)));
		cms.ComputeSignature(new CmsSigner(certificate));
		var signed = cms.Encode();
		var size = new byte[8];
		BinaryPrimitives.WriteUInt64BigEndian(size, (ulong)signed.Length);
		// Layout: payload, then CMS, then the 8-byte CMS size as the last bytes of the file.
		return ([.. payload, .. signed, .. size], hash);
	}
}
