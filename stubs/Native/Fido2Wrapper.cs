// Stand-in for the native FIDO2 library and its security key (a device that cannot be had here): a software
// authenticator that keeps one P-256 key for each relying party while the process runs, and the library's log hook.
// A response is JSON: the credential's id, its public key when it is made (SubjectPublicKeyInfo, base64), and the
// signature of the challenge (ECDSA P-256 with SHA-256, base64).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2
    }

    public delegate void LogCallback(string text);

    private static readonly ConcurrentDictionary<string, (string Id, ECDsa Key)> Credentials = new();
    private static LogCallback _logCallback;

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level) => _logCallback = callback;

    /// <summary>A new credential for the relying party, signing the challenge. The key has no PIN set, so any PIN is taken.</summary>
    public static string shim_fido2_make_credential(string relyingParty, string challenge, string pin)
    {
        var credential = (Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), ECDsa.Create(ECCurve.NamedCurves.nistP256));
        Credentials[relyingParty] = credential;
        _logCallback?.Invoke($"made a credential for '{relyingParty}'");
        return JsonSerializer.Serialize(new
        {
            credentialId = credential.Item1,
            publicKey = Convert.ToBase64String(credential.Item2.ExportSubjectPublicKeyInfo()),
            signature = Sign(credential.Item2, challenge)
        });
    }

    /// <summary>The relying party's credential signs the challenge; null when the key holds none for it.</summary>
    public static string shim_fido2_get_assertion(string relyingParty, string challenge, string pin)
    {
        if (!Credentials.TryGetValue(relyingParty, out var credential))
        {
            _logCallback?.Invoke($"no credential for '{relyingParty}'");
            return null;
        }
        return JsonSerializer.Serialize(new { credentialId = credential.Id, signature = Sign(credential.Key, challenge) });
    }

    private static string Sign(ECDsa key, string challenge) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256));
}
