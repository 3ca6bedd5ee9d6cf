/*
 * Supplies a TLS server certificate for localhost by reusing a usable one from the personal store
 * or else creating a self-signed RSA certificate. A new certificate is exported to PFX bytes and
 * reloaded so its key is persisted in the machine key set. It is then offered to the personal and
 * root stores of both the current user and the local machine. The caller gets the certificate
 * whether or not any store install succeeds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServiceAgent.Helpers;

public static class CertificateHelper
{
    public static X509Certificate2 GetOrCreateLocalhostCertificate()
    {
        // The current-user store is searched first, and the local-machine store only if it yields
        // nothing.
        var cert = FindCertificate(StoreLocation.CurrentUser, "CN=localhost")
            ?? FindCertificate(StoreLocation.LocalMachine, "CN=localhost");
        if (cert != null) return cert;

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(
            "CN=localhost",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        // Marks the certificate as an end-entity rather than a certificate authority, so it cannot
        // sign other certificates.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // ServerAuth

        // The start is set one day back, so a clock slightly behind still accepts it; the
        // certificate is valid for ten years.
        var created = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));

        // Export to PFX bytes, then reload with MachineKeySet so the certificate's private key
        // is accessible to any user account (LocalSystem, NetworkService, etc.)
        byte[] pfxBytes = created.Export(X509ContentType.Pfx, "PFX_PASSWORD_PLACEHOLDER");
        var persisted = X509CertificateLoader.LoadPkcs12(
            pfxBytes,
            "PFX_PASSWORD_PLACEHOLDER",
            X509KeyStorageFlags.MachineKeySet |
            X509KeyStorageFlags.Exportable |
            X509KeyStorageFlags.PersistKeySet);

        // Best-effort trust-store installation (works when running with sufficient privileges)
        TryInstallCertificate(persisted);

        return persisted;
    }

    /// <summary>
    /// Returns the first subject match that has a private key and a NotAfter later than local now.
    /// Expired or keyless matches are skipped, and any store exception ends in null.
    /// </summary>
    private static X509Certificate2? FindCertificate(StoreLocation location, string subject)
    {
        try
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false);
            foreach (var c in found)
            {
                if (c.HasPrivateKey && c.NotAfter > DateTime.Now)
                    return c;
            }
        }
        catch
        {
            // store access denied in restricted environment — a fresh cert is generated instead
        }
        return null;
    }

    private static void TryInstallCertificate(X509Certificate2 cert)
    {
        // Each store attempt is independent, so a denied LocalMachine write does not stop the
        // others. The Root adds make the self-signed certificate trusted by that account.
        TryAddToStore(cert, StoreName.My,   StoreLocation.CurrentUser);
        TryAddToStore(cert, StoreName.Root, StoreLocation.CurrentUser);
        TryAddToStore(cert, StoreName.My,   StoreLocation.LocalMachine);
        TryAddToStore(cert, StoreName.Root, StoreLocation.LocalMachine);
    }

    private static void TryAddToStore(X509Certificate2 cert, StoreName name, StoreLocation location)
    {
        try
        {
            using var store = new X509Store(name, location);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }
        catch
        {
            // LocalMachine stores require admin rights; skip silently
        }
    }
}
