namespace Shared.Cryptography;

/// <summary>Secret bytes (such as a password) held in memory.</summary>
public class SecureBytes
{
    private readonly byte[] _bytes;

    public SecureBytes(byte[] bytes)
    {
        _bytes = (byte[])bytes.Clone();
    }

    public SecureBytes Clone() => new(_bytes);

    internal byte[] ToArray() => (byte[])_bytes.Clone();
}
