using System.Security.Cryptography;

namespace LorviRio.MgmtTool.Api.Helpers;

public static class StringHelper
{
    private const string RANDOM_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Random string of letters and digits (cryptographically secure, used for secrets)
    /// </summary>
    public static string RandomString(int length)
    {
        return RandomNumberGenerator.GetString(RANDOM_CHARS, length);
    }

    /// <summary>
    /// First letter upper case, e.g. a property name sent in camel case ("serialNumber" -> "SerialNumber")
    /// </summary>
    public static string ToPascalCase(string value)
    {
        return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }
}
