using System.Security.Cryptography.X509Certificates;
using Collective;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Http.Exceptions;

using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace Security.Tests.Controller;

/// <summary>Sign-in through ControllerLoginApi and ControllerApi against the stand-in collective.</summary>
public sealed class SignInTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private CollectiveServer _server;
    private JsonSecureStorage _storage;
    private TokenProvider _tokens;
    private CertificateProvider _certificates;
    private ControllerApi _api;
    private ControllerLoginApi _login;

    private async Task StartAsync(Action<CollectiveConfig> change = null)
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        change?.Invoke(config);
        _server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "collective"));
        _storage = new JsonSecureStorage(Path.Combine(_directory, "secure.json"));
        _tokens = new TokenProvider();
        _certificates = new CertificateProvider(_storage, _tokens);
        var systemInformation = new SystemInformationProvider();
        _api = new ControllerApi(_storage, systemInformation, _certificates, _tokens, new Setup(_storage),
            new DeviceClaimsHandler(systemInformation), new OverrideSrcIpProvider(), 10);
        _login = new ControllerLoginApi(_api, _certificates, _storage, _tokens, false);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        _login?.Dispose();
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        Directory.Delete(_directory, true);
    }

    private ControllerUrl Url => new(_server.ControllerUrl);

    private LoginData Connect(string username, string password, string fingerprint = null)
    {
        _login.InitializeController(Url, fingerprint ?? _server.CaFingerprint, "local", null, out var provider, out _, out _);
        ((CredentialProvider)provider).Credentials = new Credentials(username, password);
        return new LoginData { ControllerUrl = Url, IdentityProvider = provider };
    }

    [Fact]
    public async Task SignInWithPasswordGetsTokensAndAVpnCertificate()
    {
        await StartAsync();
        var refused = Assert.Throws<ErrorMessageException>(() => Connect("alice", "alice-password", new string('0', 64)));
        Assert.Equal(DisplayMessages.InvalidCertificateError, refused.Message);

        var wrong = await Assert.ThrowsAsync<ErrorMessageException>(() => _login.LoginAsync(Connect("alice", "guess"), new AuthenticationDisplayMessages()));
        Assert.Equal(DisplayMessages.AuthenticationFailed, wrong.Message);
        Assert.Null(_tokens.ClaimsToken);

        await _login.LoginAsync(Connect("alice", "alice-password"), new AuthenticationDisplayMessages());

        Assert.True(_login.IsControllerInitialized());
        Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);
        Assert.Equal(["siteA", "siteB"], _tokens.AuthorizationData.Tokens.Select(token => token.SiteInfo.Name));
        Assert.Equal("10.255.2.2", _tokens.GetEntitlementToken("siteB").TokenInfo.AllocatedIpv4);
        using var vpnCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(_certificates.VpnCertificate), null);
        Assert.True(vpnCertificate.HasPrivateKey);
        Assert.Contains("CN=alice", vpnCertificate.Subject);
        Assert.Equal(_server.Ca.Subject, vpnCertificate.Issuer);
    }

    [Fact]
    public async Task OnBoardingOtpIsAskedForCheckedAndRemembered()
    {
        await StartAsync();
        var loginData = Connect("bob", "bob-password");
        var asked = await Assert.ThrowsAsync<OnBoardingOtpException>(() => _login.LoginAsync(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal("bob", asked.Username);

        loginData.OnBoardingOtpSeed = _login.InitializeOnBoardingOtpSeed();
        Assert.IsType<NoSeed>(loginData.OnBoardingOtpSeed);
        var secret = _server.Config.Users.Single(user => user.Username == "bob").OtpSecret;
        var code = Totp.Code(secret, DateTimeOffset.UtcNow);
        var wrongCode = ((int.Parse(code) + 500000) % 1000000).ToString("D6");
        var refused = await Assert.ThrowsAsync<ErrorMessageException>(() => _login.LoginWithOnBoardingOtpAsync(loginData, wrongCode, () => false));
        Assert.StartsWith(DisplayMessages.InvalidOtp, refused.Message);

        await _login.LoginWithOnBoardingOtpAsync(loginData, code, () => false);
        Assert.Equal("bob", _tokens.ClaimsToken.Info.Username);
        Assert.NotNull(_certificates.VpnCertificate);

        await _login.LoginAsync(Connect("bob", "bob-password"), new AuthenticationDisplayMessages());
        Assert.Equal(["siteA"], _tokens.AuthorizationData.Tokens.Select(token => token.SiteInfo.Name));
    }

    [Fact]
    public async Task ClaimsTokenRefreshesEntitlementsRenewAndLogoutEndsTheToken()
    {
        await StartAsync();
        await _login.LoginAsync(Connect("alice", "alice-password"), new AuthenticationDisplayMessages());
        var first = _tokens.ClaimsToken;
        var firstEntitlement = _tokens.GetEntitlementToken("siteA").TokenInfo.TokenId;

        _tokens.ClaimsToken = _api.RefreshClaimsToken();
        Assert.NotEqual(first.Info.TokenId, _tokens.ClaimsToken.Info.TokenId);
        Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);

        _tokens.EntitlementTokensValidity = TokenValidity.Expired;
        var renewed = await _api.UpdateEntitlementTokensAsync();
        Assert.Equal(2, renewed.Tokens.Count);
        Assert.NotEqual(firstEntitlement, _tokens.GetEntitlementToken("siteA").TokenInfo.TokenId);
        Assert.Equal(TokenValidity.Valid, _tokens.EntitlementTokensValidity);

        _api.Logout();
        Assert.Throws<HttpUnauthorizedException>(() => _api.RefreshClaimsToken());
    }

    [Fact]
    public async Task ALicenceErrorStaysAnErrorAndClearsTheTokens()
    {
        await StartAsync();
        var loginData = Connect("carol", "carol-password");

        var e = await Assert.ThrowsAsync<ErrorMessageException>(() => _login.LoginAsync(loginData, new AuthenticationDisplayMessages()));

        Assert.Equal(DisplayMessages.LicenseError, e.Message);
        Assert.Equal(402, e.ErrorMessage.Code);
        Assert.Null(_tokens.ClaimsToken);
        Assert.Null(_certificates.VpnCertificate);
        Assert.Single(loginData.Consumables.OfType<PasswordWarningConsumable>());
    }

    [Fact]
    public async Task ARotatedCaIsFollowedWithTheStoredNextCa()
    {
        await StartAsync(config => config.NextCa = true);
        _storage.StoreProfile("p1", _server.ProfileLink("local"));
        await _login.LoginAsync(Connect("alice", "alice-password"), new AuthenticationDisplayMessages());
        _certificates.RetrieveNextCaCertificate(Url, _api);
        Assert.Equal(_server.NextCaPem.Trim(), _storage.FetchNextCaCertificate("127.0.0.1").Trim());

        _server.RotateCa();
        _api.ResetConnection();
        var refreshed = _api.RefreshClaimsToken();

        Assert.Equal("alice", refreshed.Info.Username);
        Assert.Equal(_server.NextCaPem.Trim(), _certificates.CaCertificate.Trim());
        Assert.Equal(CertificationForceUpdate.VpnCert, _certificates.CertificationForceUpdate);
        Assert.Contains(_server.NextCaPem.GetSha256ThumbprintLower(), _storage.LoadProfile("p1"));
        Assert.DoesNotContain(_server.CaFingerprint, _storage.LoadProfile("p1"));
    }
}
