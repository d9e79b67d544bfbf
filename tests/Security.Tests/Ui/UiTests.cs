using System.Text.Json;
using Collective;
using StreamJsonRpc;

namespace Security.Tests.Ui;

/// <summary>The `client` start, driven by a UI of the test's own on its Unix socket, against the stand-in collective.</summary>
[Collection("Proxy device")]
public sealed class UiTests : IAsyncDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly List<UiClient> _uis = new();
    private CollectiveServer _server;
    private Task<int> _program;

    private string ClientDirectory => Path.Combine(_directory, "client");

    private async Task<UiClient> StartAsync(bool web = false)
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        _server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "collective"));
        string[] args = web ? ["client", "--dir", ClientDirectory, "--web"] : ["client", "--dir", ClientDirectory];
        _program = Task.Run(() => Shared.Client.Program.Main(args));
        return await ConnectAsync();
    }

    private async Task<UiClient> ConnectAsync()
    {
        var ui = await UiClient.ConnectAsync(Path.Combine(ClientDirectory, "ui.sock"));
        _uis.Add(ui);
        return ui;
    }

    public async ValueTask DisposeAsync()
    {
        if (_program is { IsCompleted: false })
        {
            try
            {
                await _uis[0].CallAsync("quit");
            }
            catch (Exception e) when (e is RemoteInvocationException or ConnectionLostException or ObjectDisposedException)
            {
            }
            await _program.WaitAsync(TimeSpan.FromSeconds(30));
        }
        foreach (var ui in _uis)
        {
            await ui.DisposeAsync();
        }
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        Directory.Delete(_directory, true);
    }

    private static IEnumerable<JsonElement> Actions(JsonElement model, string type) =>
        model.GetProperty("actions").EnumerateArray().Where(action => action.GetProperty("type").GetString() == type);

    [Fact]
    public async Task AUiConnectsGetsTheModelOnReadyIsAloneIsPingedAndQuits()
    {
        var ui = await StartAsync();
        await ui.CallAsync("ready", false);
        var model = await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Idle");
        Assert.Empty(model.GetProperty("profiles").EnumerateArray());

        var second = await ConnectAsync();
        await second.Rpc.Completion.WaitAsync(TimeSpan.FromSeconds(10));

        var end = DateTime.UtcNow.AddSeconds(15);
        while (ui.Pings == 0 && DateTime.UtcNow < end)
        {
            await Task.Delay(100);
        }
        Assert.True(ui.Pings > 0);

        await ui.CallAsync("quit");
        Assert.Equal(0, await _program.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task AProfileLinkSignsInWithCredentialsShowsTheSitesAndSignsOut()
    {
        var ui = await StartAsync();
        await ui.CallAsync("ready", false);
        var link = _server.ProfileLink("local");
        var verdict = await ui.CallAsync<JsonElement>("validateUrl", link);
        Assert.True(verdict.GetProperty("valid").GetBoolean());
        Assert.False((await ui.CallAsync<JsonElement>("validateUrl", link.Replace(_server.CaFingerprint, new string('0', 64)))).GetProperty("valid").GetBoolean());

        await ui.CallAsync("setProvidedUrl", link);
        var model = await ui.ModelAsync(model => Actions(model, "credentialsLogin").Any());
        Assert.True(model.GetProperty("profiles")[0].GetProperty("selected").GetBoolean());

        await ui.CallAsync("loginCredentials", "alice", "wrong");
        model = await ui.ModelAsync(model => Actions(model, "credentialsLogin").Any(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String));
        await ui.CallAsync("removeLoginError");
        await ui.ModelAsync(model => Actions(model, "credentialsLogin").All(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.Null));

        await ui.CallAsync("loginCredentials", "alice", "alice-password");
        model = await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        Assert.Equal(["siteA", "siteB"], model.GetProperty("session").GetProperty("Sites").EnumerateArray().Select(site => site.GetProperty("Name").GetString()));
        var entitlements = await ui.CallAsync<JsonElement>("getEntitlements");
        Assert.Equal(2, entitlements.GetArrayLength());

        await ui.CallAsync("suspend");
        await ui.ModelAsync(model => model.GetProperty("suspended").GetBoolean());
        await ui.CallAsync("resume");
        await ui.ModelAsync(model => !model.GetProperty("suspended").GetBoolean() && model.GetProperty("connectionStatus").GetString() == "Connected");
        var logs = await ui.CallAsync<string>("saveLogs");
        Assert.True(File.Exists(logs));
        File.Delete(logs);

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Idle" && Actions(model, "credentialsLogin").Any());

        await ui.CallAsync("removeProfile", model.GetProperty("profiles")[0].GetProperty("id").GetString());
        await ui.ModelAsync(model => model.GetProperty("profiles").GetArrayLength() == 0);
    }
}
