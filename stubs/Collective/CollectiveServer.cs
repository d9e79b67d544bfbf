// Part of the stand-in for the collective's servers: the process that holds them. It makes its own CA
// and JWT signing key at start, serves the controller's REST API over HTTPS on 127.0.0.1 only and starts
// a gateway end for each gateway of each site.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Collective;

public sealed class CollectiveServer : IAsyncDisposable
{
    private readonly CertificateAuthority authority;
    private readonly CertificateAuthority nextAuthority;
    private readonly List<GatewayEnd> gateways = [];
    private WebApplication app;
    private ControllerApi controller;
    private X509Certificate2 serverCertificate;
    private bool disposed;

    private CollectiveServer(CollectiveConfig config, string dataDirectory)
    {
        Config = config;
        DataDirectory = dataDirectory;
        LogsDirectory = Path.Combine(dataDirectory, "logs");
        authority = CertificateAuthority.LoadOrCreate(Path.Combine(dataDirectory, "ca.pfx"), "Collective Stand-in CA");
        nextAuthority = config.NextCa ? CertificateAuthority.Create("Collective Stand-in Next CA") : null;
        SigningKey = RSA.Create(2048);
    }

    public CollectiveConfig Config { get; }
    public string DataDirectory { get; }
    public string LogsDirectory { get; }
    public int Port { get; private set; }
    public Uri ControllerUrl { get; private set; }
    public X509Certificate2 Ca => authority.Certificate;
    public string CaPem => authority.Pem;
    public string CaFingerprint => authority.Fingerprint;
    public X509Certificate2 NextCa => nextAuthority?.Certificate;
    public string NextCaPem => nextAuthority?.Pem;
    public RSA SigningKey { get; }
    public string SigningKeyPublicPem => SigningKey.ExportSubjectPublicKeyInfoPem();

    internal CertificateAuthority Authority => authority;

    public static CollectiveConfig LoadConfig(string path)
    {
        return CollectiveConfig.Load(path);
    }

    public static async Task<CollectiveServer> StartAsync(CollectiveConfig config, string dataDirectory, int port = 0)
    {
        ArgumentNullException.ThrowIfNull(config);
        var server = new CollectiveServer(config, Path.GetFullPath(dataDirectory));
        Directory.CreateDirectory(server.LogsDirectory);

        server.serverCertificate = server.authority.IssueServerCertificate();
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Host.UseConsoleLifetime(options => options.SuppressStatusMessages = true);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => server.serverCertificate)));

        var app = builder.Build();
        app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            try
            {
                await next(context);
                Console.WriteLine($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
            }
            catch
            {
                Console.WriteLine($"{context.Request.Method} {context.Request.Path} 500");
                throw;
            }
        });
        var gatewayPorts = new Dictionary<GatewayConfig, int>();
        var tokens = new TokenIssuer(config, server.SigningKey, gatewayPorts);
        server.controller = new ControllerApi(config, tokens, server.authority, server.nextAuthority, server.LogsDirectory);
        server.controller.Map(app);
        app.MapPost("/stand-in/gateways/{gatewayName}/{method}", server.CallGateway);
        app.MapPost("/stand-in/push/{username}/approve", (string username) => server.AnswerPushResult(username, true));
        app.MapPost("/stand-in/push/{username}/deny", (string username) => server.AnswerPushResult(username, false));

        var gatewayCertificate = server.authority.IssueServerCertificate();
        X509Certificate2[] roots = server.nextAuthority is null ? [server.Ca] : [server.Ca, server.NextCa];
        foreach (var site in config.Sites)
        {
            foreach (var gateway in site.Gateways)
            {
                var end = new GatewayEnd(gateway, site.Name, tokens, server.controller.LoggedOut, gatewayCertificate, roots);
                server.gateways.Add(end);
                gatewayPorts[gateway] = end.Port;
            }
        }

        await app.StartAsync();
        server.app = app;
        server.Port = new Uri(app.Urls.First()).Port;
        server.ControllerUrl = new Uri($"https://127.0.0.1:{server.Port}");
        return server;
    }

    // A PKCS#12 of a key and a client certificate of the collective CA for CN={username}, valid from a day ago
    // for 30 days, exported with the password (none when null or empty): the user's certificate sign-in.
    public byte[] IssueUserCertificate(string username, string password)
    {
        return authority.IssueClientPkcs12(username, password);
    }

    // Rotates the CA: from now on the controller's TLS certificate is issued by the next CA.
    public void RotateCa()
    {
        serverCertificate = nextAuthority.IssueServerCertificate();
    }

    public GatewayEnd Gateway(string gatewayName)
    {
        return gateways.FirstOrDefault(g => g.Name == gatewayName) ?? throw new KeyNotFoundException($"No gateway {gatewayName}");
    }

    // Completes with the username of a pending push (a push user's OTP request waiting for its answer).
    public Task<string> WaitForPushAsync(TimeSpan? timeout = null)
    {
        return controller.WaitForPushAsync(timeout ?? TimeSpan.FromSeconds(20));
    }

    // Approves or denies the user's pending push; KeyNotFoundException when none is pending.
    public void AnswerPush(string username, bool approve)
    {
        if (!controller.AnswerPush(username, approve))
        {
            throw new KeyNotFoundException($"No push pending for {username}");
        }
    }

    public string ProfileLink(string providerName)
    {
        return $"https://127.0.0.1:{Port}/?provider={Uri.EscapeDataString(providerName ?? "")}&fingerprint={CaFingerprint}";
    }

    // Completes when the process is asked to stop (Ctrl-C, SIGTERM).
    public Task WaitForShutdownAsync()
    {
        return app.WaitForShutdownAsync();
    }

    // The admin endpoint: calls the method on every session of the gateway, with the request body as params.
    private async Task<IResult> CallGateway(string gatewayName, string method, HttpRequest request)
    {
        if (gateways.FirstOrDefault(g => g.Name == gatewayName) is not { } gateway)
        {
            return Results.Json(new { message = "Unknown gateway" }, statusCode: 404);
        }
        var parameters = await JsonNode.ParseAsync(request.Body);
        var replies = await Task.WhenAll(gateway.Sessions.Select(async session =>
        {
            try
            {
                return new JsonObject { ["user"] = session.User, ["result"] = await session.CallAsync(method, parameters) };
            }
            catch (GatewayCallException e)
            {
                return new JsonObject { ["user"] = session.User, ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } };
            }
        }));
        return Results.Text(new JsonArray(replies).ToJsonString(), "application/json");
    }

    private IResult AnswerPushResult(string username, bool approve)
    {
        return controller.AnswerPush(username, approve)
            ? Results.Json(new { })
            : Results.Json(new { message = "No push pending" }, statusCode: 404);
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        foreach (var gateway in gateways)
        {
            gateway.Dispose();
        }
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
