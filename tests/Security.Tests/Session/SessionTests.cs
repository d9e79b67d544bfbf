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
public sealed class SessionTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly List<CollectiveServer> _servers = new();
    private BusinessLogic _logic;
    private Task _loop;

    private StatusProvider Status { get; set; }

    /// <summary>A collective whose data (its CA) is kept under the name, so it can be started again.</summary>
    private async Task<CollectiveServer> StartCollectiveAsync(string name = "collective", int port = 0, Action<CollectiveConfig> configure = null)
    {
        // Port 0 lets the collective take a free port. A test that passes a known port can restart
        // a collective at the address its stored profile names.
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        configure?.Invoke(config);
        // The data directory is keyed by name, so a restart under the same name reuses its CA and
        // keeps the fingerprint the client stored.
        var server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, name), port);
        _servers.Add(server);
        return server;
    }

    /// <summary>
    /// This instance is shared by every client started in a test, so a restarted client sees the
    /// same machine state.
    /// </summary>
    private readonly ThisMachine _machine = new();
    private int _userSecondsIdle;

    private void StartClient(ClientType clientType = ClientType.Desktop)
    {
        // The client keeps its state under "client". The idle callback reads the field on every
        // call, so a test can move the user's idle time while the loop runs.
        var factory = new LogicFactory(Path.Combine(_directory, "client"), clientType, new NullPlatformTools(),
            systemInformationProvider: _machine, userSecondsIdle: () => _userSecondsIdle);
        Status = factory.StatusProvider;
        _logic = factory.CreateBusinessLogic(false);
        // The main loop runs on a pool thread until StopClientAsync calls Shutdown.
        _loop = Task.Run(_logic.StartAsync);
    }

    private async Task StopClientAsync()
    {
        // Shutdown, then waiting for the loop, then disposing: the loop is finished before its
        // components are disposed.
        _logic.Shutdown();
        await _loop;
        await _logic.DisposeAsync();
        _logic = null;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The client is stopped before the collectives it talks to, and the directory is deleted
        // last.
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

    private async Task<T> ActionAsync<T>(int seconds = 30) where T : class
    {
        T action = null;
        // The action is captured from inside the predicate, so the one that satisfied the wait is
        // the one returned.
        await Wait.UntilAsync(() => (action = Status.GetPendingConsumerActions().OfType<T>().FirstOrDefault()) != null, seconds);
        return action;
    }

    private async Task SignInAsync(string user = "alice")
    {
        var form = await ActionAsync<CredentialsLoginAction>();
        form.Username = user;
        // Every user's password here is the user name plus "-password", e.g. "alice-password".
        form.Password = new SecureBytes(System.Text.Encoding.UTF8.GetBytes($"{user}-password"));
        await form.SubmitWithLinksAsync();
        await Wait.UntilAsync(() => Status.ConnectionStatus == ConnectionStatus.Connected);
    }

    /// <summary>A collective, and the client started with its profile and signed in as alice.</summary>
    private async Task<CollectiveServer> StartSignedInAsync(Action<CollectiveConfig> configure = null)
    {
        var server = await StartCollectiveAsync(configure: configure);
        StartClient();
        await Status.SetupLogic.AddProfileAsync(server.ProfileLink("local"));
        await SignInAsync();
        return server;
    }

    [Fact]
    public async Task AProfileFromALinkSignsInBringsItsSitesUpSignsOutAndIsRemoved()
    {
        var server = await StartSignedInAsync();
        var details = Status.SessionDetailsHandler.SessionDetails;
        Assert.Equal("alice", details.Username);
        Assert.Equal(["siteA", "siteB"], details.Sites.Select(site => site.Name));
        Assert.All(details.Sites, site => Assert.Equal("up", site.Status));
        Assert.Equal("Site A", details.Sites[0].Description);

        // Signing out brings back the sign-in form and leaves the client idle. The gateway closes
        // its session later, so that is waited for.
        Status.Logout(true);
        await ActionAsync<CredentialsLoginAction>();
        Assert.Equal(ConnectionStatus.Idle, Status.ConnectionStatus);
        await Wait.UntilAsync(() => server.Gateway("gwA1").Sessions.Count == 0);

        Status.ClearProfiles();
        await Wait.UntilAsync(() => Status.ActionCenter == null);
        // Reads secure.json directly, so no stored profile id is left behind.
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

        // A second host name is used for the same reason as in the failover test: one CA per
        // controller host.
        await Status.SetupLogic.AddProfileAsync(second.ProfileLink("local").Replace("127.0.0.1", "localhost"));
        await Wait.UntilAsync(() => Status.CurrentCollective == second.CaFingerprint);
        await SignInAsync();
        // Selecting the second profile ends the first collective's gateway session.
        await Wait.UntilAsync(() => first.Gateway("gwA1").Sessions.Count == 0);

        Status.SwitchProfile(Profile.FromLink(first.ProfileLink("local")).ExtractedId);
        // Switching back must resume, not start over: the session is not suspended and still
        // belongs to alice.
        await Wait.UntilAsync(() => Status.CurrentCollective == first.CaFingerprint && Status.ConnectionStatus == ConnectionStatus.Connected);
        Assert.False(Status.Suspended);
        Assert.Equal("alice", Status.SessionDetailsHandler.SessionDetails.Username);
    }

    [Fact]
    public async Task AGroupFailsOverToItsFallbackWhileTheFirstControllerIsDownAndReconnectsLater()
    {
        var first = await StartCollectiveAsync("first");
        var fallback = await StartCollectiveAsync("fallback");
        StartClient();
        // Both profiles share the group "office". The weight-100 member is the one chosen while it
        // is up, as the assertion below shows.
        var firstLink = first.ProfileLink("local") + "&group=office&weight=100";
        await Status.SetupLogic.AddProfileAsync(firstLink);
        // Another host name: the client keeps one CA for each controller host.
        await Status.SetupLogic.AddProfileAsync(fallback.ProfileLink("local").Replace("127.0.0.1", "localhost") + "&group=office&weight=0", select: false);
        await ActionAsync<CredentialsLoginAction>();
        Assert.Equal(first.CaFingerprint, Status.CurrentCollective);

        // The port is kept so the first collective can come back at the address in its profile.
        var port = first.Port;
        await first.DisposeAsync();
        // With the first controller down, selecting the group lands on the weight-0 member.
        Status.SwitchProfile(Profile.FromLink(firstLink).ExtractedId);
        await Wait.UntilAsync(() => Status.CurrentCollective == fallback.CaFingerprint);
        Assert.True(Status.IsSessionFallback());
        Assert.True(Status.IsProfileGroup);
        await SignInAsync();

        await StartCollectiveAsync("first", port);
        // Resetting the unavailable marks and refreshing makes the client try the restarted first
        // member now.
        Status.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        Status.SetupLogic.RefreshSelectedProfile();
        await Wait.UntilAsync(() => Status.CurrentCollective == first.CaFingerprint);
        Assert.False(Status.IsSessionFallback());
        await SignInAsync();
    }

    [Fact]
    public async Task AbortingAProfileSelectionKeepsThePreviousProfile()
    {
        var first = await StartCollectiveAsync("first");
        var group = await StartCollectiveAsync("group");
        StartClient();
        var groupLink = group.ProfileLink("local").Replace("127.0.0.1", "localhost");
        await Status.SetupLogic.AddProfileAsync(groupLink + "&group=office&weight=100", select: false);
        await Status.SetupLogic.AddProfileAsync(group.ProfileLink("sso").Replace("127.0.0.1", "localhost") + "&group=office&weight=0", select: false);
        await Status.SetupLogic.AddProfileAsync(first.ProfileLink("local"));
        await Wait.UntilAsync(() => Status.CurrentCollective == first.CaFingerprint);
        await SignInAsync();

        // The group's controller takes connections and never answers, so choosing a member takes a while.
        var port = group.Port;
        await group.DisposeAsync();
        // The using declaration keeps the silent listener open until the test ends, so the
        // selection stays pending.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        silent.Start();
        Status.SwitchProfile(Profile.FromLink(groupLink).ExtractedId);
        // Abort only once the selection is underway and the old session is suspended, so there is
        // something to abort.
        await Wait.UntilAsync(() => Status.ProfileSelectionOngoing && Status.Suspended);
        Status.AbortProfileSelection();
        await Wait.UntilAsync(() => !Status.ProfileSelectionOngoing);
        // Aborting keeps the previous collective and resumes its session.
        Assert.Equal(first.CaFingerprint, Status.CurrentCollective);
        await Wait.UntilAsync(() => !Status.Suspended && Status.ConnectionStatus == ConnectionStatus.Connected);
    }

    [Fact]
    public async Task SuspendingDropsTheSitesAndResumingBringsThemBack()
    {
        var server = await StartSignedInAsync();

        await Status.SuspendAsync();
        // Suspended is set by the time SuspendAsync returns, but the gateway session ends later.
        Assert.True(Status.Suspended);
        await Wait.UntilAsync(() => server.Gateway("gwA1").Sessions.Count == 0);

        Status.Resume();
        // Resume sets the flag at once, while reconnecting takes a while.
        Assert.False(Status.Suspended);
        await Wait.UntilAsync(() => Status.ConnectionStatus == ConnectionStatus.Connected && server.Gateway("gwA1").Sessions.Count == 1);
    }

    [Fact]
    public async Task ATrustedNetworkSuspendsAndLeavingItResumes()
    {
        // The policy names a DNS suffix. Once the machine reports it, the client suspends by
        // policy; the 45 s waits allow for the check not being immediate.
        await StartSignedInAsync(config => config.TrustedNetworkCheckDnsSuffix = "office.example");

        _machine.DnsSuffixes = ["office.example"];
        await Wait.UntilAsync(() => Status.Suspended, 45);
        Assert.True(Status.SessionDetailsHandler.SessionDetails.SuspendedByPolicy);

        _machine.DnsSuffixes = [];
        await Wait.UntilAsync(() => !Status.Suspended && Status.ConnectionStatus == ConnectionStatus.Connected, 45);
    }

    [Fact]
    public async Task AnAddressChangeRenewsTheEntitlements()
    {
        var server = await StartSignedInAsync();
        var session = await server.Gateway("gwA1").WaitForSessionAsync();

        // Changed adapter descriptions count as another network, which renews the entitlement
        // tokens exactly once.
        _machine.Moved = true;
        await Wait.UntilAsync(() => session.TokenUpdates == 1, 45);
    }

    [Fact]
    public async Task AUserIdlePastThePolicySignsOut()
    {
        await StartSignedInAsync(config => config.InactivityTimeoutMinutes = 1);

        // 59 s is just under the one-minute policy and 61 s just over. The 500 ms pause gives the
        // loop a chance to sign out too early.
        _userSecondsIdle = 59;
        await Task.Delay(500);
        Assert.Equal(ConnectionStatus.Connected, Status.ConnectionStatus);
        _userSecondsIdle = 61;
        var form = await ActionAsync<CredentialsLoginAction>();
        // The form can appear before its error message is set.
        await Wait.UntilAsync(() => form.ErrorMessage != null);
        Assert.Equal(Shared.Client.Resources.I18NHelper.Localize("Warning.SignOutAfterIdle"), form.ErrorMessage.Message);
    }

    [Fact]
    public async Task NoTrafficPastThePolicySignsOutWhenTheNetworkTimeoutIsOn()
    {
        await StartSignedInAsync(config =>
        {
            config.InactivityTimeoutMinutes = 1;
            config.NetworkInactivityTimeoutEnabled = true;
        });

        // The in-process driver reports no traffic, so the network counts as idle from the sign-in on.
        var form = await ActionAsync<CredentialsLoginAction>(90);
        // The 90 s wait covers the one-minute timeout plus the sign-out.
        Assert.Equal(Shared.Client.Resources.I18NHelper.Localize("Warning.SignOutAfterIdle"), form.ErrorMessage?.Message);
    }

    [Fact]
    public async Task SettingsAreKeptAcrossRestarts()
    {
        // No collective is needed: settings are stored locally and read again on start.
        StartClient();
        Status.SetAutoStart(true);
        Status.SetAutoSaml(true);
        Status.SetPinCaching(true);
        Status.SetNoIntroMessage(true);
        await StopClientAsync();

        StartClient();
        Assert.True(Status.AppSettings.AutoStart);
        Assert.True(Status.AppSettings.AutoSaml);
        Assert.True(Status.AppSettings.PinCaching);
        Assert.True(Status.AppSettings.NoIntroMessage);
    }

    [Fact]
    public async Task SavedLogsHoldTheEntitlements()
    {
        await StartSignedInAsync();

        // The package is a zip file that holds an entitlements.json naming the signed-in sites.
        var package = await Status.SaveLogsAsync();
        using var zip = System.IO.Compression.ZipFile.OpenRead(package);
        using var entitlements = new StreamReader(zip.GetEntry("entitlements.json")!.Open());
        Assert.Contains("siteA", await entitlements.ReadToEndAsync());
        File.Delete(package);
    }

    [Fact]
    public async Task AGatewaysSendLogsRequestUploadsThePackageToTheSignedInController()
    {
        var server = await StartSignedInAsync();

        var session = await server.Gateway("gwA1").WaitForSessionAsync();
        // The controller stores the uploaded package under a name that starts with the request id.
        await session.CallAsync("send-logs", new System.Text.Json.Nodes.JsonObject { ["id"] = "case-42", ["hostname"] = "client-host" });
        Assert.Single(Directory.GetFiles(server.LogsDirectory, "case-42-*"));
    }

    [Fact]
    public async Task AClientUpdateTheControllerNamesIsDownloadedAndOffered()
    {
        using var downloads = new Controller.ScriptedHttpServer();
        // A local HTTP server answers the update URL. The client downloads the body to the file
        // that UpdateLink names.
        downloads.Answer("/client-2.0.deb", 200, "package");
        await StartSignedInAsync(config => config.ClientUpdateUrl = new Uri(downloads.Url, "client-2.0.deb").ToString());

        await Wait.UntilAsync(() => Status.HasPendingVersionUpdate);
        Assert.Equal("package", await File.ReadAllTextAsync(Status.AppSettings.UpdateClientData.UpdateLink));
        Assert.False(Status.AppSettings.UpdateClientData.IsDownloading);
    }

    [Fact]
    public async Task AProfileConfigurationTheControllerPushesIsAppliedOnceConfirmed()
    {
        var other = await StartCollectiveAsync("other");
        var otherLink = other.ProfileLink("local").Replace("127.0.0.1", "localhost");
        // The pushed settings list another collective's profile without forcing it, so it is
        // applied only after the user confirms.
        var server = await StartSignedInAsync(config => config.ProfileSettings =
            new System.Text.Json.Nodes.JsonObject { ["controlledByAdmin"] = true, ["force"] = false, ["profiles"] = new System.Text.Json.Nodes.JsonArray(otherLink) });

        var confirmation = await ActionAsync<ProfileConfigurationUpdateAction>();
        await confirmation.SubmitAsync();
        var otherId = Profile.FromLink(otherLink).ExtractedId;
        // Reads secure.json directly so the check sees what was stored, not the client's memory.
        await Wait.UntilAsync(() => new Shared.Client.App.JsonSecureStorage(Path.Combine(_directory, "client", "secure.json")).FetchProfileIds().Contains(otherId));
        Assert.Single(Status.ProfilesControlledByAdminCollectives);
        // The added profile is controlled by the admin, but it does not take over the current
        // collective.
        Assert.Equal(server.CaFingerprint, Status.CurrentCollective);
    }

    /// <summary>This machine's adapters and DNS suffixes, as the test moves it between networks.</summary>
    private sealed class ThisMachine : SystemInformationProvider
    {
        public List<string> DnsSuffixes { get; set; } = [];

        /// <summary>The adapters get other names, which the client takes for another network.</summary>
        public bool Moved { get; set; }

        public override IEnumerable<string> GetFilteredDnsSuffixes() => DnsSuffixes;

        public override IEnumerable<System.Net.NetworkInformation.NetworkInterface> GetFilteredNetworkInterfaces() =>
            base.GetFilteredNetworkInterfaces().Select(adapter => Moved ? new MovedAdapter(adapter) : adapter).ToList();
    }

    /// <summary>
    /// Only name, description, status and IP properties are passed through. The description carries
    /// the change; the name and addresses stay the same.
    /// </summary>
    private sealed class MovedAdapter(System.Net.NetworkInformation.NetworkInterface adapter) : System.Net.NetworkInformation.NetworkInterface
    {
        public override string Name => adapter.Name;
        public override string Description => "moved " + adapter.Description;
        public override System.Net.NetworkInformation.OperationalStatus OperationalStatus => adapter.OperationalStatus;
        public override System.Net.NetworkInformation.IPInterfaceProperties GetIPProperties() => adapter.GetIPProperties();
    }
}
