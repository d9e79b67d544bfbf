using Collective;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Cryptography;

namespace Security.Tests.Session;

/// <summary>
/// The program's logic as the logic factory builds it, run by its main loop and driven through the
/// status provider, against the stand-in collective.
/// </summary>
[Collection("Proxy device")]
public sealed class SessionTests : IAsyncDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly List<CollectiveServer> _servers = new();
    private BusinessLogic _logic;
    private Task _loop;

    private StatusProvider Status { get; set; }

    /// <summary>A collective whose data (its CA) is kept under the name, so it can be started again.</summary>
    private async Task<CollectiveServer> StartCollectiveAsync(string name = "collective", int port = 0, Action<CollectiveConfig> configure = null)
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        configure?.Invoke(config);
        var server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, name), port);
        _servers.Add(server);
        return server;
    }

    private void StartClient(ClientType clientType = ClientType.Desktop)
    {
        var factory = new LogicFactory(Path.Combine(_directory, "client"), clientType, new NullPlatformTools());
        Status = factory.StatusProvider;
        _logic = factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.StartAsync);
    }

    private async Task StopClientAsync()
    {
        _logic.Shutdown();
        await _loop;
        await _logic.DisposeAsync();
        _logic = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_logic != null)
        {
            await StopClientAsync();
        }
        foreach (var server in _servers)
        {
            await server.DisposeAsync();
        }
        Directory.Delete(_directory, true);
    }

    private static async Task UntilAsync(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
        }
    }

    private async Task<T> ActionAsync<T>() where T : class
    {
        T action = null;
        await UntilAsync(() => (action = Status.GetPendingConsumerActions().OfType<T>().FirstOrDefault()) != null);
        return action;
    }

    private async Task SignInAsync(string user = "alice")
    {
        var form = await ActionAsync<CredentialsLoginAction>();
        form.Username = user;
        form.Password = new SecureBytes(System.Text.Encoding.UTF8.GetBytes($"{user}-password"));
        await form.SubmitWithLinksAsync();
        await UntilAsync(() => Status.ConnectionStatus == ConnectionStatus.Connected);
    }

    [Fact]
    public async Task AProfileFromALinkSignsInBringsItsSitesUpSignsOutAndIsRemoved()
    {
        var server = await StartCollectiveAsync();
        StartClient();

        await Status.SetupLogic.AddProfileAsync(server.ProfileLink("local"));
        await SignInAsync();
        var details = Status.SessionDetailsHandler.SessionDetails;
        Assert.Equal("alice", details.Username);
        Assert.Equal(["siteA", "siteB"], details.Sites.Select(site => site.Name));
        Assert.All(details.Sites, site => Assert.Equal("up", site.Status));
        Assert.Equal("Site A", details.Sites[0].Description);

        Status.Logout(true);
        await ActionAsync<CredentialsLoginAction>();
        Assert.Equal(ConnectionStatus.Idle, Status.ConnectionStatus);
        await UntilAsync(() => server.Gateway("gwA1").Sessions.Count == 0);

        Status.ClearProfiles();
        await UntilAsync(() => Status.ActionCenter == null);
        Assert.Empty(new Shared.Client.App.JsonSecureStorage(Path.Combine(_directory, "client", "secure.json")).FetchProfileIds());
    }

    [Fact]
    public async Task SwitchingProfilesSuspendsTheOldSessionAndSwitchingBackResumesIt()
    {
        var first = await StartCollectiveAsync("first");
        var second = await StartCollectiveAsync("second");
        StartClient();
        await Status.SetupLogic.AddProfileAsync(first.ProfileLink("local"));
        await SignInAsync();

        await Status.SetupLogic.AddProfileAsync(second.ProfileLink("local").Replace("127.0.0.1", "localhost"));
        await UntilAsync(() => Status.CurrentCollective == second.CaFingerprint);
        await SignInAsync();
        await UntilAsync(() => first.Gateway("gwA1").Sessions.Count == 0);

        Status.SwitchProfile(Profile.FromLink(first.ProfileLink("local")).ExtractedId);
        await UntilAsync(() => Status.CurrentCollective == first.CaFingerprint && Status.ConnectionStatus == ConnectionStatus.Connected);
        Assert.False(Status.Suspended);
        Assert.Equal("alice", Status.SessionDetailsHandler.SessionDetails.Username);
    }

    [Fact]
    public async Task AGroupFailsOverToItsFallbackWhileTheFirstControllerIsDownAndReconnectsLater()
    {
        var first = await StartCollectiveAsync("first");
        var fallback = await StartCollectiveAsync("fallback");
        StartClient();
        var firstLink = first.ProfileLink("local") + "&group=office&weight=100";
        await Status.SetupLogic.AddProfileAsync(firstLink);
        // Another host name: the client keeps one CA for each controller host.
        await Status.SetupLogic.AddProfileAsync(fallback.ProfileLink("local").Replace("127.0.0.1", "localhost") + "&group=office&weight=0", select: false);
        await ActionAsync<CredentialsLoginAction>();
        Assert.Equal(first.CaFingerprint, Status.CurrentCollective);

        var port = first.Port;
        await first.DisposeAsync();
        Status.SwitchProfile(Profile.FromLink(firstLink).ExtractedId);
        await UntilAsync(() => Status.CurrentCollective == fallback.CaFingerprint);
        Assert.True(Status.IsSessionFallback());
        Assert.True(Status.IsProfileGroup);
        await SignInAsync();

        await StartCollectiveAsync("first", port);
        Status.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        Status.SetupLogic.RefreshSelectedProfile();
        await UntilAsync(() => Status.CurrentCollective == first.CaFingerprint);
        Assert.False(Status.IsSessionFallback());
        await SignInAsync();
    }
}
