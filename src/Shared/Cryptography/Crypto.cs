using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
    public static string ComputeSha256Hash(string text)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Lower-case hex SHA-256 thumbprint of a certificate given as PEM or base64 DER.</summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        var der = certificate.Contains("-----BEGIN", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(certificate).RawData
            : Convert.FromBase64String(certificate);
        return Convert.ToHexStringLower(SHA256.HashData(der));
    }
}
