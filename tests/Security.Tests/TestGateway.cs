/*
 * Builds a small test PKI and a loopback TLS server that imitates a gateway. TestPki creates, once
 * per process, an ECDSA P-256 CA that signs a gateway server certificate and a client certificate.
 * It can also turn a user certificate issued by a CollectiveServer into PEM text with a
 * PIN-encrypted key. TestGateway accepts TCP connections one at a time and runs a TLS 1.2
 * handshake that demands a client certificate chaining to a chosen CA. Each accepted connection is
 * wrapped in a Tunnel and handed to the test through a blocking queue. Tunnels read and write
 * length-framed records, and reads have a timeout so a silent client fails the test instead of
 * hanging it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests;

/// <summary>A CA with a gateway certificate and a client certificate, made for the tests.</summary>
public static class TestPki
{
    /// <summary>
    /// Static initializers run in the order they are written, so the CA exists before the members
    /// below that export it or sign with it. Every certificate here is issued by this one CA.
    /// </summary>
    public static readonly X509Certificate2 Ca = CreateCa();
    public static readonly string CaPem = Ca.ExportCertificatePem();
    public static readonly X509Certificate2 GatewayCertificate = Issue(Ca, "gateway", true);
    /// <summary>
    /// The client certificate with its private key, as a PKCS#12 blob without a password, encoded
    /// in Base64. The certificate object itself is not kept.
    /// </summary>
    public static readonly string ClientP12 = Convert.ToBase64String(Issue(Ca, "client", false).Export(X509ContentType.Pkcs12));

    /// <summary>
    /// Makes a self-signed CA valid from one day ago for one year. The backdated start makes it
    /// already valid even if clocks differ slightly.
    /// </summary>
    public static X509Certificate2 CreateCa(string name = "Test CA")
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        // Basic constraints mark the certificate as a CA with no path length limit. Like the key
        // usage below, this extension is critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Exporting and reloading through PKCS#12 gives a certificate with its own copy of the
        // private key. That copy is independent of the key and certificate objects that the using
        // statements dispose on return.
        return X509CertificateLoader.LoadPkcs12(ca.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Issues a leaf certificate signed by ca, which must carry its private key. When server is
    /// true the certificate gets the TLS server-auth extended key usage; otherwise it gets
    /// client-auth.
    /// </summary>
    public static X509Certificate2 Issue(X509Certificate2 ca, string name, bool server)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        // Both names go into every issued certificate, so host-name checks pass whether a peer
        // connects by localhost or by 127.0.0.1.
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid(server ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2") }, false));
        // A random 8-byte serial keeps the certificates issued in one run distinct from one
        // another.
        var serial = RandomNumberGenerator.GetBytes(8);
        using var certificate = request.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddMonths(6), serial);
        // request.Create returns the certificate without a private key, so the new key is attached
        // here. The PKCS#12 round trip below then detaches the result from the disposed objects.
        using var withKey = certificate.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>A user's certificate from the stand-in collective's CA with its key encrypted with the PIN, as PEM text.</summary>
    public static string UserPem(Collective.CollectiveServer server, string user, string pin)
    {
        // The issued PKCS#12 is protected with the PIN. Exportable is needed so the RSA key can be
        // exported again below.
        using var issued = X509CertificateLoader.LoadPkcs12(server.IssueUserCertificate(user, pin), pin, X509KeyStorageFlags.Exportable);
        using var key = issued.GetRSAPrivateKey();
        // The key is re-encrypted under the same PIN with AES-256-CBC, SHA-256 and 10,000
        // iterations. The PEM key therefore opens with the PIN that protected the PKCS#12.
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000);
        return issued.ExportCertificatePem() + "\n" + key.ExportEncryptedPkcs8PrivateKeyPem(pin, pbe);
    }
}

/// <summary>
/// Plays a gateway on 127.0.0.1: TLS that requires a client certificate from the test CA, records framed
/// by the 4-byte control header, and READY sent to each tunnel that opens.
/// </summary>
public sealed class TestGateway : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port. Port reads the chosen number from the listener
    /// after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _clientCa;

    public BlockingCollection<Tunnel> Tunnels { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public TestGateway(X509Certificate2 clientCa = null)
    {
        _clientCa = clientCa ?? TestPki.Ca;
        _listener.Start();
        // The accept loop runs unobserved for the life of the object. It ends when Dispose stops
        // the listener.
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                // Stopping the listener makes this accept throw, which is the loop's only exit.
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            // Connections are handled one after another: the next accept waits until this
            // handshake has finished.
            var stream = new SslStream(client.GetStream(), false);
            try
            {
                // The handshake is limited to TLS 1.2. It refuses a missing client certificate,
                // and one that does not chain to _clientCa, which defaults to the shared test CA.
                await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = TestPki.GatewayCertificate,
                    ClientCertificateRequired = true,
                    EnabledSslProtocols = SslProtocols.Tls12,
                    RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate != null && ChainsTo(certificate, _clientCa)
                });
            }
            catch (Exception)
            {
                // A failed handshake drops only that connection. No tunnel is queued for it, so
                // NextTunnel times out unless a later client succeeds.
                client.Dispose();
                continue;
            }
            var tunnel = new Tunnel(client, stream);
            // The READY record is a 4-byte header whose length bytes are zero. It is written
            // before the tunnel is queued, so the client receives it before the test can read or
            // write.
            tunnel.Write([0xFA, 0x00, 0, 0]);
            Tunnels.Add(tunnel);
        }
    }

    /// <summary>
    /// Builds a chain that uses only ca as its trust anchor and skips revocation checks, so the
    /// system store adds no trust. Returns true only if the chain ends at ca.
    /// </summary>
    private static bool ChainsTo(X509Certificate certificate, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(certificate));
    }

    public Tunnel NextTunnel(int seconds = 15)
    {
        // Takes tunnels in the order their handshakes finished, and fails the test after waiting
        // the given number of seconds.
        Assert.True(Tunnels.TryTake(out var tunnel, TimeSpan.FromSeconds(seconds)), "no tunnel opened to the gateway");
        return tunnel;
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var tunnel in Tunnels)
        {
            tunnel.Dispose();
        }
    }

    public sealed class Tunnel(TcpClient client, SslStream stream) : IDisposable
    {
        public void Write(byte[] record)
        {
            // The lock keeps records written from different threads from interleaving on the
            // stream.
            lock (stream)
            {
                stream.Write(record);
                stream.Flush();
            }
        }

        /// <summary>The next record, or null once the client closed the tunnel.</summary>
        public byte[] Read(int seconds = 15)
        {
            // The blocking read runs on the thread pool so that the wait below can enforce the
            // timeout.
            var read = Task.Run(() =>
            {
                try
                {
                    var header = new byte[4];
                    stream.ReadExactly(header);
                    // Bytes 2 and 3 of the header are a big-endian payload length. For example,
                    // 0x01 and 0x02 give 258, so the record is 262 bytes including the header.
                    var record = new byte[4 + (header[2] << 8 | header[3])];
                    header.CopyTo(record, 0);
                    stream.ReadExactly(record, 4, record.Length - 4);
                    return record;
                }
                catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException)
                {
                    // A closed or disposed stream yields null instead of an exception.
                    return null;
                }
            });
            Assert.True(read.Wait(TimeSpan.FromSeconds(seconds)), "no record from the client");
            return read.Result;
        }

        public void Dispose()
        {
            stream.Dispose();
            client.Dispose();
        }
    }
}
