// Stand-in for the native TLS shim library (it cannot be had here). A tunnel is a TLS 1.2 connection over
// TCP made with SslStream: the client certificate comes from the PKCS#12 text (base64, no password) and
// the gateway must chain to the CA text (PEM); the gateway's name is checked when one is given. DTLS and
// QUIC are asked for by flags and served as TLS; no single-packet authorisation is sent. Records on a
// tunnel are control packets framed by their own 4-byte header. A gateway that refuses the client
// certificate closes the tunnel right after the handshake, so the first record is awaited briefly. Compression is zlib. There is no
// multi-user filter driver on this machine.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    public enum ShimMumResult
    {
        OK,
        NO_DLL
    }

    public enum ShimLogLevel
    {
        Level0,
        Level1,
        Level2
    }

    public delegate void LogCallback(string text);

    private sealed class Tunnel(TcpClient client, SslStream stream)
    {
        public readonly TcpClient Client = client;
        public readonly SslStream Stream = stream;
        public readonly object WriteLock = new();
        public Task<byte[]> FirstRecord;
    }

    private static readonly ConcurrentDictionary<uint, Tunnel> _tunnels = new();
    private static int _lastTunnel;
    private static LogCallback _logCallback;

    public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level) => _logCallback = callback;

    public static void shim_log_device(string message) => _logCallback?.Invoke(message);

    public static string shim_get_ssl_version() => $"SslStream on {RuntimeInformation.FrameworkDescription}";

    public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;

    public static void shim_mum_add_mapping(string ipv4)
    {
    }

    public static void shim_mum_remove_mapping()
    {
    }

    /// <summary>Opens a tunnel to the gateway; returns its handle, or 0 with the reason in error.</summary>
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds, bool flag, bool dtls, bool quic,
        string p12, string ca, string spaMode, string spaName, string spaKey, string authOption, string clientVersion,
        string connectionBrokers, out VpnDriverError error)
    {
        error = default;
        X509Certificate2 clientCertificate, caCertificate;
        try
        {
            clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return Fail(out error, VpnErrorCode.BadClientCertificate, e.Message);
        }
        try
        {
            caCertificate = X509Certificate2.CreateFromPem(ca);
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            return Fail(out error, VpnErrorCode.BadCACertificate, e.Message);
        }

        var client = new TcpClient();
        var serverError = VpnErrorCode.None;
        try
        {
            if (!client.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new TimeoutException($"no answer from {ip}:{port}");
            }
            var stream = new SslStream(client.GetStream(), false);
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrEmpty(host) ? ip : host,
                EnabledSslProtocols = SslProtocols.Tls12,
                ClientCertificates = new X509CertificateCollection { clientCertificate },
                RemoteCertificateValidationCallback = (_, certificate, _, policyErrors) =>
                {
                    serverError = CheckGateway(certificate, policyErrors, caCertificate, !string.IsNullOrEmpty(host));
                    return serverError == VpnErrorCode.None;
                }
            };
            if (!stream.AuthenticateAsClientAsync(options).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new TimeoutException($"no TLS handshake with {ip}:{port}");
            }
            var tunnel = new Tunnel(client, stream);
            tunnel.FirstRecord = Task.Run(() => ReadRecord(tunnel));
            if (tunnel.FirstRecord.Wait(TimeSpan.FromSeconds(2)) && tunnel.FirstRecord.Result == null)
            {
                throw new AuthenticationException("the gateway closed the tunnel after the handshake");
            }
            var handle = (uint)Interlocked.Increment(ref _lastTunnel);
            _tunnels[handle] = tunnel;
            shim_log_device($"Tunnel {handle} for site '{siteName}' open to {ip}:{port}");
            return handle;
        }
        catch (Exception e)
        {
            client.Dispose();
            var cause = e is AggregateException { InnerException: { } inner } ? inner : e;
            var code = cause is AuthenticationException
                ? serverError != VpnErrorCode.None ? serverError : VpnErrorCode.BadClientCertificate
                : VpnErrorCode.ConnectionFailed;
            return Fail(out error, code, cause.Message);
        }
    }

    private static VpnErrorCode CheckGateway(X509Certificate certificate, SslPolicyErrors policyErrors, X509Certificate2 caCertificate, bool checkName)
    {
        if (certificate == null)
        {
            return VpnErrorCode.BadServerCertificate;
        }
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(new X509Certificate2(certificate)))
        {
            return VpnErrorCode.BadServerCertificate;
        }
        return checkName && policyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)
            ? VpnErrorCode.ServerNameError
            : VpnErrorCode.None;
    }

    private static uint Fail(out VpnDriverError error, VpnErrorCode code, string message)
    {
        error = new VpnDriverError { VpnErrorCode = code, Message = message };
        shim_log_device($"Connect failed: {error.ToLogString()}");
        return 0;
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (_tunnels.TryRemove(tunnel, out var open))
        {
            open.Stream.Dispose();
            open.Client.Dispose();
        }
    }

    public static string shim_get_nat_mode(uint tunnel) => _tunnels.ContainsKey(tunnel) ? "none" : null;

    /// <summary>Writes one record; returns the bytes written, or -1.</summary>
    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags)
    {
        if (!_tunnels.TryGetValue(tunnel, out var open))
        {
            return -1;
        }
        try
        {
            lock (open.WriteLock)
            {
                open.Stream.Write(buffer, 0, length);
                open.Stream.Flush();
            }
            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return -1;
        }
    }

    /// <summary>Reads the next record of a tunnel, or null once the tunnel is closed.</summary>
    internal static byte[] ReadRecord(uint tunnel)
    {
        if (!_tunnels.TryGetValue(tunnel, out var open))
        {
            return null;
        }
        var first = Interlocked.Exchange(ref open.FirstRecord, null);
        return first != null ? first.Result : ReadRecord(open);
    }

    private static byte[] ReadRecord(Tunnel open)
    {
        try
        {
            var header = new byte[4];
            open.Stream.ReadExactly(header);
            var record = new byte[4 + (header[2] << 8 | header[3])];
            header.CopyTo(record, 0);
            open.Stream.ReadExactly(record, 4, record.Length - 4);
            return record;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>zlib-compresses src into dst at dstOffset; returns the length, or -1 if it does not fit.</summary>
    public static int shim_pack(byte algorithm, byte[] src, int srcLength, byte[] dst, int dstOffset, int dstCapacity)
    {
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
        {
            zlib.Write(src, 0, srcLength);
        }
        if (packed.Length > dstCapacity)
        {
            return -1;
        }
        packed.GetBuffer().AsSpan(0, (int)packed.Length).CopyTo(dst.AsSpan(dstOffset));
        return (int)packed.Length;
    }

    /// <summary>Inflates zlib data into dst; returns the length, or -1 on bad data or when it does not fit.</summary>
    public static int shim_unpack(byte algorithm, byte[] src, int srcOffset, int srcLength, byte[] dst, int dstCapacity)
    {
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLength), CompressionMode.Decompress);
            var length = zlib.ReadAtLeast(dst.AsSpan(0, dstCapacity), dstCapacity, false);
            return length == dstCapacity && zlib.ReadByte() != -1 ? -1 : length;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }
}
