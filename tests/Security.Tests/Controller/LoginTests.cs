using System.Net;
using Collective;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;

using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace Security.Tests.Controller;

/// <summary>Sign-in through the login logic and its handlers, answered through the action center, against the stand-in collective.</summary>
public sealed class LoginTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly ActionCenter _actions = new();
    private readonly string _certificates;
    private CollectiveServer _server;
    private TokenProvider _tokens;
    private ControllerLoginApi _login;
    private LoginData _loginData;
    private LoginLogic _loginLogic;
    private AppSettings _appSettings;
    private JsonSecureStorage _storage;
    private bool _signedIn;

    public LoginTests()
    {
        _certificates = Path.Combine(_directory, "certificates");
    }

    private async Task StartAsync(string providerName)
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        _server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "collective"));
        var storage = _storage = new JsonSecureStorage(Path.Combine(_directory, "secure.json"));
        _tokens = new TokenProvider();
        var certificates = new CertificateProvider(storage, _tokens);
        var systemInformation = new SystemInformationProvider();
        var api = new ControllerApi(storage, systemInformation, certificates, _tokens, new Setup(storage),
            new DeviceClaimsHandler(systemInformation), new OverrideSrcIpProvider(), 10);
        _login = new ControllerLoginApi(api, certificates, storage, _tokens, false);
        var url = new ControllerUrl(_server.ControllerUrl);
        _login.InitializeController(url, _server.CaFingerprint, providerName, null, out var provider, out _, out _);
        _loginData = new LoginData { ControllerUrl = url, IdentityProvider = provider };
        _appSettings = new AppSettings(new Setup(storage));
        _loginLogic = new LoginLogic(_loginData, _actions, _login, _appSettings, () => true, () => SecureCertificate.LoadDirectory(_certificates), _storage, "profile");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync();
        }
        _login?.Dispose();
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        Directory.Delete(_directory, true);
    }

    private Task RunUntilAsync(Func<bool> condition) =>
        Wait.UntilAsync(condition, 20, async () => _signedIn |= await _loginLogic.ProcessAsync(null, false, Time.GetTimeInSecondsSinceStart()));

    private async Task<T> ActionAsync<T>() where T : class
    {
        T action = null;
        await RunUntilAsync(() => (action = _actions.GetPendingConsumerActions().OfType<T>().FirstOrDefault()) != null);
        return action;
    }

    /// <summary>A new login logic whose provider knows no credentials, as after a restart.</summary>
    private void Restart(bool autoLogin = true)
    {
        _signedIn = false;
        _tokens.CleanUp();
        ((CredentialProvider)_loginData.IdentityProvider).Credentials = null;
        _loginLogic = new LoginLogic(_loginData, _actions, _login, _appSettings, () => autoLogin, () => SecureCertificate.LoadDirectory(_certificates), _storage, "profile");
    }

    [Fact]
    public async Task CredentialsSignInRetriesAfterAWrongPasswordAndIsRemembered()
    {
        await StartAsync("local");
        var form = await ActionAsync<CredentialsLoginAction>();
        form.Username = "alice";
        form.Password = new SecureBytes("guess"u8.ToArray());
        await form.SubmitWithLinksAsync();
        await RunUntilAsync(() => form.ErrorMessage != null);
        Assert.Equal(DisplayMessages.AuthenticationFailed, form.ErrorMessage.Message);
        Assert.Null(_tokens.ClaimsToken);

        await form.CancelAsync();
        Assert.False(form.Authenticating);
        form.Password = new SecureBytes("alice-password"u8.ToArray());
        form.RememberMe = true;
        await form.SubmitWithLinksAsync();
        await RunUntilAsync(() => _signedIn);
        Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);
        Assert.Empty(_actions.GetPendingConsumerActions());

        Restart();
        Assert.True(await _loginLogic.ProcessAsync(null, false, Time.GetTimeInSecondsSinceStart()));
        Assert.Empty(_actions.GetPendingConsumerActions());

        // A stored password the controller now refuses shows the form with its error; one without remember me is not kept.
        _storage.StoreCredentials(new Credentials("alice", "old-password"), "profile");
        Restart();
        form = await ActionAsync<CredentialsLoginAction>();
        Assert.Equal(DisplayMessages.AuthenticationFailed, form.ErrorMessage?.Message);
        form.Password = new SecureBytes("alice-password"u8.ToArray());
        form.RememberMe = false;
        await form.SubmitWithLinksAsync();
        await RunUntilAsync(() => _signedIn);
        Assert.Null(_storage.FetchCredentials("profile"));
    }

    [Fact]
    public async Task OnBoardingAsksForACodeAndForAPushApproval()
    {
        await StartAsync("local");
        var form = await ActionAsync<CredentialsLoginAction>();
        form.Username = "bob";
        form.Password = new SecureBytes("bob-password"u8.ToArray());
        await form.SubmitAsync();
        var otp = await ActionAsync<OnBoardingOtpLoginAction>();
        otp.Otp = "000000";
        await otp.SubmitAsync();
        await RunUntilAsync(() => otp.ErrorMessage != null);
        otp.Otp = Totp.Code("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow);
        await otp.SubmitAsync();
        await RunUntilAsync(() => _signedIn);
        Assert.Equal("bob", _tokens.ClaimsToken.Info.Username);

        Restart(false);
        form = await ActionAsync<CredentialsLoginAction>();
        form.Username = "dave";
        form.Password = new SecureBytes("dave-password"u8.ToArray());
        await form.SubmitAsync();
        var push = await ActionAsync<OnBoardingOtpLoginAction>();
        Assert.True(push.Push);
        await push.SubmitAsync();
        var ticking = Task.Run(() => RunUntilAsync(() => _signedIn));
        _server.AnswerPush(await _server.WaitForPushAsync(), true);
        await ticking;
        Assert.Equal("dave", _tokens.ClaimsToken.Info.Username);
    }

    [Fact]
    public async Task SamlSignInGoesThroughTheBrowserAndItsAutoLoginCanBeCancelled()
    {
        await StartAsync("sso");
        _appSettings.AutoSaml = true;
        string link = null;
        _actions.OnSendSamlLink += (url, _) => link = url;
        var form = await ActionAsync<ExternalLoginAction>();
        Assert.NotNull(link);
        Assert.True(form.LoginInProgress);
        await form.CancelAsync();
        Assert.False(form.LoginInProgress);

        link = null;
        await form.SubmitAsync();
        await RunUntilAsync(() => link != null);
        Assert.True(form.LoginInProgress);

        await Browser.SignInAsync(link, "alice", "alice-password");

        await RunUntilAsync(() => _signedIn);
        Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);

        // An auto-login that cannot reach the controller leaves the sign-in to the user, with the error.
        await _server.DisposeAsync();
        _server = null;
        _loginData.IdentityProvider.DiscardToken();
        _loginLogic = new LoginLogic(_loginData, _actions, _login, _appSettings, () => true, () => [], _storage, "profile");
        form = await ActionAsync<ExternalLoginAction>();
        await RunUntilAsync(() => form.ErrorMessage != null && !form.Authenticating && !form.AutoLoginOngoing);
    }

    [Fact]
    public async Task CertificateSignInAsksForThePinAndCachesIt()
    {
        await StartAsync("cert");
        _appSettings.PinCaching = true;
        Directory.CreateDirectory(_certificates);
        File.WriteAllText(Path.Combine(_certificates, "alice.pem"), TestPki.UserPem(_server, "alice", "1234"));

        var form = await ActionAsync<CertificateLoginAction>();
        Assert.Single(form.Certificates);
        await form.SubmitAsync();
        await RunUntilAsync(() => form.ShowPinUi);
        form.Pin = new NetworkCredential("", "0000").SecurePassword;
        await form.SubmitAsync();
        await RunUntilAsync(() => form.ErrorMessage != null);
        Assert.Equal(DisplayMessages.CertificatePinError, form.ErrorMessage.Message);
        form.Pin = new NetworkCredential("", "1234").SecurePassword;
        await form.SubmitAsync();
        await RunUntilAsync(() => _signedIn);
        Assert.Equal("alice", _tokens.ClaimsToken.Info.Username);

        _signedIn = false;
        _loginLogic = new LoginLogic(_loginData, _actions, _login, _appSettings, () => true, () => SecureCertificate.LoadDirectory(_certificates), _storage, "profile");
        Assert.True(await _loginLogic.ProcessAsync(null, false, Time.GetTimeInSecondsSinceStart()));
    }
}
