// Part of the stand-in for the collective's servers: the controller's REST API (sign-in, one-time
// passwords and push approvals, entitlement tokens, client certificates, identity providers, device
// scripts, logs) and the sign-in page of its SAML identity provider.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Collective;

internal sealed partial class ControllerApi(
    CollectiveConfig config, TokenIssuer tokens, CertificateAuthority ca, CertificateAuthority nextCa, string logsDirectory)
{
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);

    // The ids of logged-out claims tokens, shared with the gateways.
    public ConcurrentDictionary<string, byte> LoggedOut { get; } = new();
    private readonly ConcurrentDictionary<(string User, string Device), string> onBoardingCookies = new();
    // Secrets handed out by an OTP initialisation: pending until a code checks against them, then the user's.
    private readonly ConcurrentDictionary<string, string> pendingSecrets = new();
    private readonly ConcurrentDictionary<string, string> confirmedSecrets = new();
    // A security-key user's open challenge and registered public key.
    private readonly ConcurrentDictionary<string, string> fido2Challenges = new();
    private readonly ConcurrentDictionary<string, ECDsa> fido2Keys = new();
    // The jti of each SAML assertion that has been spent on a claims token.
    private readonly ConcurrentDictionary<string, byte> usedAssertions = new();
    // A push user's pending push, answered by AnswerPush.
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> pendingPushes = new(StringComparer.OrdinalIgnoreCase);

    public void Map(WebApplication app)
    {
        app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            try
            {
                await next(context);
            }
            catch (JsonException) when (!context.Response.HasStarted)
            {
                await Error(400, "The request body is not valid JSON").ExecuteAsync(context);
            }
        });
        app.MapPost("/authentication/", Login);
        app.MapGet("/authentication/refresh-token", RefreshToken);
        app.MapPost("/authentication/otp/initialize/", OtpInitializeWithBody);
        app.MapGet("/authentication/otp/initialize/", OtpInitializeByQuery);
        app.MapPost("/authentication/otp/", VerifyOtp);
        app.MapPost("/authentication/on-boarding/otp/initialize/", OnBoardingOtpInitialize);
        app.MapPost("/authentication/on-boarding/otp/", OnBoardingOtp);
        app.MapGet("/authorization/", Authorization);
        app.MapPost("/authentication/enter-password", EnterPassword);
        app.MapPost("/authentication/logout/", Logout);
        app.MapPost("/certificate-authority/csr/client/", SignClientCertificate);
        app.MapGet("/certificate-authority/ca/", () => Results.Json(new { certificate = ca.Pem }));
        app.MapGet("/certificate-authority/ca/next", NextCa);
        app.MapGet("/identity-providers/{name}", (string name, HttpRequest request) => Provider(config.FindProvider(name), request));
        app.MapGet("/identity-providers/by-id/{id}", (string id, HttpRequest request) =>
            Provider(Guid.TryParse(id, out var guid) ? config.IdentityProviders.FirstOrDefault(p => p.Id == guid) : null, request));
        app.MapGet("/saml/{provider}", SamlPage);
        app.MapPost("/saml/{provider}", SamlSignIn);
        app.MapGet("/device-scripts/download", DeviceScripts);
        app.MapPost("/logs/{id}", UploadLogs);
    }

    private async Task<IResult> Login(HttpRequest request)
    {
        var login = await ReadBody<LoginContract>(request);
        if (CheckCredentials(login, out var user) is { } failure)
        {
            return failure;
        }
        if ((IsPush(user) || IsFido2(user) || UserSecret(user) is not null)
            && (login.OnBoardingCookie is null || onBoardingCookies.GetValueOrDefault((user.Username, login.DeviceId ?? "")) != login.OnBoardingCookie))
        {
            return Results.Json(new
            {
                otpRequired = true,
                otpMessage = IsPush(user) ? "Approve the push notification" : IsFido2(user) ? "Use your security key" : "Enter the code from your authenticator app",
                username = user.Username,
                message = "On-boarding requires a one-time password",
            }, statusCode: 412);
        }
        if (!SpendAssertion(login))
        {
            return Error(401, "The SAML response has been used");
        }
        return Results.Json(AuthenticationResponse(user, tokens.ClaimsToken(user, config.FindProvider(login.ProviderName).Name, []), null));
    }

    private IResult RefreshToken(HttpRequest request)
    {
        if (Authenticate(request, out var caller) is { } failure)
        {
            return failure;
        }
        return Results.Json(new { claimsToken = tokens.ClaimsToken(caller.User, caller.Provider, caller.Claims) });
    }

    private async Task<IResult> OtpInitializeWithBody(HttpRequest request)
    {
        if (Authenticate(request, out var caller) is { } failure)
        {
            return failure;
        }
        await ReadBody<OtpInitializeContract>(request);
        return OtpInitialize(caller.User);
    }

    // The query's provider_id is not needed: the token names the user.
    private IResult OtpInitializeByQuery(HttpRequest request)
    {
        return Authenticate(request, out var caller) ?? OtpInitialize(caller.User);
    }

    private async Task<IResult> VerifyOtp(HttpRequest request)
    {
        if (Authenticate(request, out var caller) is { } failure)
        {
            return failure;
        }
        var body = await ReadBody<OtpCheckContract>(request);
        if (!await OtpAccepted(caller.User, body.Otp, request))
        {
            return Error(401, "Invalid one-time password");
        }
        var token = tokens.ClaimsToken(caller.User, caller.Provider, caller.Claims.Append(body.ClaimSuffix));
        return Results.Json(AuthenticationResponse(caller.User, token, null));
    }

    private async Task<IResult> OnBoardingOtpInitialize(HttpRequest request)
    {
        var login = await ReadBody<LoginContract>(request);
        return CheckCredentials(login, out var user) ?? OtpInitialize(user);
    }

    private async Task<IResult> OnBoardingOtp(HttpRequest request)
    {
        var login = await ReadBody<LoginContract>(request);
        if (CheckCredentials(login, out var user) is { } failure)
        {
            return failure;
        }
        if (!await OtpAccepted(user, login.Otp?.Otp, request))
        {
            return Results.Json(new { failureType = "Otp", message = "Invalid one-time password" }, statusCode: 401);
        }
        if (!SpendAssertion(login))
        {
            return Error(401, "The SAML response has been used");
        }
        var cookie = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        onBoardingCookies[(user.Username, login.DeviceId ?? "")] = cookie;
        return Results.Json(AuthenticationResponse(user, tokens.ClaimsToken(user, config.FindProvider(login.ProviderName).Name, []), cookie));
    }

    private IResult Authorization(HttpRequest request)
    {
        if (Authenticate(request, out var caller, out _) is { } failure)
        {
            return failure;
        }
        if (!caller.User.Licensed)
        {
            return Error(402, "The user license limit has been reached");
        }
        // Most fields here are fixed whatever the configuration holds: ringfenceRules is always
        // empty, proxyAutoConfigUrl, clientSettings, helpUrl and claimsToken are always null, and
        // proxyAutoConfigPersist and forceClientUpdate are always false. Only the entitlement
        // tokens, trusted network suffix, profile settings, message of the day and client update
        // URL come from the configuration.
        return Results.Json(new
        {
            entitlementTokens = tokens.EntitlementTokens(caller.User),
            ringfenceRules = Array.Empty<object>(),
            proxyAutoConfigUrl = (string)null,
            proxyAutoConfigPersist = false,
            trustedNetworkCheckDnsSuffix = config.TrustedNetworkCheckDnsSuffix,
            clientSettings = (object)null,
            profileSettings = config.ProfileSettings,
            helpUrl = (string)null,
            messageOfTheDay = config.MessageOfTheDay,
            clientUpdateUrl = config.ClientUpdateUrl,
            forceClientUpdate = false,
            claimsToken = (string)null,
        });
    }

    private async Task<IResult> EnterPassword(HttpRequest request)
    {
        if (Authenticate(request, out var caller) is { } failure)
        {
            return failure;
        }
        var body = await ReadBody<EnterPasswordContract>(request);
        if (body.SamlResponse is not null)
        {
            if (ReadAssertion(body.SamlResponse, null) != caller.User || !usedAssertions.TryAdd(AssertionId(body.SamlResponse), 0))
            {
                return Error(401, "Invalid SAML response");
            }
        }
        else if (body.SignedData is not null && body.Password is null)
        {
            if (SignedDataUser(body.SignedData, null) != caller.User)
            {
                return Error(401, "Invalid certificate sign-in");
            }
        }
        else if (body.ProviderId is null)
        {
            // A remedy of no identity provider asks for a reason: any text answers it.
            if (string.IsNullOrWhiteSpace(body.Password))
            {
                return Error(400, "A reason is required");
            }
        }
        else if (body.Password is null || body.Password != caller.User.Password)
        {
            return Error(401, "Invalid password");
        }
        return Results.Json(new { claimsToken = tokens.ClaimsToken(caller.User, caller.Provider, caller.Claims.Append(body.ClaimSuffix)) });
    }

    private IResult Logout(HttpRequest request)
    {
        if (Authenticate(request, out var caller) is { } failure)
        {
            return failure;
        }
        LoggedOut.TryAdd(caller.Jti, 0);
        return Results.Json(new { });
    }

    private async Task<IResult> SignClientCertificate(HttpRequest request)
    {
        if (Authenticate(request, out var caller) is { } failure)
        {
            return failure;
        }
        var body = await ReadBody<CsrContract>(request);
        try
        {
            using var key = RSA.Create();
            key.ImportFromPem(body.PublicKey);
            using var certificate = ca.IssueClientCertificate(key, new X500DistinguishedName(caller.DistinguishedName ?? ""));
            return Results.Json(new { certificate = certificate.ExportCertificatePem() });
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            return Error(400, "The public key is not an RSA public key in PEM: " + e.Message);
        }
    }

    private IResult NextCa(HttpRequest request)
    {
        return Authenticate(request, out _)
            ?? (nextCa is null ? Error(404, "No next CA") : Results.Json(new { certificate = nextCa.Pem }));
    }

    private IResult DeviceScripts(HttpRequest request)
    {
        if (Authenticate(request, out _) is { } failure)
        {
            return failure;
        }
        var names = request.Query["name"].ToHashSet();
        var scripts = Array.Empty<(string Name, string Data)>();
        // The script table is always empty, so data is an empty list whatever names the query asks
        // for.
        return Results.Json(new { data = scripts.Where(s => names.Contains(s.Name)).Select(s => new { name = s.Name, data = s.Data }) });
    }

    private async Task<IResult> UploadLogs(HttpRequest request, string id)
    {
        if (Authenticate(request, out _) is { } failure)
        {
            return failure;
        }
        var hostname = request.Query["hostname"].FirstOrDefault() ?? "unknown";
        var path = Path.Combine(logsDirectory, $"{Sanitise(id)}-{Sanitise(hostname)}.zip");
        Directory.CreateDirectory(logsDirectory);
        await using (var file = File.Create(path))
        {
            await request.Body.CopyToAsync(file);
        }
        return Results.Json(new { });
    }

    // A SAML provider's redirectUrl is its sign-in page on this server.
    private static IResult Provider(IdentityProviderConfig provider, HttpRequest request)
    {
        var redirectUrl = provider?.Type == "Saml"
            ? $"https://127.0.0.1:{request.HttpContext.Connection.LocalPort}/saml/{Uri.EscapeDataString(provider.Name)}"
            : null;
        return provider is null
            ? Error(404, "Unknown identity provider")
            : Results.Json(new { id = provider.Id, name = provider.Name, type = provider.Type, redirectUrl });
    }

    private IResult SamlPage(string provider, HttpRequest request)
    {
        if (config.FindProvider(provider) is not { Type: "Saml" } idp)
        {
            return Results.NotFound();
        }
        var relayState = WebUtility.HtmlEncode(request.Query["relayState"].FirstOrDefault() ?? "");
        return Results.Content(
            $"""
            <html><body><form method="post" action="/saml/{Uri.EscapeDataString(idp.Name)}">
            <input name="username"> <input name="password" type="password">
            <input type="hidden" name="relayState" value="{relayState}"> <button>Sign in</button>
            </form></body></html>
            """, "text/html");
    }

    // Sends the browser back to the relay state with an assertion for the user.
    private async Task<IResult> SamlSignIn(string provider, HttpRequest request)
    {
        if (config.FindProvider(provider) is not { Type: "Saml" } idp)
        {
            return Results.NotFound();
        }
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var user = config.FindUser(form["username"]);
        string password = form["password"];
        if (user is null || password is null || user.Password != password)
        {
            return Results.Content("<html><body>Invalid username or password</body></html>", "text/html", statusCode: 401);
        }
        string relayState = form["relayState"];
        var assertion = tokens.SamlAssertion(user.Username, idp.Name);
        return Results.Redirect(relayState + (relayState?.Contains('?') == true ? "&" : "?") + "SAMLResponse=" + Uri.EscapeDataString(assertion));
    }

    // The user of an unused, unexpired SAML assertion of this server for the provider (any SAML provider
    // when null); else null.
    private UserConfig ReadAssertion(string assertion, string provider)
    {
        if (tokens.Verify(assertion) is not { } payload || TokenIssuer.Text(payload, "aud") != "saml"
            || TokenIssuer.Text(payload, "jti") is not { Length: > 0 } jti || usedAssertions.ContainsKey(jti)
            || config.FindProvider(TokenIssuer.Text(payload, "idp")) is not { Type: "Saml" } idp
            || (provider is not null && idp.Name != provider))
        {
            return null;
        }
        return config.FindUser(TokenIssuer.Text(payload, "sub"));
    }

    private static string AssertionId(string assertion)
    {
        return TokenIssuer.Text(Jwt.Parse(assertion), "jti");
    }

    // A SAML login's assertion is spent when a claims token is issued for it; false when it already was.
    private bool SpendAssertion(LoginContract login)
    {
        return config.FindProvider(login.ProviderName)?.Type != "Saml" || usedAssertions.TryAdd(AssertionId(login.SamlResponse), 0);
    }

    private IResult CheckCredentials(LoginContract login, out UserConfig user)
    {
        user = null;
        var provider = config.FindProvider(login.ProviderName);
        if (provider is null)
        {
            return Error(401, "unknown identity provider");
        }
        if (provider.Type == "Saml")
        {
            if (string.IsNullOrEmpty(login.SamlResponse))
            {
                // No response yet: the user is to sign in with the identity provider first.
                return Error(303, "Sign in with the identity provider");
            }
            user = ReadAssertion(login.SamlResponse, provider.Name);
            return user is null ? Error(401, "Invalid or used SAML response") : null;
        }
        if (provider.Type == "Certificate")
        {
            user = SignedDataUser(login.SignedData, login.DeviceId ?? "");
            return user is null ? Error(401, "Invalid certificate sign-in") : null;
        }
        var candidate = config.FindUser(login.Username);
        if (candidate is null || login.Password is null || candidate.Password != login.Password)
        {
            return Error(401, "Invalid username or password");
        }
        user = candidate;
        return null;
    }

    // The user named by the CN of a certificate of the collective CA (or the next CA) whose key signed
    // (RSA PKCS#1 SHA-256) the data "{deviceId}:{unix seconds}" within 300 s of now; any device id when
    // deviceId is null. Else null.
    private UserConfig SignedDataUser(SignedDataContract signed, string deviceId)
    {
        var separator = signed?.Data?.LastIndexOf(':') ?? -1;
        if (separator < 0 || signed.Signature is null || signed.Certificate is null
            || (deviceId is not null && signed.Data[..separator] != deviceId)
            || !long.TryParse(signed.Data[(separator + 1)..], out var seconds)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
        {
            return null;
        }
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed.Certificate));
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.Add(ca.Certificate);
            if (nextCa is not null)
            {
                chain.ChainPolicy.CustomTrustStore.Add(nextCa.Certificate);
            }
            using var key = certificate.GetRSAPublicKey();
            return chain.Build(certificate) && key is not null && key.VerifyData(Encoding.UTF8.GetBytes(signed.Data),
                    Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? config.FindUser(certificate.GetNameInfo(X509NameType.SimpleName, false))
                : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    private IResult Authenticate(HttpRequest request, out Caller caller)
    {
        return Authenticate(request, out caller, out _);
    }

    // Null when the bearer's claims token holds and is not logged out; else the 401 to send.
    private IResult Authenticate(HttpRequest request, out Caller caller, out BearerContract bearer)
    {
        caller = null;
        bearer = null;
        string header = request.Headers.Authorization;
        if (header is null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return Error(401, "A bearer token is required");
        }
        try
        {
            bearer = JsonSerializer.Deserialize<BearerContract>(Convert.FromBase64String(header[7..].Trim()), ReadOptions);
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return Error(401, "The bearer token is not base64 JSON");
        }
        caller = tokens.ReadClaimsToken(bearer?.ClaimsToken);
        if (caller is null)
        {
            return Error(401, "The claims token is invalid or expired");
        }
        if (LoggedOut.ContainsKey(caller.Jti))
        {
            caller = null;
            return Error(401, "The claims token has been logged out");
        }
        return null;
    }

    private IResult OtpInitialize(UserConfig user)
    {
        if (IsPush(user))
        {
            return Results.Json(new { type = "Push", sendPassword = false, timeout = 30 });
        }
        if (IsFido2(user))
        {
            var challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            fido2Challenges[user.Username] = challenge;
            return Results.Json(new { type = "Fido2", challenge, isRegistrationFlow = !fido2Keys.ContainsKey(user.Username) });
        }
        if (UserSecret(user) is not null)
        {
            return Results.Json(new { type = "Existing", inputType = "numeric", responseMessage = "Enter your one-time password" });
        }
        var secret = Totp.NewSecret();
        pendingSecrets[user.Username] = secret;
        // The barcode is always an empty string here, so the client gets only the secret and the
        // otpAuthUrl for setting up an authenticator.
        return Results.Json(new
        {
            type = "Secret",
            secret,
            barcode = "",
            otpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(user.Username)}?secret={secret}",
            inputType = "numeric",
        });
    }

    private string UserSecret(UserConfig user)
    {
        return user.OtpSecret ?? confirmedSecrets.GetValueOrDefault(user.Username);
    }

    private static bool IsPush(UserConfig user)
    {
        return string.Equals(user.OtpType, "push", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFido2(UserConfig user)
    {
        return string.Equals(user.OtpType, "fido2", StringComparison.OrdinalIgnoreCase);
    }

    // The security key's answer ({ credentialId, publicKey on registration, signature }) signs the open challenge with the
    // registered key, or registers the key it brings when the user has none.
    private bool Fido2Matches(UserConfig user, string answer)
    {
        if (!fido2Challenges.TryRemove(user.Username, out var challenge))
        {
            return false;
        }
        try
        {
            var response = JsonDocument.Parse(answer ?? "").RootElement;
            var key = fido2Keys.GetValueOrDefault(user.Username);
            if (key is null && response.TryGetProperty("publicKey", out var publicKey))
            {
                key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.GetString()!), out _);
            }
            if (key is null || !key.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(response.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256))
            {
                return false;
            }
            fido2Keys.TryAdd(user.Username, key);
            return true;
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            return false;
        }
    }

    // For a push user (whatever the code) whether the push is approved within 30 s; else whether the code matches.
    private async Task<bool> OtpAccepted(UserConfig user, string code, HttpRequest request)
    {
        if (IsFido2(user))
        {
            return Fido2Matches(user, code);
        }
        if (!IsPush(user))
        {
            return OtpMatches(user, code);
        }
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingPushes[user.Username] = answer;
        try
        {
            return await answer.Task.WaitAsync(TimeSpan.FromSeconds(30), request.HttpContext.RequestAborted);
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException)
        {
            return false;
        }
        finally
        {
            pendingPushes.TryRemove(KeyValuePair.Create(user.Username, answer));
        }
    }

    // The username of a pending push once there is one.
    public async Task<string> WaitForPushAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        string username;
        while ((username = pendingPushes.Keys.FirstOrDefault()) is null)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("No push is pending");
            }
            await Task.Delay(20);
        }
        return username;
    }

    // False when no push of the user is pending.
    public bool AnswerPush(string username, bool approve)
    {
        return pendingPushes.TryRemove(username ?? "", out var answer) && answer.TrySetResult(approve);
    }

    private bool OtpMatches(UserConfig user, string code)
    {
        var now = DateTimeOffset.UtcNow;
        if (UserSecret(user) is { } secret)
        {
            return Totp.Check(secret, code, now);
        }
        if (pendingSecrets.TryGetValue(user.Username, out var pending) && Totp.Check(pending, code, now))
        {
            confirmedSecrets[user.Username] = pending;
            pendingSecrets.TryRemove(user.Username, out _);
            return true;
        }
        return false;
    }

    private object AuthenticationResponse(UserConfig user, string claimsToken, string onBoardingCookie)
    {
        object passwordWarning = null;
        if (user.PasswordExpiresInDays is int days)
        {
            passwordWarning = new
            {
                message = $"Your password expires in {days} days",
                expires = DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            };
        }
        // The on-demand claims, device script checksums, verified DNS name tokens, DNS servers and
        // search domains are always empty, and both DNS flags are always false. Only the token,
        // cookie, password warning and inactivity settings vary per user or configuration.
        return new
        {
            claimsToken,
            onDemandClaims = Array.Empty<string>(),
            deviceScriptChecksums = Array.Empty<string>(),
            verifiedDnsNamesJwts = Array.Empty<string>(),
            onBoardingCookie,
            dnsServers = Array.Empty<string>(),
            dnsSearchDomains = Array.Empty<string>(),
            blockLocalDnsRequests = false,
            enforceWindowsNetworkProfileAsDomain = false,
            passwordWarning,
            inactivityTimeoutMinutes = config.InactivityTimeoutMinutes,
            networkInactivityTimeoutEnabled = config.NetworkInactivityTimeoutEnabled,
        };
    }

    private static async Task<T> ReadBody<T>(HttpRequest request) where T : new()
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.Length == 0 ? new T() : JsonSerializer.Deserialize<T>(buffer.ToArray(), ReadOptions) ?? new T();
    }

    private static IResult Error(int status, string message)
    {
        return Results.Json(new { message }, statusCode: status);
    }

    private static string Sanitise(string text)
    {
        return UnsafeCharacters().Replace(text, "_");
    }

    [GeneratedRegex("[^A-Za-z0-9._-]")]
    private static partial Regex UnsafeCharacters();
}
