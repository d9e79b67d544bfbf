// Part of the stand-in for the collective's servers: the certificate authority, kept in the data folder, that
// issues the servers' TLS certificates and signs the clients' certificate requests.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Collective;

internal sealed class CertificateAuthority
{
    private const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
    private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

    private CertificateAuthority(X509Certificate2 certificate)
    {
        Certificate = certificate;
        Pem = certificate.ExportCertificatePem();
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
    }

    // The CA certificate, with its private key.
    public X509Certificate2 Certificate { get; }
    public string Pem { get; }
    public string Fingerprint { get; }

    public static CertificateAuthority Create(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return new CertificateAuthority(request.CreateSelfSigned(now.AddDays(-2), now.AddYears(10)));
    }

    // The CA kept in the file, made there on first use, so a restarted collective keeps its CA.
    public static CertificateAuthority LoadOrCreate(string path, string commonName)
    {
        if (File.Exists(path))
        {
            return new CertificateAuthority(X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable));
        }
        var authority = Create(commonName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, authority.Certificate.Export(X509ContentType.Pkcs12));
        return authority;
    }

    // A TLS server certificate with its private key for localhost and 127.0.0.1.
    public X509Certificate2 IssueServerCertificate(string commonName = "localhost")
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        AddEndEntityExtensions(request, ServerAuthentication);
        var now = DateTimeOffset.UtcNow;
        using var certificate = Sign(request, now.AddDays(-1), now.AddYears(1));
        using var withKey = certificate.CopyWithPrivateKey(key);
        // A round trip through PKCS#12 gives a key that TLS can use on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    // A client certificate (no private key) for the given public key, valid from a day ago for 30 days.
    public X509Certificate2 IssueClientCertificate(RSA publicKey, X500DistinguishedName subject)
    {
        var request = new CertificateRequest(subject, publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        AddEndEntityExtensions(request, ClientAuthentication);
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        return Sign(request, notBefore, notBefore.AddDays(30));
    }

    // A PKCS#12 (exported with the password, none when null or empty) of a new RSA 2048 key and its client
    // certificate for CN={commonName}.
    public byte[] IssueClientPkcs12(string commonName, string password)
    {
        using var key = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(commonName);
        using var certificate = IssueClientCertificate(key, subject.Build());
        using var withKey = certificate.CopyWithPrivateKey(key);
        return withKey.Export(X509ContentType.Pkcs12, string.IsNullOrEmpty(password) ? null : password);
    }

    private void AddEndEntityExtensions(CertificateRequest request, string usage)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
    }

    private X509Certificate2 Sign(CertificateRequest request, DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
        lock (Certificate)
        {
            return request.Create(Certificate, notBefore, notAfter, serial);
        }
    }
}
