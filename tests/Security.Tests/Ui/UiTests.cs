/*
 * Runs the client program in-process against a CollectiveServer and drives it the way a UI would,
 * through UiClient calls, then asserts on the models and notifications it gets back. Each test
 * gets a fresh temporary directory that holds both the server's data and the client's directory.
 * StartAsync starts the server, then the program, then connects the first UI; DisposeAsync tears
 * these down in reverse, asking the program to quit first. Gateway-side events such as messages,
 * re-authentication prompts and token revocations are raised through sessions from
 * _server.Gateway. Each is answered through the UI, by action id or by the gateway's action
 * identifier.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Collective;
using StreamJsonRpc;

namespace Security.Tests.Ui;

/// <summary>The `client` start, driven by a UI of the test's own on its Unix socket, against the stand-in collective.</summary>
[Collection("Proxy device")]
public sealed class UiTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own directory, which
    /// DisposeAsync deletes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly List<UiClient> _uis = new();
    private CollectiveServer _server;
    private Task<int> _program;

    private string ClientDirectory => Path.Combine(_directory, "client");

    /// <summary>
    /// configure edits the loaded collective configuration before the server starts, and web adds
    /// --web to the program's arguments. The program runs on the thread pool, and its task ends
    /// with Main's exit code.
    /// </summary>
    private async Task<UiClient> StartAsync(bool web = false, Action<CollectiveConfig> configure = null)
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        configure?.Invoke(config);
        _server = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "collective"));
        string[] args = web ? ["client", "--dir", ClientDirectory, "--web"] : ["client", "--dir", ClientDirectory];
        _program = Task.Run(() => Shared.Client.Program.Main(args));
        return await ConnectAsync();
    }

    private async Task<UiClient> ConnectAsync()
    {
        // The program's UI socket lives in its --dir directory. Every connected UI is kept for
        // disposal, and the first one is the UI that DisposeAsync asks to quit.
        var ui = await UiClient.ConnectAsync(Path.Combine(ClientDirectory, "ui.sock"));
        _uis.Add(ui);
        return ui;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>The program ends on quit, or for a web UI, which may not quit, 10 s after its UI is gone.</summary>
    public async Task DisposeAsync()
    {
        // A program that is still running is asked to quit through the first UI. The errors caught
        // below cover a UI that is refused the call, as a web UI is, and a connection that is
        // already gone.
        if (_program is { IsCompleted: false })
        {
            try
            {
                await _uis[0].CallAsync("quit");
            }
            catch (Exception e) when (e is RemoteInvocationException or ConnectionLostException or ObjectDisposedException)
            {
            }
        }
        foreach (var ui in _uis)
        {
            await ui.DisposeAsync();
        }
        if (_program != null)
        {
            // Throws a TimeoutException if the program has not ended within 30 s. A program
            // serving a web UI ends only after that UI has been disposed above.
            await _program.WaitAsync(TimeSpan.FromSeconds(30));
        }
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        // Runs last, once nothing should still be writing into the directory.
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Selects the model's pending actions of one type. Throws if the model has no actions array.
    /// </summary>
    private static IEnumerable<JsonElement> Actions(JsonElement model, string type) =>
        model.GetProperty("actions").EnumerateArray().Where(action => action.GetProperty("type").GetString() == type);

    [Fact]
    public async Task AUiConnectsGetsTheModelOnReadyIsAloneIsPingedAndQuits()
    {
        var ui = await StartAsync();
        await ui.CallAsync("ready", false);
        // Idle with no profiles is the state of a fresh client directory.
        var model = await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Idle");
        Assert.Empty(model.GetProperty("profiles").EnumerateArray());

        var second = await ConnectAsync();
        // The test expects the program to close a second UI connection. Its Completion must end
        // within 10 s, or WaitAsync throws a TimeoutException.
        await second.Rpc.Completion.WaitAsync(TimeSpan.FromSeconds(10));

        var end = DateTime.UtcNow.AddSeconds(15);
        // Polls for at least one ping for up to 15 s; the assertion below then fails if none came.
        while (ui.Pings == 0 && DateTime.UtcNow < end)
        {
            await Task.Delay(100);
        }
        Assert.True(ui.Pings > 0);

        await ui.CallAsync("quit");
        // Quit must end Main with exit code 0.
        Assert.Equal(0, await _program.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task TheProgramEndsOnSigterm()
    {
        // Runs the program as a separate process so it can receive SIGTERM. _program and _server
        // stay null, so DisposeAsync neither calls quit nor waits for a task.
        var program = System.Diagnostics.Process.Start("dotnet", [typeof(Shared.Client.Program).Assembly.Location, "client", "--dir", ClientDirectory])!;
        var ui = await ConnectAsync();
        await ui.CallAsync("ready", false);
        try
        {
            // kill sends SIGTERM, and the process must then exit with code 0 within 30 s.
            System.Diagnostics.Process.Start("kill", ["-TERM", program.Id.ToString()])!.WaitForExit();
            await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, program.ExitCode);
        }
        finally
        {
            // Kills the process tree in case it is still running after a failed assertion.
            program.Kill(true);
        }
    }

    [Fact]
    public async Task AProfileLinkSignsInWithCredentialsShowsTheSitesAndSignsOut()
    {
        var ui = await StartAsync();
        await ui.CallAsync("ready", false);
        var link = _server.ProfileLink("local");
        var verdict = await ui.CallAsync<JsonElement>("validateUrl", link);
        Assert.True(verdict.GetProperty("valid").GetBoolean());
        // The same link with its CA fingerprint replaced must be judged invalid.
        Assert.False((await ui.CallAsync<JsonElement>("validateUrl", link.Replace(_server.CaFingerprint, new string('0', 64)))).GetProperty("valid").GetBoolean());

        await ui.CallAsync("setProvidedUrl", link);
        var model = await ui.ModelAsync(model => Actions(model, "credentialsLogin").Any());
        // Adding the first profile selects it.
        Assert.True(model.GetProperty("profiles")[0].GetProperty("selected").GetBoolean());

        await ui.CallAsync("loginCredentials", "alice", "wrong");
        // A wrong password leaves a string error message on the credentials form, and
        // removeLoginError must reset it to null.
        model = await ui.ModelAsync(model => Actions(model, "credentialsLogin").Any(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String));
        await ui.CallAsync("removeLoginError");
        await ui.ModelAsync(model => Actions(model, "credentialsLogin").All(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.Null));

        await ui.CallAsync("loginCredentials", "alice", "alice-password");
        model = await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        // The model's session lists the user's sites in order.
        Assert.Equal(["siteA", "siteB"], model.GetProperty("session").GetProperty("Sites").EnumerateArray().Select(site => site.GetProperty("Name").GetString()));
        var entitlements = await ui.CallAsync<JsonElement>("getEntitlements");
        Assert.Equal(2, entitlements.GetArrayLength());

        await ui.CallAsync("suspend");
        await ui.ModelAsync(model => model.GetProperty("suspended").GetBoolean());
        await ui.CallAsync("resume");
        // After resume the client must be connected again, not merely no longer suspended.
        await ui.ModelAsync(model => !model.GetProperty("suspended").GetBoolean() && model.GetProperty("connectionStatus").GetString() == "Connected");
        // saveLogs returns the path of a file it wrote, and the test deletes that file.
        var logs = await ui.CallAsync<string>("saveLogs");
        Assert.True(File.Exists(logs));
        File.Delete(logs);

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Idle" && Actions(model, "credentialsLogin").Any());
        // Signed out, a shortcut that cannot be opened is taken without error.
        await ui.CallAsync("appTriggered", "mail");

        // The id is taken from the model captured while connected. The profile is still there
        // after logout.
        await ui.CallAsync("removeProfile", model.GetProperty("profiles")[0].GetProperty("id").GetString());
        await ui.ModelAsync(model => model.GetProperty("profiles").GetArrayLength() == 0);
    }

    /// <summary>
    /// Signs in through the local profile link. Every test user's password follows the pattern user
    /// name plus "-password".
    /// </summary>
    private async Task SignInAsync(UiClient ui, string user = "alice")
    {
        await ui.CallAsync("setProvidedUrl", _server.ProfileLink("local"));
        await ui.ModelAsync(model => Actions(model, "credentialsLogin").Any());
        await ui.CallAsync("loginCredentials", user, $"{user}-password");
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
    }

    /// <summary>The pending action of the type once it waits for the user.</summary>
    private static Task<JsonElement> ActionAsync(UiClient ui, string type) =>
        ui.ModelAsync(model => Actions(model, type).Any(action => !action.GetProperty("processing").GetBoolean()))
            .ContinueWith(model => Actions(model.Result, type).First());

    [Fact]
    public async Task ProfilesAreAddedConfiguredAndSelectedFromTheUi()
    {
        var config = CollectiveServer.LoadConfig(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        await using var other = await CollectiveServer.StartAsync(config, Path.Combine(_directory, "other"));
        var otherLink = other.ProfileLink("local").Replace("127.0.0.1", "localhost");
        // ProfileSettings make the main server offer the other server's link as a profile, neither
        // controlled by an admin nor forced. After sign-in the client asks the user to confirm
        // that update.
        var ui = await StartAsync(configure: config => config.ProfileSettings =
            new JsonObject { ["controlledByAdmin"] = false, ["force"] = false, ["profiles"] = new JsonArray(otherLink) });
        await ui.CallAsync("ready", false);
        // With true as its second argument, setMimeUrl sets shouldAutoLogin. cancelAutoLogin
        // clears it before the user signs in by hand.
        await ui.CallAsync("setMimeUrl", _server.ProfileLink("local"), true);
        await ui.ModelAsync(model => model.GetProperty("shouldAutoLogin").GetBoolean());
        await ActionAsync(ui, "credentialsLogin");
        await ui.CallAsync("cancelAutoLogin");
        await ui.ModelAsync(model => !model.GetProperty("shouldAutoLogin").GetBoolean());
        await ui.CallAsync("loginCredentials", "alice", "alice-password");

        var confirmation = await ActionAsync(ui, "profileConfigurationUpdate");
        // Confirming the update adds the other server's profile, giving two.
        await ui.CallAsync("respondProfileConfigurationUpdate", confirmation.GetProperty("id").GetString());
        var model = await ui.ModelAsync(model => model.GetProperty("profiles").GetArrayLength() == 2);
        // Picks the profile that is not currently selected, which is the other server's.
        await ui.CallAsync("setProfile", model.GetProperty("profiles").EnumerateArray().First(profile => !profile.GetProperty("selected").GetBoolean()).GetProperty("id").GetString());
        // Two separate waits: first for the switch to the other server's CA together with its
        // credentials form, then for profile selection to end, which may arrive in a later model.
        await ui.ModelAsync(model => model.GetProperty("currentCollective").GetString() == other.CaFingerprint && Actions(model, "credentialsLogin").Any());
        await ui.ModelAsync(model => model.GetProperty("currentCollective").GetString() == other.CaFingerprint && !model.GetProperty("profileSelectionOngoing").GetBoolean());
    }

    [Fact]
    public async Task SignInThroughTheBrowserWithACertificateOrASecondFactor()
    {
        var ui = await StartAsync();
        await ui.CallAsync("ready", false);
        // The sso profile signs in through the browser. Each SAML start shows up as a samlLink
        // notification, and the test counts these below.
        await ui.CallAsync("setProvidedUrl", _server.ProfileLink("sso"));
        await ActionAsync(ui, "externalLogin");
        await ui.CallAsync("loginSaml");
        await Wait.UntilAsync(() => ui.SamlLinks.Count == 1);
        // Cancelling must clear loginInProgress, and switchUserExternal then starts a new SAML
        // sign-in.
        await ui.CallAsync("cancelLogin");
        await ui.ModelAsync(model => Actions(model, "externalLogin").All(action => !action.GetProperty("details").GetProperty("loginInProgress").GetBoolean()));
        await ui.CallAsync("switchUserExternal");
        await Wait.UntilAsync(() => ui.SamlLinks.Count == 2);
        // The browser helper follows the link with the credentials and returns the answer URL.
        // That URL goes back to the client through setMimeUrl.
        var answer = await Controller.Browser.RedirectAsync(ui.SamlLinks[1], "alice", "alice-password");
        await ui.CallAsync("setMimeUrl", answer.ToString(), false);
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        var session = await _server.Gateway("gwA1").WaitForSessionAsync();
        var claims = session.ClaimsTokenId;
        // Revoking the claims token from the gateway makes the client start a third SAML sign-in
        // and show an externalLogin action.
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = claims, ["reason"] = "sign in again" });
        await Wait.UntilAsync(() => ui.SamlLinks.Count == 3);
        // Confirming the renewal opens the fourth link. The browser sign-in on that link completes
        // without setMimeUrl, and the gateway must then see a session with a new claims token.
        await ui.CallAsync("respondRenewExternal", (await ActionAsync(ui, "externalLogin")).GetProperty("id").GetString());
        await Wait.UntilAsync(() => ui.SamlLinks.Count == 4);
        await Controller.Browser.SignInAsync(ui.SamlLinks[3], "alice", "alice-password");
        await ui.ModelAsync(model => !Actions(model, "externalLogin").Any());
        await _server.Gateway("gwA1").WaitForSessionAsync(s => s.ClaimsTokenId != claims);
        await ui.CallAsync("logout");

        Directory.CreateDirectory(Path.Combine(ClientDirectory, "certificates"));
        // The certificate sign-in finds this PEM file in the client's certificates directory after
        // a refresh. Its key is encrypted under the PIN 1234.
        File.WriteAllText(Path.Combine(ClientDirectory, "certificates", "alice.pem"), TestPki.UserPem(_server, "alice", "1234"));
        await ui.CallAsync("setProvidedUrl", _server.ProfileLink("cert"));
        var form = await ActionAsync(ui, "certificateLogin");
        await ui.CallAsync("loginCertificateRefresh");
        // The form is read again after the refresh, and its first certificate is used.
        form = await ActionAsync(ui, "certificateLogin");
        var thumbprint = form.GetProperty("details").GetProperty("certificates")[0].GetProperty("thumbprint").GetString();
        await ui.CallAsync("loginCertificate", thumbprint);
        await ui.ModelAsync(model => Actions(model, "certificateLogin").Any(action => action.GetProperty("details").GetProperty("showPinUi").GetBoolean()));
        await ui.CallAsync("loginCertificatePinCancel");
        // Cancelling the PIN prompt sets cancelPinUi. A wrong PIN then produces an error, and the
        // test waits for the form to stop processing before giving the right PIN.
        await ui.ModelAsync(model => Actions(model, "certificateLogin").Any(action => action.GetProperty("details").GetProperty("cancelPinUi").GetBoolean()));
        await ui.CallAsync("loginCertificatePin", "0000");
        await ui.ModelAsync(model => Actions(model, "certificateLogin").Any(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String));
        await ActionAsync(ui, "certificateLogin");
        await ui.CallAsync("loginCertificatePin", "1234");
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        session = await _server.Gateway("gwA1").WaitForSessionAsync();
        claims = session.ClaimsTokenId;
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = claims, ["reason"] = "sign in again" });
        // The renewal after revocation takes the PIN directly, together with the action id.
        await ui.CallAsync("respondRenewCertificatePin", (await ActionAsync(ui, "certificateLogin")).GetProperty("id").GetString(), "1234");
        session = await _server.Gateway("gwA1").WaitForSessionAsync(s => s.ClaimsTokenId != claims);
        await session.CallAsync("password-authentication", new JsonObject
        {
            ["message"] = "Sign with your certificate", ["providerId"] = "5d5b7a3c-3333-4c1e-9a53-0c7e0a000003", ["claimSuffix"] = "cert", ["actionIdentifier"] = "a7"
        });
        // The renewal cached the PIN, so the certificate signs without asking.
        await ActionAsync(ui, "enterPasswordCertificate");
        // The UI answers with the actionIdentifier that the gateway sent.
        await ui.CallAsync("respondEnterPasswordCertificate", "a7");
        await ui.ModelAsync(model => !Actions(model, "enterPasswordCertificate").Any());
        await ui.CallAsync("logout");

        await ui.CallAsync("setProvidedUrl", _server.ProfileLink("local"));
        await ActionAsync(ui, "credentialsLogin");
        await ui.CallAsync("loginCredentials", "bob", "bob-password");
        await ActionAsync(ui, "onBoardingOtpLogin");
        // bob is asked to enroll a one-time code, which is computed from the shared secret at the
        // current time.
        await ui.CallAsync("loginMfaCode", Totp.Code("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow));
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        await ui.CallAsync("logout");

        await ActionAsync(ui, "credentialsLogin");
        await ui.CallAsync("loginCredentials", "dave", "dave-password");
        await ActionAsync(ui, "onBoardingOtpLogin");
        await ui.CallAsync("loginMfaPush");
        // dave uses a push, and the server's pending push is approved.
        _server.AnswerPush(await _server.WaitForPushAsync(), true);
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        session = await _server.Gateway("gwA1").WaitForSessionAsync(s => s.User == "dave");
        await session.CallAsync("otp-authentication", new JsonObject
        {
            ["message"] = "Approve", ["providerId"] = "5d5b7a3c-1111-4c1e-9a53-0c7e0a000001", ["claimSuffix"] = "push", ["actionIdentifier"] = "a9"
        });
        await ActionAsync(ui, "otp");
        // The response call is started before the push is answered and awaited only afterwards.
        // That way the test is not blocked if the call waits for the approval.
        var pushed = ui.CallAsync("respondMfaPush", "a9");
        _server.AnswerPush(await _server.WaitForPushAsync(), true);
        await pushed;
        await ui.ModelAsync(model => !Actions(model, "otp").Any());
        await ui.CallAsync("logout");

        await ActionAsync(ui, "credentialsLogin");
        await ui.CallAsync("loginCredentials", "erin", "erin-password");
        var securityKey = await ActionAsync(ui, "onBoardingOtpLogin");
        // erin's second factor is a security key, flagged by fido2 in the action details both at
        // sign-in and when the gateway asks again.
        Assert.True(securityKey.GetProperty("details").GetProperty("fido2").GetBoolean());
        await ui.CallAsync("loginMfaFido2Pin", "1234");
        await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected");
        session = await _server.Gateway("gwA1").WaitForSessionAsync(s => s.User == "erin");
        await session.CallAsync("otp-authentication", new JsonObject
        {
            ["message"] = "Your key, please", ["providerId"] = "5d5b7a3c-1111-4c1e-9a53-0c7e0a000001", ["claimSuffix"] = "key", ["actionIdentifier"] = "a8"
        });
        Assert.True((await ActionAsync(ui, "otp")).GetProperty("details").GetProperty("fido2").GetBoolean());
        await ui.CallAsync("respondMfaFido2", "a8");
        await ui.ModelAsync(model => !Actions(model, "otp").Any());
    }

    [Fact]
    public async Task TheUserAnswersWhatTheGatewaysAndTheControllerAsk()
    {
        // MessageOfTheDay makes the client show a messageOfTheDay action after sign-in.
        var ui = await StartAsync(configure: config => config.MessageOfTheDay = "welcome");
        await ui.CallAsync("ready", false);
        // Carol is refused after the controller warned of her password: the warning is not shown to alice.
        await ui.CallAsync("setProvidedUrl", _server.ProfileLink("local"));
        await ActionAsync(ui, "credentialsLogin");
        await ui.CallAsync("loginCredentials", "carol", "carol-password");
        await ui.ModelAsync(model => Actions(model, "credentialsLogin").Any(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String));
        await ui.CallAsync("loginCredentials", "alice", "alice-password");
        Assert.Empty(Actions(await ui.ModelAsync(model => Actions(model, "messageOfTheDay").Any()), "passwordExpiration"));
        await ui.CallAsync("respondMotd", (await ActionAsync(ui, "messageOfTheDay")).GetProperty("id").GetString());
        await ui.ModelAsync(model => !Actions(model, "messageOfTheDay").Any());
        // The user's session on gateway gwA1 raises each of the requests that follow.
        var session = await _server.Gateway("gwA1").WaitForSessionAsync();

        await session.CallAsync("display-message", new JsonObject { ["message"] = "hello", ["actionIdentifier"] = "a1" });
        // A gateway message can be closed in three ways: respondMessage with the action id, or
        // activateUserAction or deactivateUserAction with the gateway's actionIdentifier. Each
        // must remove the action.
        await ui.CallAsync("respondMessage", (await ActionAsync(ui, "displayMessage")).GetProperty("id").GetString());
        await session.CallAsync("display-message", new JsonObject { ["message"] = "once more", ["actionIdentifier"] = "a0" });
        await ActionAsync(ui, "displayMessage");
        await ui.CallAsync("activateUserAction", "a0");
        await ui.ModelAsync(model => !Actions(model, "displayMessage").Any());
        await session.CallAsync("display-message", new JsonObject { ["message"] = "again", ["actionIdentifier"] = "a1b" });
        await ActionAsync(ui, "displayMessage");
        await ui.CallAsync("deactivateUserAction", "a1b");
        await ui.ModelAsync(model => !Actions(model, "displayMessage").Any());

        await session.CallAsync("password-authentication", new JsonObject
        {
            ["message"] = "Password, please", ["providerId"] = "5d5b7a3c-1111-4c1e-9a53-0c7e0a000001", ["claimSuffix"] = "pw", ["actionIdentifier"] = "a2"
        });
        await ActionAsync(ui, "enterPasswordCredentials");
        await ui.CallAsync("respondEnterPassword", "a2", "alice-password");
        await ui.ModelAsync(model => !Actions(model, "enterPasswordCredentials").Any());

        await session.CallAsync("otp-authentication", new JsonObject
        {
            ["message"] = "Code", ["providerId"] = "5d5b7a3c-1111-4c1e-9a53-0c7e0a000001", ["claimSuffix"] = "otp", ["actionIdentifier"] = "a3"
        });
        var otp = await ActionAsync(ui, "otp");
        // A wrong code leaves an error on the otp action. The right code is computed from the
        // secret in the action's details, and the otp element is kept so the same secret can be
        // used for the renewal later.
        await ui.CallAsync("respondMfaCode", "a3", "000000");
        await ui.ModelAsync(model => Actions(model, "otp").Any(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String));
        await ui.CallAsync("respondMfaCode", "a3", Totp.Code(otp.GetProperty("details").GetProperty("secret").GetString(), DateTimeOffset.UtcNow));
        await ui.ModelAsync(model => !Actions(model, "otp").Any());

        await session.CallAsync("reason", new JsonObject { ["message"] = "Why?", ["claimSuffix"] = "why", ["actionIdentifier"] = "a4" });
        await ActionAsync(ui, "reason");
        // triggerUserActionBack dismisses a reason request. An empty reason is refused with an
        // error, and a non-empty one is accepted.
        await ui.CallAsync("triggerUserActionBack", "a4");
        await ui.ModelAsync(model => !Actions(model, "reason").Any());
        await session.CallAsync("reason", new JsonObject { ["message"] = "Why?", ["claimSuffix"] = "why", ["actionIdentifier"] = "a5" });
        await ActionAsync(ui, "reason");
        await ui.CallAsync("respondReason", "a5", "");
        await ui.ModelAsync(model => Actions(model, "reason").Any(action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String));
        await ui.CallAsync("respondReason", "a5", "maintenance");
        await ui.ModelAsync(model => !Actions(model, "reason").Any());

        await session.CallAsync("password-authentication", new JsonObject
        {
            ["message"] = "Sign in again", ["providerId"] = "5d5b7a3c-2222-4c1e-9a53-0c7e0a000002", ["claimSuffix"] = "sso", ["actionIdentifier"] = "a6"
        });
        await ActionAsync(ui, "enterPasswordExternal");
        await ui.CallAsync("respondEnterPasswordExternal", "a6");
        // This is the first SAML link in this test, so the expected count is 1.
        await Wait.UntilAsync(() => ui.SamlLinks.Count == 1);
        await Controller.Browser.SignInAsync(ui.SamlLinks[0], "alice", "alice-password");
        await ui.ModelAsync(model => !Actions(model, "enterPasswordExternal").Any());

        // An app-update with a wiki app adds shortcuts for siteA. Triggering wiki sends a webLink
        // notification with its URL, while mail raises an unsupportedShortcut action.
        await session.CallAsync("app-update", new JsonObject { ["apps"] = new JsonObject { ["wiki"] = new JsonObject { ["url"] = "https://wiki.example" } } });
        await ui.ModelAsync(model => model.GetProperty("appShortcuts").TryGetProperty("siteA", out _));
        await ui.CallAsync("appTriggered", "wiki");
        await Wait.UntilAsync(() => ui.WebLinks.Contains("https://wiki.example"));
        await ui.CallAsync("appTriggered", "mail");
        await ui.CallAsync("respondUnsupportedShortcut", (await ActionAsync(ui, "unsupportedShortcut")).GetProperty("id").GetString());
        await ui.ModelAsync(model => !Actions(model, "unsupportedShortcut").Any());
        await ui.CallAsync("appCancelled");

        // Changing the password on the server and then revoking the token makes the client ask for
        // credentials again, which are answered with the new password.
        _server.Config.FindUser("alice").Password = "new-password";
        var claims = session.ClaimsTokenId;
        await session.CallAsync("token-revocation", new JsonObject { ["id"] = claims, ["reason"] = "password changed" });
        await ui.CallAsync("respondRenewCredentials", (await ActionAsync(ui, "credentialsLogin")).GetProperty("id").GetString(), "new-password");
        // The code set up for the remedy above is now the user's second factor, which the renewed sign-in asks for.
        var secondFactor = await ActionAsync(ui, "otp");
        await ui.CallAsync("respondMfaCode", secondFactor.GetProperty("id").GetString(), Totp.Code(otp.GetProperty("details").GetProperty("secret").GetString(), DateTimeOffset.UtcNow));
        // Waits up to 60 s for the gateway to see the renewed claims token.
        await _server.Gateway("gwA1").WaitForSessionAsync(s => s.ClaimsTokenId != claims, TimeSpan.FromSeconds(60));

        // The message of the day confirmed above is not shown again.
        await ui.CallAsync("logout");
        await ActionAsync(ui, "credentialsLogin");
        await ui.CallAsync("loginCredentials", "alice", "new-password");
        Assert.Empty(Actions(await ui.ModelAsync(model => model.GetProperty("connectionStatus").GetString() == "Connected"), "messageOfTheDay"));
    }

    [Fact]
    public async Task SettingsCallsChangeTheModelAndTheClientUpdateIsStarted()
    {
        var ui = await StartAsync();
        await ui.CallAsync("ready", false);
        // Each settings call must show up in the model's settings.
        await ui.CallAsync("setAutoStart", true);
        await ui.CallAsync("setAutoSaml", true);
        await ui.CallAsync("setPinCaching", true);
        await ui.CallAsync("setNoIntroMessage");
        Assert.True(await ui.CallAsync<bool>("verifyUserApproval"));
        var model = await ui.ModelAsync(model => model.GetProperty("settings").GetProperty("noIntroMessage").GetBoolean());
        Assert.True(model.GetProperty("settings").GetProperty("pinCaching").GetBoolean());
        var update = await ui.CallAsync<JsonElement>("respondClientUpdate");
        // The test expects the client update to be reported as not succeeded.
        Assert.False(update.GetProperty("succeeded").GetBoolean());

        await SignInAsync(ui);
        await ui.CallAsync("portalBannerShown");
        await ui.ModelAsync(model => model.GetProperty("session").GetProperty("PortalBannerShown").GetBoolean());

        await ui.CallAsync("quit");
        // settings.json is read only after the program has ended, to check that the user approval
        // was persisted.
        await _program.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(JsonDocument.Parse(File.ReadAllText(Path.Combine(ClientDirectory, "settings.json"))).RootElement.GetProperty("HasUserApproval").GetBoolean());
    }

    [Fact]
    public async Task AWebUiIsRefusedTheDesktopCalls()
    {
        var ui = await StartAsync(web: true);
        await ui.CallAsync("ready", false);
        // A web UI must be refused every one of these calls with the same error code and message.
        // quit is among them, so the program must still be running afterwards.
        foreach (var (method, arguments) in new (string, object[])[]
                 {
                     ("removeProfile", ["x"]), ("setAutoStart", [true]), ("setPinCaching", [true]), ("setProvidedUrl", ["https://x"]),
                     ("validateUrl", ["https://x"]), ("setMimeUrl", ["https://x", false]), ("suspend", []), ("resume", []), ("quit", [])
                 })
        {
            var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => ui.CallAsync(method, arguments));
            Assert.Equal(-10, refused.ErrorCode);
            Assert.Equal("Not allowed", refused.Message);
        }
        Assert.False(_program.IsCompleted);
    }

    [Fact]
    public async Task AWebUiKeepsTheStoredSettings()
    {
        var ui = await StartAsync(web: true);
        // A web UI passes its stored settings as a JSON blob in ready's third argument, with the
        // values written as strings.
        var blob = new JsonObject { ["settings"] = new JsonObject { ["AutoSaml"] = "true", ["NoIntroMessage"] = "true" } }.ToJsonString();
        await ui.CallAsync("ready", false, blob);
        var model = await ui.ModelAsync(model => model.GetProperty("settings").GetProperty("autoSaml").GetBoolean());
        Assert.True(model.GetProperty("settings").GetProperty("noIntroMessage").GetBoolean());

        await ui.CallAsync("setAutoSaml", false);
        // A change is reported back as a storedSettings notification carrying the updated blob, in
        // which AutoSaml is now the string "false".
        await Wait.UntilAsync(() => ui.StoredSettings.Any(stored => JsonNode.Parse(stored)!["settings"]!["AutoSaml"]!.GetValue<string>() == "false"));
    }
}
