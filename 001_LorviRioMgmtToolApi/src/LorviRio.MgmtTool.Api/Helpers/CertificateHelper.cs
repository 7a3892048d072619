using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorviRio.MgmtTool.Api.Helpers.Log;

namespace LorviRio.MgmtTool.Api.Helpers;

/// <summary>
/// The HTTPS development certificate Kestrel uses when no other certificate is configured
/// (current user's "My" store, marked with the ASP.NET Core development certificate extension)
/// </summary>
public static class CertificateHelper
{
    private const string ASPNET_HTTPS_OID = "1.3.6.1.4.1.311.84.1.1";
    private const byte ASPNET_HTTPS_CERTIFICATE_VERSION = 4;
    private const string SERVER_AUTHENTICATION_OID = "1.3.6.1.5.5.7.3.1";

    public class CertValidationResult
    {
        public bool IsValid { get; set; }

        /// <summary>
        /// Common name of the certificate's subject (the IP address or host it was made for)
        /// </summary>
        public string CN { get; set; }

        public DateTime NotAfter { get; set; }

        public string ValidationError { get; set; }
    }

    /// <summary>
    /// Checks the newest development certificate
    /// </summary>
    /// <exception cref="FileNotFoundException">No development certificate exists</exception>
    public static CertValidationResult ValidateCertificate()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var certificate = GetDevCertificates(store).OrderByDescending(c => c.NotAfter).FirstOrDefault()
            ?? throw new FileNotFoundException("No HTTPS development certificate found");

        var now = DateTime.Now;
        var result = new CertValidationResult
        {
            CN = certificate.GetNameInfo(X509NameType.SimpleName, false),
            IsValid = certificate.HasPrivateKey && certificate.NotBefore <= now && now < certificate.NotAfter,
            NotAfter = certificate.NotAfter
        };
        if (!result.IsValid)
            result.ValidationError = certificate.HasPrivateKey ? $"Certificate {result.CN} is not valid at {now} (valid until {certificate.NotAfter})" : $"Certificate {result.CN} has no private key";
        return result;
    }

    /// <summary>
    /// Creates a development certificate for the given IP address (or host name) if none valid exists for it
    /// </summary>
    /// <param name="forceRecreate">True: replaces the existing development certificates in any case</param>
    public static void EnsureDevCertificateExistence(ISimpleLogger slog, string ip, bool forceRecreate = false)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var existing = GetDevCertificates(store);
        if (!forceRecreate && existing.Any(c => c.HasPrivateKey && c.NotAfter > DateTime.Now && c.GetNameInfo(X509NameType.SimpleName, false) == ip))
        {
            slog.LogDebug($"HTTPS development certificate for {ip} exists");
            return;
        }

        foreach (var certificate in existing)
        {
            store.Remove(certificate);
            slog.LogInformation($"HTTPS development certificate {certificate.Subject} ({certificate.Thumbprint}) removed");
        }

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={ip}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var subjectAlternativeNames = new SubjectAlternativeNameBuilder();
        subjectAlternativeNames.AddDnsName("localhost");
        if (IPAddress.TryParse(ip, out var address))
            subjectAlternativeNames.AddIpAddress(address);
        else
            subjectAlternativeNames.AddDnsName(ip);
        request.CertificateExtensions.Add(subjectAlternativeNames.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(SERVER_AUTHENTICATION_OID) }, true));
        request.CertificateExtensions.Add(new X509Extension(ASPNET_HTTPS_OID, [ASPNET_HTTPS_CERTIFICATE_VERSION], false));

        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // reload with a persisted key, so the store keeps the private key
        var persisted = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        store.Add(persisted);
        slog.LogInformation($"HTTPS development certificate for {ip} created, valid until {persisted.NotAfter}");
    }

    private static List<X509Certificate2> GetDevCertificates(X509Store store)
    {
        return store.Certificates.Cast<X509Certificate2>()
            .Where(c => c.Extensions.Cast<X509Extension>().Any(e => e.Oid?.Value == ASPNET_HTTPS_OID))
            .ToList();
    }
}
