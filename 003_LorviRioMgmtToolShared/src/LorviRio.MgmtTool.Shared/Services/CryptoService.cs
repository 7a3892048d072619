using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Shared.Services;

/// <summary>
/// Device passwords and settings archives are encrypted with AES (IV + ciphertext); each target has its own key,
/// derived from <see cref="DatabaseConfig.Secret"/> as HMAC-SHA256(secret, target number).
/// The default secret of the management hub is that key of <see cref="EncryptionTarget.MgmtHub"/> as hex text.
/// Hub logins hash a secret with a nonce: the first 16 bytes of HMAC-SHA256(secret, nonce).
/// </summary>
public class CryptoService : ICryptoService
{
	private const int NonceLength = 16;
	private const int HashLength = 16;

	private readonly IOptionsMonitor<DatabaseConfig> _databaseConfig;
	private readonly SemaphoreSlim _hashValidations;

	public CryptoService(IOptionsMonitor<DatabaseConfig> databaseConfig, IOptionsMonitor<ManagementHubConfig> hubConfig)
	{
		_databaseConfig = databaseConfig;

		// below -1: the number of processors, -1: no limit
		var maxValidations = hubConfig.CurrentValue.MaxConcurrentHashValidations;
		if (maxValidations < -1)
			maxValidations = Environment.ProcessorCount;
		_hashValidations = maxValidations >= 0 ? new SemaphoreSlim(maxValidations) : null;
	}

	public string Encrypt(string plaintext)
	{
		if (string.IsNullOrEmpty(plaintext))
			return plaintext;

		return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plaintext), EncryptionTarget.Database));
	}

	public string Decrypt(string ciphertext)
	{
		if (string.IsNullOrEmpty(ciphertext))
			return ciphertext;

		return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(ciphertext), EncryptionTarget.Database));
	}

	public byte[] GetDecryptedKey(EncryptionTarget target)
	{
		var key = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_databaseConfig.CurrentValue.Secret ?? ""), new[] { (byte)target });
		return target == EncryptionTarget.MgmtHub ? Encoding.UTF8.GetBytes(Convert.ToHexString(key)) : key;
	}

	public MemoryStream DecryptSettingsFile(string sourceFile, EncryptionTarget target = EncryptionTarget.Settingsfile)
	{
		return DecryptSettings(File.ReadAllBytes(sourceFile), target);
	}

	public MemoryStream DecryptSettings(byte[] encryptedBytes, EncryptionTarget target = EncryptionTarget.Settingsfile)
	{
		return new MemoryStream(Decrypt(encryptedBytes, target));
	}

	public MemoryStream EncryptSettings(byte[] plainBytes, EncryptionTarget target = EncryptionTarget.Settingsfile)
	{
		return new MemoryStream(Encrypt(plainBytes, target));
	}

	public async Task<bool> ValidateHash(byte[] hashCandidate, byte[] nonce, string currentSecret)
	{
		if (_hashValidations != null)
			await _hashValidations.WaitAsync();
		try
		{
			var hash = await GenerateHash(Encoding.UTF8.GetBytes(currentSecret ?? ""), nonce);
			return hashCandidate != null && CryptographicOperations.FixedTimeEquals(hash, hashCandidate);
		}
		finally
		{
			_hashValidations?.Release();
		}
	}

	public Task<byte[]> GenerateHash(byte[] secret, byte[] nonce)
	{
		return Task.FromResult(HMACSHA256.HashData(secret, nonce)[..HashLength]);
	}

	public byte[] GetRandomBytes(int length) => RandomNumberGenerator.GetBytes(length);

	public byte[] GenerateNonce() => GetRandomBytes(NonceLength);

	public byte[] CombineNonces(byte[] nonce1, byte[] nonce2) => nonce1.Concat(nonce2).ToArray();

	/// <summary>
	/// False while the allowed number of hash validations is running
	/// </summary>
	public bool CanValidate() => _hashValidations == null || _hashValidations.CurrentCount > 0;

	private byte[] Encrypt(byte[] plain, EncryptionTarget target)
	{
		using var aes = Aes.Create();
		aes.Key = GetDecryptedKey(target);
		return [.. aes.IV, .. aes.EncryptCbc(plain, aes.IV)];
	}

	private byte[] Decrypt(byte[] cipher, EncryptionTarget target)
	{
		using var aes = Aes.Create();
		aes.Key = GetDecryptedKey(target);
		return aes.DecryptCbc(cipher.AsSpan(16), cipher.AsSpan(0, 16));
	}
}
