using System.Diagnostics;
using System.Net.Sockets;
using Collective;

namespace Security.Tests.Service;

/// <summary>The `service` start as its own process, configured through its Unix socket, against the stand-in collective.</summary>
[Collection("Proxy device")]
public sealed class ServiceTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private CollectiveServer _server;
    private Process _service;
    private StreamReader _answers;
    private StreamWriter _commands;

    private string ServiceDirectory => Path.Combine(_directory, "service");

    private async Task StartAsync()
    {
        // The collective starts once per test and stays up across service restarts, so a restarted
        // service finds the same CA and the same profile link.
        if (_server == null)
        {
            var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
            _server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "collective"));
        }
        // The service runs as its own dotnet process from the client assembly. Its state lives
        // under ServiceDirectory, so every restart reads the same files.
        var start = new ProcessStartInfo("dotnet", [typeof(Shared.Client.Program).Assembly.Location, "service", "--dir", ServiceDirectory])
        {
            RedirectStandardError = true
        };
        _service = Process.Start(start)!;
        // The empty handler, together with BeginErrorReadLine, keeps stderr drained so the child
        // never stalls on a full pipe.
        _service.ErrorDataReceived += (_, _) => { };
        _service.BeginErrorReadLine();
        // The socket exists only once the service listens. Refused connections are retried every
        // 100 ms for up to 30 s; after that the SocketException propagates.
        var end = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(ServiceDirectory, "service.sock")));
                // The stream owns the socket, so disposing the writer also closes the connection.
                var stream = new NetworkStream(socket, ownsSocket: true);
                _answers = new StreamReader(stream);
                // "\n" endings and AutoFlush make each command leave at once as one line.
                _commands = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < end)
            {
                socket.Dispose();
                await Task.Delay(100);
            }
        }
    }

    private async Task StopAsync()
    {
        // The command connection is closed before SIGTERM. Exit code 0 then shows the service shut
        // down on the signal.
        _commands.Dispose();
        Process.Start("kill", ["-TERM", _service.Id.ToString()])!.WaitForExit();
        await _service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, _service.ExitCode);
        // This is cleared only after a clean exit. If any step above throws, DisposeAsync still
        // holds the process and kills its whole tree.
        _service = null;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        try
        {
            if (_service != null)
            {
                await StopAsync();
            }
        }
        finally
        {
            _service?.Kill(true);
        }
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        // The directory is deleted last, once the service and the collective have let go of their
        // files.
        Directory.Delete(_directory, true);
    }

    private async Task<string> SendAsync(string command)
    {
        await _commands.WriteLineAsync(command);
        // Each command gets exactly one answer line, so commands must not overlap.
        return await _answers.ReadLineAsync();
    }

    private async Task<string> StatusAsync(Func<string, bool> condition)
    {
        // Polls every 200 ms for up to 60 s and fails with the last status seen.
        var end = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var status = await SendAsync("status");
            if (condition(status))
            {
                return status;
            }
            Assert.True(DateTime.UtcNow < end, $"timed out; status {status}");
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task ConfiguredCredentialsSignInByThemselvesAndAWrongPasswordIsReported()
    {
        await StartAsync();
        Assert.Equal("ok", await SendAsync("credentials alice wrong"));
        Assert.Equal("ok", await SendAsync($"profile {_server.ProfileLink("local")}"));
        var status = await StatusAsync(status => status.Contains("error"));
        Assert.StartsWith("Idle error ", status);
        // After 2 s the status is unchanged: a refused password is not retried by the service on
        // its own.
        await Task.Delay(2000);
        Assert.Equal(status, await SendAsync("status"));

        Assert.Equal("ok", await SendAsync("credentials alice alice-password"));
        await StatusAsync(status => status == "Connected");
        Assert.Equal("alice", (await _server.Gateway("gwA1").WaitForSessionAsync()).User);
    }

    [Fact]
    public async Task AConfiguredCertificateSignsIn()
    {
        await StartAsync();
        var file = Path.Combine(_directory, "alice.p12");
        await File.WriteAllBytesAsync(file, _server.IssueUserCertificate("alice", "1234"));
        Assert.Equal("ok CN=alice", await SendAsync($"certificate {file} 1234"));
        Assert.Equal("ok", await SendAsync($"profile {_server.ProfileLink("cert")}"));
        await StatusAsync(status => status == "Connected");
    }

    [Fact]
    public async Task TheConfigurationIsKeptAcrossRestartsUntilItIsRemoved()
    {
        await StartAsync();
        await SendAsync("credentials alice alice-password");
        await SendAsync($"profile {_server.ProfileLink("local")}");
        await StatusAsync(status => status == "Connected");
        await StopAsync();

        await StartAsync();
        await StatusAsync(status => status == "Connected");
        Assert.Equal("ok", await SendAsync("remove credentials"));
        // The CA is kept per controller host, so it is removed by address along with the
        // credentials and the profile.
        Assert.Equal("ok", await SendAsync("remove ca 127.0.0.1"));
        Assert.Equal("ok", await SendAsync("remove profile"));
        await StopAsync();

        await StartAsync();
        // With nothing configured, the restarted service stays idle and opens no gateway session.
        await Task.Delay(2000);
        Assert.Equal("Idle", await SendAsync("status"));
        Assert.Empty(_server.Gateway("gwA1").Sessions);
    }

    [Fact]
    public async Task AMalformedCommandIsRefusedAndChangesNothing()
    {
        await StartAsync();
        Assert.Equal("error unknown command", await SendAsync("frobnicate"));
        Assert.StartsWith("error ", await SendAsync("profile not-a-link"));
        Assert.StartsWith("error ", await SendAsync($"certificate {Path.Combine(_directory, "missing.p12")} 1234"));
        Assert.Equal("error unknown command", await SendAsync("credentials alice"));
        Assert.Equal("Idle", await SendAsync("status"));
        // No secure store is written for any refused command.
        Assert.False(File.Exists(Path.Combine(ServiceDirectory, "secure.json")));
    }
}
