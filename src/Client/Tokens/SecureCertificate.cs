using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Tokens;

/// <summary>A client certificate to sign in with, and the PIN that unlocks it while it is cached.</summary>
public class SecureCertificate(X509Certificate2 certificate)
{
    public X509Certificate2 Certificate { get; } = certificate;

    /// <summary>The thumbprint.</summary>
    public string Id => Certificate.Thumbprint;

    public SecureString Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin?.Dispose();
        Pin = null;
    }
}
