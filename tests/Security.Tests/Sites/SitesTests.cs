/*
 * Signs a user in against a collective server started per test, then builds the session's site
 * pipeline: site status provider, in-process VPN driver, VPN driver logic, gateway logic factory
 * and sites logic. SignInAsync must run first in every test, since it sets the fields the helpers
 * and DisposeAsync use. The class is its own ITextCommunicationFactory, so every driver link
 * passes through it and is kept, and it can be its own IRemedyConsumer, so gateway remedies can be
 * collected in a list instead of becoming user actions. RunUntilAsync repeats the session's tick
 * (controller processing, then driver processing and site synchronization) until a condition holds
 * or the time runs out. The tests then drive gateway sessions and check tokens, statuses and
 * actions.
 */
using System.Security;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Collective;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Cryptography;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Password;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Vpn;

using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace Security.Tests.Sites;

/// <summary>
/// A signed-in session whose sites go through the in-process VPN driver to the stand-in gateways, joined
/// as the session joins them: site status provider, VPN driver logic, gateway logic factory and sites logic.
/// </summary>
[Collection("Proxy device")]
public sealed class SitesTests : IAsyncLifetime, IRemedyConsumer, ITextCommunicationFactory
{
    /// <summary>
    /// One temp directory per test instance holds the server data, secure storage and settings
    /// file; DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Remedies handed to this class, in arrival order, when SignInAsync is not asked for user
    /// actions; tests assert on that order.
    /// </summary>
    private readonly List<IConsumable> _remedies = new();
    /// <summary>
    /// Every link the driver client opened, so a test can dispose the latest one to cut the driver
    /// connection.
    /// </summary>
    private readonly List<ITextMessageCommunication> _driverLinks = new();
    private CollectiveServer _server;
    private TokenProvider _tokens;
    private CertificateProvider _certificates;
    private ControllerApi _api;
    private ControllerLoginApi _login;
    private VpnDriverService _driver;
    private SiteStatusProvider _siteStatus;
    private VpnDriverLogic _vpnDriverLogic;
    private SitesLogic _sites;
    private LogPackageHandler _logs;
    private ActionCenter _actions;
    private UserActionLifeCycleLogic _userActions;
    /// <summary>
    /// TOTP seed that the second user's onboarding and second-factor codes are computed from.
    /// </summary>
    private const string BobsSecret = "JBFHX9CSUMMI2IFV";
    private IdentityProvider _provider;
    private JsonSecureStorage _storage;
    private ControllerLogic _controller;

