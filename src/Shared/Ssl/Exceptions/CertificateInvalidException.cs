namespace Shared.Ssl.Exceptions;

/// <summary>
/// A certificate did not validate. InvalidCa: the peer's chain did not validate against the pinned CA;
/// otherwise a stored certificate was missing or unusable.
/// </summary>
public class CertificateInvalidException : IOException
{
    public bool InvalidCa { get; }
    public bool InvalidatedStoredCertificate { get; }

    public CertificateInvalidException(bool invalidatedStoredCertificate, bool invalidCa = false, string message = null)
        : base(message ?? (invalidCa ? "The peer certificate does not validate against the CA." : "The certificate is invalid."))
    {
        InvalidatedStoredCertificate = invalidatedStoredCertificate;
        InvalidCa = invalidCa;
    }
}
