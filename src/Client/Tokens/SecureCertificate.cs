using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// A client certificate to sign in with: PEM text with the certificate and its private key, which a PIN
/// unlocks when the key is encrypted; the PIN is kept while it is cached.
/// </summary>
public class SecureCertificate(string pem)
{
    public X509Certificate2 Certificate { get; } = X509Certificate2.CreateFromPem(pem);

    /// <summary>The thumbprint.</summary>
    public string Id => Certificate.Thumbprint;

    public bool NeedsPin => pem.Contains("-----BEGIN ENCRYPTED PRIVATE KEY-----");

    public SecureString Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin?.Dispose();
        Pin = null;
    }

    /// <summary>Signs the text with the key; throws CryptographicException when the PIN does not unlock it.</summary>
    public SignedData Sign(string data)
    {
        using var withKey = NeedsPin
            ? X509Certificate2.CreateFromEncryptedPem(pem, pem, Pin == null ? "" : new NetworkCredential("", Pin).Password)
            : X509Certificate2.CreateFromPem(pem, pem);
        using var key = withKey.GetRSAPrivateKey();
        return new SignedData
        {
            Data = data,
            Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            Certificate = Convert.ToBase64String(Certificate.RawData)
        };
    }

    /// <summary>The certificates of the PEM files in the folder.</summary>
    public static List<SecureCertificate> LoadDirectory(string directory)
    {
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.pem").Order().Select(file => new SecureCertificate(File.ReadAllText(file))).ToList()
            : new List<SecureCertificate>();
    }
}
