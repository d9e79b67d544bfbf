// Part of the stand-in for the collective's servers: RFC 6238 one-time passwords (HMAC-SHA1, 30 s
// steps, 6 digits) over RFC 4648 base32 secrets.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Collective;

public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Code(string base32Secret, DateTimeOffset at)
    {
        return CodeAt(Base32Decode(base32Secret), at.ToUnixTimeSeconds() / 30);
    }

    // Accepts the current step and one step either side.
    public static bool Check(string base32Secret, string code, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(base32Secret) || string.IsNullOrWhiteSpace(code))
        {
            return false;
        }
        byte[] key;
        try
        {
            key = Base32Decode(base32Secret);
        }
        catch (FormatException)
        {
            return false;
        }
        var given = Encoding.ASCII.GetBytes(code.Trim());
        var step = now.ToUnixTimeSeconds() / 30;
        var match = false;
        for (var delta = -1; delta <= 1; delta++)
        {
            match |= CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(CodeAt(key, step + delta)), given);
        }
        return match;
    }

    public static string NewSecret()
    {
        return Base32Encode(RandomNumberGenerator.GetBytes(20));
    }

    public static string Base32Encode(byte[] data)
    {
        var text = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
        {
            text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        }
        return text.ToString();
    }

    public static byte[] Base32Decode(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant())
        {
            if (c is '=' or ' ' or '-')
            {
                continue;
            }
            var value = Alphabet.IndexOf(c);
            if (value < 0)
            {
                throw new FormatException($"'{c}' is not a base32 character");
            }
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }

    private static string CodeAt(byte[] key, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0F;
        var binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
        return (binary % 1_000_000).ToString("D6");
    }
}
