using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>RSA key pairs for VPN certificates, and the PKCS#12 of a key with its signed certificate.</summary>
public class SslProvider : ISslProvider
{
    public KeyPair GenerateKeyPair()
    {
        // Not disposed here: the key is handed to KeyPair, which keeps using it to build the
        // certificate.
        var key = RSA.Create(2048);
        return new KeyPair(key.ExportSubjectPublicKeyInfoPem(), key);
    }

    public string CreateCertificate(KeyPair keyPair, string signedCertificate)
    {
        // Accepts PEM text or bare base64 DER.
        using var certificate = signedCertificate.Contains("-----BEGIN", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(signedCertificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedCertificate));
        using var withKey = certificate.CopyWithPrivateKey(keyPair.PrivateKey);
        // Exported without a password and returned as base64.
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
