// Part of the stand-in for the collective's servers: RS256 JSON Web Tokens (RSA PKCS#1 v1.5 over
// SHA-256), made and checked with the server's own signing key.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Collective;

public static class Jwt
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private static readonly string Header = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8);

    public static string Create(object payload, RSA key)
    {
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, payload.GetType(), Options));
        var signingInput = Header + "." + body;
        byte[] signature;
        lock (key)
        {
            signature = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        return signingInput + "." + Base64Url.EncodeToString(signature);
    }

    // The payload when the signature holds, the header says RS256 and `exp` lies after `now`; else null.
    public static JsonElement? Verify(string token, RSA key, DateTimeOffset now)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }
        try
        {
            using (var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0])))
            {
                if (!header.RootElement.TryGetProperty("alg", out var alg) || alg.ValueKind != JsonValueKind.String
                    || alg.GetString() != "RS256")
                {
                    return null;
                }
            }
            var signature = Base64Url.DecodeFromChars(parts[2]);
            var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            bool valid;
            lock (key)
            {
                valid = key.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            if (!valid)
            {
                return null;
            }
            var payload = Parse(token);
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("exp", out var exp)
                || exp.ValueKind != JsonValueKind.Number || exp.GetInt64() <= now.ToUnixTimeSeconds())
            {
                return null;
            }
            return payload;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    // The payload, unchecked.
    public static JsonElement Parse(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            throw new FormatException("A JWT has three parts");
        }
        using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
        return document.RootElement.Clone();
    }
}
