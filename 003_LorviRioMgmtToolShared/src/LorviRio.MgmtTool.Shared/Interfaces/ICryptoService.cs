/*
 * Covers string encryption, settings encryption keyed by EncryptionTarget, and nonce-based
 * hashing. The settings methods default to the Settingsfile target and return MemoryStreams.
 * ValidateHash checks a candidate hash against a nonce and the current secret, and CanValidate
 * reports whether such validation is possible.
 */
using System.IO;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Shared.Services;

namespace LorviRio.MgmtTool.Shared.Interfaces;

public interface ICryptoService
{
	string Encrypt(string plaintext);
	string Decrypt(string ciphertext);
	byte[] GetDecryptedKey(EncryptionTarget target);
	MemoryStream DecryptSettingsFile(string sourceFile, EncryptionTarget target = EncryptionTarget.Settingsfile);
	MemoryStream DecryptSettings(byte[] encryptedBytes, EncryptionTarget target = EncryptionTarget.Settingsfile);
	MemoryStream EncryptSettings(byte[] plainBytes, EncryptionTarget target = EncryptionTarget.Settingsfile);
	Task<bool> ValidateHash(byte[] hashCandidate, byte[] nonce, string currentSecret);
	Task<byte[]> GenerateHash(byte[] secret, byte[] nonce);
	byte[] GetRandomBytes(int length);
	byte[] GenerateNonce();
	byte[] CombineNonces(byte[] nonce1, byte[] nonce2);
	bool CanValidate();
}