    /// <summary>
    /// foreignVpnCertificate is stored as the client certificate before login, so the session
    /// starts with one the gateways refuse; userActions chooses whether remedies reach the user
    /// action logic or this class; providerName picks the identity provider the controller offers.
    /// </summary>
    private async Task SignInAsync(string foreignVpnCertificate = null, bool userActions = false, string providerName = "local", string user = "alice")
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        _server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "collective"));
        var storage = _storage = new JsonSecureStorage(Path.Combine(_directory, "secure.json"));
        var url = new ControllerUrl(_server.ControllerUrl);
        // Stored under the controller's certificate storage name for this URL and subject, where
        // the certificate provider looks for the VPN certificate.
        if (foreignVpnCertificate != null)
        {
            storage.StoreClientCertificate(ControllerCertificate.CreateCertificateStorageName(url, "CN=alice,OU=users"), foreignVpnCertificate);
        }
        _tokens = new TokenProvider();
        _certificates = new CertificateProvider(storage, _tokens);
        var systemInformation = new SystemInformationProvider();
        var deviceClaims = new DeviceClaimsHandler(systemInformation);
        _api = new ControllerApi(storage, systemInformation, _certificates, _tokens, new Setup(storage), deviceClaims, new OverrideSrcIpProvider(), 10);
        _login = new ControllerLoginApi(_api, _certificates, storage, _tokens, false);
        // Pins the controller to the server's CA fingerprint and returns the identity provider
        // registered under providerName.
        _login.InitializeController(url, _server.CaFingerprint, providerName, null, out var provider, out _, out _);
        _provider = provider;
        // Each provider kind gets its own proof: credential providers get "<user>-password", SAML
        // providers an assertion from a browser sign-in, and any other provider is cast to the
        // certificate provider and given a user certificate with PIN "1234".
        if (provider is CredentialProvider credentialProvider)
        {
            credentialProvider.Credentials = new Credentials(user, $"{user}-password");
        }
        else if (provider is SamlProvider samlProvider)
        {
            samlProvider.Token = await Controller.Browser.AssertionAsync(samlProvider.RedirectUrl, "alice", "alice-password");
        }
        else
        {
            ((Shared.Client.Logic.IdentityProviders.CertificateProvider)provider).SecureCertificate =
                new SecureCertificate(TestPki.UserPem(_server, "alice", "1234")) { Pin = Pin("1234") };
        }
        var loginData = new LoginData { ControllerUrl = url, IdentityProvider = provider };
        // Users enrolled for onboarding OTP throw OnBoardingOtpException on the plain login; the
        // retry initializes a seed and sends the current TOTP code computed from BobsSecret.
        try
        {
            await _login.LoginAsync(loginData, new AuthenticationDisplayMessages());
        }
        catch (OnBoardingOtpException)
        {
            loginData.OnBoardingOtpSeed = _login.InitializeOnBoardingOtpSeed();
            await _login.LoginWithOnBoardingOtpAsync(loginData, Totp.Code(BobsSecret, DateTimeOffset.UtcNow), () => false);
        }

        _driver = new VpnDriverService();
        // The driver client opens its links through this class, which takes each one from the
        // in-process driver service and records it.
        var driverClient = new VpnDriverClient(new VpnDriverCommunication(this), "vpnd");
        _siteStatus = new SiteStatusProvider(_tokens, _certificates);
        _vpnDriverLogic = new VpnDriverLogic(driverClient, new RetryTimer(1), _siteStatus, _certificates);
        _logs = new LogPackageHandler();
        _actions = new ActionCenter();
        _userActions = new UserActionLifeCycleLogic(_actions, _api, provider, new JsonSettingsManager(Path.Combine(_directory, "settings.json")));
        // With userActions set, remedies go to the user action logic; otherwise they land in
        // _remedies through ConsumeAsync.
        _sites = new SitesLogic(new GatewayLogicFactory(driverClient, _tokens, deviceClaims, _siteStatus, userActions ? _userActions : this, _logs));
        _controller = new ControllerLogic(url, provider, _api, _userActions, _tokens, _certificates, _siteStatus, 3600);
        // Runs after every component above exists; the ticks then pick the sites up through
        // GetSitesOnChange.
        _siteStatus.UpdateSiteConfig();
    }

    /// <summary>
    /// Wraps the PIN in a SecureString through NetworkCredential; the empty user name is not used.
    /// </summary>
    private static SecureString Pin(string pin) => new NetworkCredential("", pin).SecurePassword;

    ITextMessageCommunication ITextCommunicationFactory.Create()
    {
        var link = _driver.Create();
        _driverLinks.Add(link);
        return link;
    }

    /// <summary>
    /// Only records the remedy; nothing is shown or answered, and the returned task is already
    /// complete.
    /// </summary>
    Task IRemedyConsumer.ConsumeAsync(IConsumable consumable)
    {
        lock (_remedies)
        {
            _remedies.Add(consumable);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to prepare here; each test starts with its own SignInAsync call, with the options it
    /// needs.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The site parts exist only if sign-in reached them, so they are skipped otherwise. Sites are
    /// disposed before the driver logic and site status they use. _server is null when a test has
    /// already disposed it.
    /// </summary>
    public async Task DisposeAsync()
    {
        if (_sites != null)
        {
            await _sites.DisposeAsync();
            _vpnDriverLogic.Dispose();
            _siteStatus.Dispose();
        }
        _login?.Dispose();
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        Directory.Delete(_directory, true);
    }

    /// <summary>The session's tick, as the session logic runs it, until the condition holds.</summary>
    private Task RunUntilAsync(Func<bool> condition, int seconds = 20) => Wait.UntilAsync(condition, seconds, async () =>
    {
        await _controller.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        await SitesTickAsync();
    });

    /// <summary>The session's tick without the controller's, so no token is renewed.</summary>
    private async Task SitesTickAsync()
    {
        var now = Time.GetTimeInSecondsSinceStart();
        _vpnDriverLogic.Process(now);
        var changed = _siteStatus.GetSitesOnChange(out var sites);
        await _sites.SynchronizeSitesAsync(sites, changed, now);
    }

    /// <summary>
    /// Ticks the session until the named gateway has a session matching condition, or any session
    /// when condition is null; the lambda stores the match so it can be returned.
    /// </summary>
    private async Task<GatewaySession> SessionAsync(string gateway, Func<GatewaySession, bool> condition = null)
    {
        GatewaySession session = null;
        await RunUntilAsync(() => (session = _server.Gateway(gateway).Sessions.FirstOrDefault(s => condition?.Invoke(s) ?? true)) != null);
        return session;
    }

    /// <summary>
    /// Null when the site has no status entry yet.
    /// </summary>
    private string SiteStatus(string site) => _siteStatus.Sites.Statuses.TryGetValue(site, out var status) ? status.Status : null;

    [Fact]
    public async Task SitesComeUpLogInSendNewTokensAndReportUnreachableSites()
    {
        await SignInAsync();

        var sessionA = await SessionAsync("gwA1");
        await SessionAsync("gwB1");
        Assert.Equal("up", SiteStatus("siteA"));
        Assert.Equal("up", SiteStatus("siteB"));
        Assert.Equal("alice", sessionA.User);
        // The gateway session saw the same claims token and siteA entitlement token that the token
        // provider holds.
        Assert.Equal(_tokens.ClaimsToken.Info.TokenId, sessionA.ClaimsTokenId);
        Assert.Equal(_tokens.GetEntitlementToken("siteA").TokenInfo.TokenId, sessionA.EntitlementTokenId);
        Assert.Contains("deviceId", sessionA.DeviceClaims);

        // Assigning AuthorizationData to itself counts as a token change, which the sites pass on
        // as exactly one token update to the gateway.
        _tokens.AuthorizationData = _tokens.AuthorizationData;
        await RunUntilAsync(() => sessionA.TokenUpdates == 1);

        // siteA's gateway is told siteB is unreachable; the assertion below checks that list.
        _sites.NotifySitesUnreachableUpdated(["siteA"], ["siteB"]);
        await RunUntilAsync(() => sessionA.UnreachableSites != null);
        Assert.Equal(["siteB"], sessionA.UnreachableSites);
    }

    [Fact]
    public async Task GatewayCallsReachTheirHandlers()
    {
        await SignInAsync();
        var session = await SessionAsync("gwA1");
        var providerId = Guid.NewGuid().ToString();

        // Each call runs to completion before the next, so _remedies fills in call order.
        await session.CallAsync("display-message", new JsonObject { ["message"] = "hello", ["actionIdentifier"] = "a1" });
        await session.CallAsync("otp-authentication", new JsonObject { ["message"] = "otp", ["providerId"] = providerId, ["claimSuffix"] = "otp", ["displayName"] = "Token" });
        await session.CallAsync("password-authentication", new JsonObject { ["message"] = "pw", ["providerId"] = "local", ["name"] = "Local" });
        await session.CallAsync("reason", new JsonObject { ["message"] = "why" });
        await session.CallAsync("remedy-actions-one-of", new JsonObject
        {
            ["groupId"] = "g1",
            ["displayName"] = "Pick one",
            ["actions"] = new JsonArray(new JsonObject { ["type"] = "otp-authentication", ["message"] = "otp", ["providerId"] = providerId }, new JsonObject { ["type"] = "reason", ["message"] = "why" })
        });
        // The one-of call yields one remedy per listed action, each carrying the group id and the
        // group's display name. The password call names provider "local", which is not a GUID, and
        // its remedy's ProviderId comes out as Guid.Empty.
        Assert.Collection(_remedies,
            remedy => Assert.Equal("hello", Assert.IsType<RemedyDisplayMessage>(remedy).Message),
            remedy => Assert.Equal(Guid.Parse(providerId), Assert.IsType<RemedyOtp>(remedy).RemedyProperties.ProviderId),
            remedy => Assert.Equal(Guid.Empty, Assert.IsType<RemedyEnterPassword>(remedy).RemedyProperties.ProviderId),
            remedy => Assert.Equal("why", Assert.IsType<RemedyReason>(remedy).Message),
            remedy => Assert.Equal("g1", Assert.IsType<RemedyOtp>(remedy).GroupId),
            remedy => Assert.Equal("Pick one", Assert.IsType<RemedyReason>(remedy).RemedyProperties.Name));

        await session.CallAsync("app-update", new JsonObject { ["apps"] = new JsonObject { ["wiki"] = new JsonObject { ["url"] = "https://wiki" } } });
        // App sources are kept per site, under the site whose gateway sent them.
        Assert.Equal("https://wiki", _sites.ClientAppSources["siteA"].Apps["wiki"].Properties["url"].GetString());

        // The send-logs call comes back to the gateway as an error with code -33000.
        var unsupported = await Assert.ThrowsAsync<GatewayCallException>(() => session.CallAsync("send-logs", new JsonObject { ["id"] = "l1", ["hostname"] = "h" }));
        Assert.Equal(-33000, unsupported.Code);

        // A renewal notice with 60 seconds left marks the claims token Expiring, and revoking the
        // siteA entitlement token marks entitlement tokens Expired.
        await session.CallAsync("token-renewal-notification", new JsonObject { ["id"] = _tokens.ClaimsToken.Info.TokenId, ["timeLeft"] = 60 });
        Assert.Equal(TokenValidity.Expiring, _tokens.ClaimsTokenValidity);
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = _tokens.GetEntitlementToken("siteA").TokenInfo.TokenId, ["reason"] = "policy" });
        Assert.Equal(TokenValidity.Expired, _tokens.EntitlementTokensValidity);

        // With validity restored, removing the session makes siteA log in again, and a session of
        // gwA1 then reports two logins.
        _tokens.EntitlementTokensValidity = TokenValidity.Valid;
        session.Remove("maintenance");
        await SessionAsync("gwA1", s => s.Logins == 2);
    }

    [Fact]
    public async Task ARevokedClaimsTokenIsReplacedAndAnInvalidOneRefreshedOnce()
    {
        await SignInAsync(user: "bob");
        var session = await SessionAsync("gwA1");

        var revoked = _tokens.ClaimsToken.Info.TokenId;
        // The gateway refuses the revoked id; after the tokens are resent, the session must hold a
        // different claims token.
        _server.Gateway("gwA1").RevokeToken(revoked);
        _tokens.AuthorizationData = _tokens.AuthorizationData;
        await RunUntilAsync(() => session.ClaimsTokenId != revoked);

        // A claims token that the gateway finds invalid is refreshed once; when the refreshed one is invalid too, it gives up.
        _tokens.ClaimsToken = Forged(_tokens.ClaimsToken.Info.TokenId);
        // Only the sites tick runs here, so the controller does not renew the forged token; the
        // gateway's refusal alone moves validity to Expiring.
        await Wait.UntilAsync(() => _tokens.ClaimsTokenValidity == TokenValidity.Expiring, 20, SitesTickAsync);
        _tokens.ClaimsToken = Forged(Guid.NewGuid().ToString());
        var until = DateTime.UtcNow.AddSeconds(3);
        // Three seconds of sites ticks with a second forged token; validity staying Valid shows no
        // second refresh was asked for.
        await Wait.UntilAsync(() => DateTime.UtcNow > until, 10, SitesTickAsync);
        Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
    }

    /// <summary>
    /// Keeps the real token except its last four characters, so the gateway finds it invalid; the
    /// info carries only the given id.
    /// </summary>
    private ClaimsToken Forged(string tokenId) => new()
    {
        Token = _tokens.ClaimsToken.Token[..^4] + "AAAA",
        Info = new ClaimsTokenInfo { TokenId = tokenId }
    };

    [Fact]
    public async Task LosingATunnelOrTheDriverReconnects()
    {
        await SignInAsync();
        var first = await SessionAsync("gwA1");
        // The device ignores tunnels lost while its deploy still waits, half a second after the first site is up.
        await Task.Delay(1000);

        // Dropping the tunnel takes siteA out of "up", and a new gwA1 session replaces the dropped
        // one.
        first.Drop();
        await RunUntilAsync(() => SiteStatus("siteA") != "up");
        var second = await SessionAsync("gwA1", s => s != first);

        // Disposing the latest driver link cuts the driver connection. Both sites report
        // "disconnected" and then come back "up". The existing second session then logs in again
        // instead of a new one opening.
        _driverLinks.Last().Dispose();
        await RunUntilAsync(() => SiteStatus("siteB") == "disconnected");
        await RunUntilAsync(() => SiteStatus("siteA") == "up" && SiteStatus("siteB") == "up");
        await SessionAsync("gwA1", s => s == second && s.Logins == 2);
    }

    [Fact]
    public async Task ARelayedGatewayListWithAChangeReconnectsTheSiteWhichLogsInAgain()
    {
        await SignInAsync();
        var first = await SessionAsync("gwA1");
        // Relays siteA's own gateway list from the site config, unchanged, as the
        // gateway-config-relay parameter.
        var relay = new JsonObject { ["gateways"] = JsonSerializer.SerializeToNode(_siteStatus.SiteConfig.Sites.Single(site => site.Name == "siteA").Gateways) };

        await first.CallAsync("gateway-config-relay", relay);
        var until = DateTime.UtcNow.AddSeconds(1);
        // One second of ticks after an unchanged list leaves the first session as gwA1's only one,
        // so an unchanged relay causes no reconnect.
        await RunUntilAsync(() => DateTime.UtcNow > until);
        Assert.Same(first, Assert.Single(_server.Gateway("gwA1").Sessions));
        // Changing one gateway's weight makes the list differ, so the site reconnects and a new
        // session appears with one tunnel.
        relay["gateways"][0]["weight"] = 50;
        await first.CallAsync("gateway-config-relay", relay);
        var second = await SessionAsync("gwA1", s => s != first);
        await RunUntilAsync(() => _server.Gateway("gwA1").Tunnels == 1 && SiteStatus("siteA") == "up");
        await second.CallAsync("display-message", new JsonObject { ["message"] = "hello", ["actionIdentifier"] = "a1" });
        // Remedies from the new session still reach this class, so the reconnected site is wired
        // to the same consumer.
        Assert.Equal("hello", Assert.IsType<RemedyDisplayMessage>(Assert.Single(_remedies)).Message);
    }

    [Fact]
    public async Task ARefusedClientCertificateIsRenewed()
    {
        await SignInAsync(TestPki.ClientP12);

        // The refused certificate must lead to a forced VPN certificate update and a
        // BadClientCertificate error on every site; the later session shows the renewed
        // certificate is accepted.
        await RunUntilAsync(() => _certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert &&
                                  _siteStatus.Sites.Statuses.Values.All(status => status.VpnErrorCode == VpnErrorCode.BadClientCertificate));

        await SessionAsync("gwA1");
    }

    [Fact]
    public async Task RemediesWarningsAndTheMessageOfTheDayBecomeUserActions()
    {
        await SignInAsync(userActions: true);
        var session = await SessionAsync("gwA1");
        var settingsFile = Path.Combine(_directory, "settings.json");
        ISettingsManager settings = new JsonSettingsManager(settingsFile);
        // Confirming the message of the day is written to the settings file, so a fresh manager
        // reading the same file can check it.
        _actions.OnMessageOfTheDayConfirmed += settings.AddOrUpdateConfirmedMessageOfTheDay;

        await session.CallAsync("display-message", new JsonObject { ["message"] = "hello", ["actionIdentifier"] = "a1" });
        await session.CallAsync("password-authentication", new JsonObject
        {
            ["message"] = "Password, please", ["providerId"] = "5d5b7a3c-1111-4c1e-9a53-0c7e0a000001", ["claimSuffix"] = "pw", ["actionIdentifier"] = "a2"
        });
        var consumables = new List<IConsumable> { new PasswordWarningConsumable("expires soon", DateTime.Now.AddDays(3)), MotdConsumable.GetFullScreen("127.0.0.1", "welcome") };
        // The user action logic takes every consumable from the list, so it ends empty.
        await _userActions.ConsumeAsync(consumables);
        Assert.Empty(consumables);
        // Pending actions appear in the order they were produced: gateway remedies first, then the
        // password warning and the message of the day.
        Assert.Equal(["displayMessage", "enterPasswordCredentials", "passwordExpiration", "messageOfTheDay"], _actions.GetPendingConsumerActions().Select(action => action.Type));

        await _actions.GetUserActionFromId("a1").SubmitAsync();
        var password = (EnterPasswordCredentialsAction)_actions.GetUserActionFromId("a2");
        password.Password = "guess";
        // A wrong password keeps the same action pending. The right one removes it and leads to a
        // new claims token at the gateway.
        await password.SubmitAsync();
        Assert.Same(password, _actions.GetUserActionFromId("a2"));
        var claimsTokenId = _tokens.ClaimsToken.Info.TokenId;
        password.Password = "alice-password";
        await password.SubmitAsync();
        Assert.Null(_actions.GetUserActionFromId("a2"));
        await RunUntilAsync(() => session.ClaimsTokenId != claimsTokenId);

        await session.CallAsync("remedy-actions-one-of", new JsonObject
        {
            ["groupId"] = "g1", ["displayName"] = "Second factor",
            ["actions"] = new JsonArray(
                new JsonObject { ["type"] = "otp-authentication", ["message"] = "Code", ["providerId"] = "5d5b7a3c-1111-4c1e-9a53-0c7e0a000001", ["claimSuffix"] = "otp", ["actionIdentifier"] = "a3" },
                new JsonObject { ["type"] = "reason", ["message"] = "Why?", ["claimSuffix"] = "why", ["actionIdentifier"] = "a4" })
        });
        var otp = (OtpAction)_actions.GetUserActionFromId("a3");
        otp.Otp = "000000";
        // A wrong code leaves an error message; the code computed from the action's own secret
        // succeeds.
        await otp.SubmitAsync();
        Assert.NotNull(otp.ErrorMessage);
        claimsTokenId = session.ClaimsTokenId;
        otp.Otp = Totp.Code(otp.Secret, DateTimeOffset.UtcNow);
        await otp.SubmitAsync();
        // Answering one member of the group also removes the other, the reason action a4.
        Assert.Null(_actions.GetUserActionFromId("a4"));
        await RunUntilAsync(() => session.ClaimsTokenId != claimsTokenId);

        await session.CallAsync("reason", new JsonObject { ["message"] = "Why?", ["claimSuffix"] = "why", ["actionIdentifier"] = "a5" });
        var reason = (ReasonAction)_actions.GetUserActionFromId("a5");
        reason.Reason = "maintenance";
        await reason.SubmitAsync();
        Assert.Null(_actions.GetUserActionFromId("a5"));

        string link = null;
        // The browser provider's action sends a sign-in link through OnSendSamlLink; completing
        // sign-in at that link removes the action and renews the claims token.
        _actions.OnSendSamlLink += (url, _) => link = url;
        await session.CallAsync("password-authentication", new JsonObject
        {
            ["message"] = "Sign in again", ["providerId"] = "5d5b7a3c-2222-4c1e-9a53-0c7e0a000002", ["claimSuffix"] = "sso", ["actionIdentifier"] = "a6"
        });
        await Assert.IsType<EnterPasswordExternalAction>(_actions.GetUserActionFromId("a6")).SubmitAsync();
        claimsTokenId = session.ClaimsTokenId;
        await Controller.Browser.SignInAsync(link, "alice", "alice-password");
        await RunUntilAsync(() => _actions.GetUserActionFromId("a6") == null && session.ClaimsTokenId != claimsTokenId);

        await _actions.GetUserActionFromId("message-of-the-day").SubmitAsync();
        ISettingsManager restarted = new JsonSettingsManager(settingsFile);
        Assert.True(restarted.IsConfirmedMessageOfTheDay("127.0.0.1", "welcome"));
        // Removing the password-expiration requests after confirming the message of the day leaves
        // no pending action.
        await _userActions.RemoveRequestsAsync(typeof(PasswordExpirationAction));
        Assert.Empty(_actions.GetPendingConsumerActions());
    }

    [Fact]
    public async Task TheControllerTickRenewsTokensAndAsksTheUserWhenTheSignInIsRefused()
    {
        await SignInAsync(userActions: true);
        var session = await SessionAsync("gwA1");
        var claims = session.ClaimsTokenId;
        // The controller tick acts on the renewal notice and on the revocation, and each gives the
        // session a new token.
        await session.CallAsync("token-renewal-notification", new JsonObject { ["id"] = claims, ["timeLeft"] = 60 });
        await RunUntilAsync(() => session.ClaimsTokenId != claims);
        var entitlement = session.EntitlementTokenId;
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = entitlement, ["reason"] = "policy" });
        await RunUntilAsync(() => session.EntitlementTokenId != entitlement);

        // The controller no longer takes the claims token, so its refresh is refused, and then the old password.
        ((CredentialProvider)_provider).Credentials = new Credentials("alice", "old-password");
        claims = session.ClaimsTokenId;
        // After logout the claims refresh is refused, and the password fallback uses the wrong
        // credentials set above; the user is then asked to sign in, with the user name filled in.
        _api.Logout();
        await session.CallAsync("token-renewal-notification", new JsonObject { ["id"] = claims, ["timeLeft"] = 60 });
        CredentialsLoginAction login = null;
        await RunUntilAsync(() => (login = _actions.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault()) != null);
        Assert.Equal("alice", login.Username);
        login.Password = new SecureBytes("alice-password"u8.ToArray());
        await login.SubmitAsync();
        // While the claims token is expired the driver is closed, so the sites come back on new tunnels.
        await SessionAsync("gwA1", s => s.ClaimsTokenId != claims);
        Assert.Empty(_actions.GetPendingConsumerActions());
    }

    [Fact]
    public async Task CertificateRemediesAndRenewalsAskForThePin()
    {
        await SignInAsync(userActions: true, providerName: "cert");
        var session = await SessionAsync("gwA1");
        var certificate = ((Shared.Client.Logic.IdentityProviders.CertificateProvider)_provider).SecureCertificate;
        // Forgetting the stored PIN makes each later action ask for it.
        certificate.RemoveCertificatePin();

        await session.CallAsync("password-authentication", new JsonObject
        {
            ["message"] = "Sign with your certificate", ["providerId"] = "5d5b7a3c-3333-4c1e-9a53-0c7e0a000003", ["claimSuffix"] = "cert", ["actionIdentifier"] = "a7"
        });
        var pinAction = Assert.IsType<EnterPasswordCertificatePinAction>(_actions.GetUserActionFromId("a7"));
        pinAction.Pin = "0000";
        // A wrong PIN keeps the action pending; "1234", the PIN given at sign-in, removes it and
        // renews the claims token.
        await pinAction.SubmitAsync();
        Assert.Same(pinAction, _actions.GetUserActionFromId("a7"));
        var claims = session.ClaimsTokenId;
        pinAction.Pin = "1234";
        await pinAction.SubmitAsync();
        Assert.Null(_actions.GetUserActionFromId("a7"));
        await RunUntilAsync(() => session.ClaimsTokenId != claims);

        certificate.RemoveCertificatePin();
        claims = session.ClaimsTokenId;
        // Revoking the claims token leads to a certificate login that shows the PIN prompt.
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = claims, ["reason"] = "sign again" });
        CertificateLoginAction renewal = null;
        await RunUntilAsync(() => (renewal = _actions.GetPendingConsumerActions().OfType<CertificateLoginAction>().FirstOrDefault()) != null);
        Assert.True(renewal.ShowPinUi);
        renewal.Pin = Pin("1234");
        await renewal.SubmitAsync();
        await SessionAsync("gwA1", s => s.ClaimsTokenId != claims);
    }

    [Fact]
    public async Task ARenewalThroughTheBrowserSignsInAgain()
    {
        await SignInAsync(userActions: true, providerName: "sso");
        var session = await SessionAsync("gwA1");
        string link = null;
        _actions.OnSendSamlLink += (url, _) => link = url;

        var claims = session.ClaimsTokenId;
        // Revoking the claims token leads to a sign-in link; completing sign-in in the browser
        // gives the next session a new claims token.
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = claims, ["reason"] = "sign again" });
        await RunUntilAsync(() => link != null);
        await Controller.Browser.SignInAsync(link, "alice", "alice-password");
        await SessionAsync("gwA1", s => s.ClaimsTokenId != claims);
    }

    [Fact]
    public async Task ARenewalThatAsksForASecondFactorCompletesWithTheCode()
    {
        await SignInAsync(userActions: true, user: "bob");
        var session = await SessionAsync("gwA1");
        // Overwrites the stored onboarding cookie for this user, CA certificate and device; the
        // revocation below then leads to an OtpAction.
        _storage.StoreOnBoardingCookie(ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificates.CaCertificate, "bob", new SystemInformationProvider().DeviceInfo), "");

        var claims = session.ClaimsTokenId;
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = claims, ["reason"] = "sign again" });
        OtpAction otp = null;
        await RunUntilAsync(() => (otp = _actions.GetPendingConsumerActions().OfType<OtpAction>().FirstOrDefault()) != null);
        otp.Otp = "000000";
        await otp.SubmitAsync();
        // A wrong code leaves the action with an error message; the current code from BobsSecret
        // completes the renewal.
        Assert.NotNull(otp.ErrorMessage);
        otp.Otp = Totp.Code(BobsSecret, DateTimeOffset.UtcNow);
        await otp.SubmitAsync();
        session = await SessionAsync("gwA1", s => s.ClaimsTokenId != claims);

        // A controller that can't be reached for the second factor fails over.
        _storage.StoreOnBoardingCookie(ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificates.CaCertificate, "bob", new SystemInformationProvider().DeviceInfo), "");
        var failedOver = false;
        // Records whether the controller logic triggered a collective failover.
        _controller.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(failedOver = true);
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = session.ClaimsTokenId, ["reason"] = "sign again" });
        await RunUntilAsync(() => (otp = _actions.GetPendingConsumerActions().OfType<OtpAction>().FirstOrDefault()) != null);
        // The server is stopped while the code is pending, and set to null so DisposeAsync skips
        // it.
        await _server.DisposeAsync();
        _server = null;
        otp.Otp = Totp.Code(BobsSecret, DateTimeOffset.UtcNow);
        await otp.SubmitAsync();
        // Submitting against the stopped server triggers the failover and leaves no pending
        // action.
        Assert.True(failedOver);
        Assert.Empty(_actions.GetPendingConsumerActions());
    }
}
