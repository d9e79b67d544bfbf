/*
 * Turns each JSON-RPC call from the UI into work for the client. Most methods log the request and
 * may refuse it on the web client. They then wrap the arguments in a contract object and a
 * matching contract-logic object, and pass that pair to the shared EmpowerIncomingContractLogic.
 * Whatever that returns goes back to the caller. A few calls skip the contract path: logout,
 * suspend, resume and quit go straight to lifecycle methods on the incoming logic, while ready,
 * log saving, intro flags and web profile reload go to StatusProvider from the handshake base
 * class. The isWeb flag is fixed at construction and decides which calls are refused, and
 * liveAppInstance tags both SAML contracts built here.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// This class is used by EmpowerRpcServer to handle incoming requests from the UI.
/// Functions must be public.
/// Unsupported parameter types are object[]. Supported are all other types that can be can been deserialized from Json.
/// Examples:
///     public string loginBaggate(LoginRequest request)      { ... }  // Valid
///     public string loginBaggate(object[] @params)          { ... }  // Invalid
///     public string loginBaggate(string username, int port) { ... }  // Valid, variables gets respectively positional value [0] and [1]
///
/// </summary>
public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// The single dispatcher for every contract-based call. Each method builds a fresh logic and
    /// contract object per request and hands it here, so no request object is shared between calls.
    /// </summary>
    private readonly EmpowerIncomingContractLogic incomingContractLogic;
    /// <summary>
    /// Set once by the constructor and read only by NotAllowedOnWeb, so the set of refused calls
    /// cannot change during the life of this instance.
    /// </summary>
    private readonly bool isWeb;
    /// <summary>
    /// Copied into the SAML contract by both loginSamlAsync and switchUserExternalAsync, so the
    /// SAML logic can tell which live app instance asked.
    /// </summary>
    private readonly Guid liveAppInstance;

    /// <summary>
    /// The status provider goes to the handshake base class, which exposes it as the StatusProvider
    /// property used below. No argument is checked here, so a null collaborator only fails once a
    /// call reaches it.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider)
    {
        this.incomingContractLogic = incomingContractLogic;
        this.isWeb = isWeb;
        this.liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// Both parameters are optional, so a bare ready call means auto-login on and no stored
    /// settings blob. Ready is called with them before anything else, and the caller gets no value
    /// back.
    /// </summary>
    public async Task readyAsync(bool autoLogin = true, string storedSettingsBlob = null)
    {
        StatusProvider.Ready(new ReadyParams() { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob});

        // This check reads the client type from the app settings, not the isWeb field. For the web
        // client, any login error is cleared right after Ready, and the result of that clear is
        // discarded.
        if (StatusProvider.AppSettings.ClientType == ClientType.Web)
        {
            await incomingContractLogic.ContractResponseAsync(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The contract logic's result is returned as a plain object, which StreamJsonRpc serializes
    /// into the response. Every Task&lt;object&gt; method below follows this same shape.
    /// </summary>
    public async Task<object> setProfileAsync(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");
        return await incomingContractLogic.ContractResponseAsync(new SetProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses SetProfileContract as the payload. Only the logic class differs from setProfileAsync,
    /// and that class decides what happens to the named profile.
    /// </summary>
    public async Task<object> removeProfileAsync(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        // Runs after logging, so a refused attempt still appears in the debug log, but before any
        // contract is built, so a refused call has no effect.
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    public async Task<object> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the auto-start and PIN caching settings beside it, this setting has no
    /// NotAllowedOnWeb check, so the web client can call it.
    /// </summary>
    public async Task<object> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return await incomingContractLogic.ContractResponseAsync(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml })).ConfigureAwait(false);
    }

    public async Task<object> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })).ConfigureAwait(false);
    }

    /// <summary>
    /// The ignored optional string lets the UI send one positional argument or none, and its value
    /// is never read. The same pattern recurs in every method whose parameter is named _.
    /// </summary>
    public async Task<object> verifyUserApprovalAsync(string _ = null)
    {
        Log.Debug("VerifyUserApproval");
        return await incomingContractLogic.ContractResponseAsync(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same SetMimeUrlContractLogic as setMimeUrlAsync. Here AutoLogin keeps the
    /// contract's default instead of a value from the caller.
    /// </summary>
    public async Task<object> setProvidedUrlAsync(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetMimeUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    /// <summary>
    /// Refused on the web client like the other URL calls. The URL goes unchanged into the same
    /// UrlContract type, but a separate logic class handles it.
    /// </summary>
    public async Task<object> validateUrlAsync(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new ValidateUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    /// <summary>
    /// The two-argument URL call. It is the only one of the three URL methods that passes AutoLogin
    /// into the contract.
    /// </summary>
    public async Task<object> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })).ConfigureAwait(false);
    }

    public async Task<object> setLocaleAsync(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");
        return await incomingContractLogic.ContractResponseAsync(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the username goes into the debug log; the password goes only into the contract. The
    /// crypto key from the app settings is handed to the login logic alongside the contract.
    /// rememberMe and useStoredCredentials default to false, so a two-argument call is a plain
    /// one-off login.
    /// </summary>
    public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false,
        bool useStoredCredentials = false )
    {
        Log.Debug($"LoginCredentials with username '{username}'");
        return await incomingContractLogic.ContractResponseAsync(new LoginCredentialsContractLogic(new LoginCredentialsContract
        {
            Username = username, Password = password, RememberMe = rememberMe, UseStoredCredentials = useStoredCredentials
        }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a SAML login tagged with this instance. switchUserExternalAsync below uses the same
    /// logic class and differs only by setting SwitchUser.
    /// </summary>
    public async Task<object> loginSamlAsync(string _ = null)
    {
        Log.Debug("LoginSaml");
        return await incomingContractLogic.ContractResponseAsync(new LoginSamlContractLogic(new LoginSamlContract
        {
            LiveAppInstance = liveAppInstance
        })).ConfigureAwait(false);
    }

    public async Task<object> switchUserExternalAsync(string _ = null)
    {
        Log.Debug("SwitchUserExternal");
        return await incomingContractLogic.ContractResponseAsync(new LoginSamlContractLogic(new LoginSamlContract
        {
            SwitchUser = true, LiveAppInstance = liveAppInstance
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the thumbprint is set here. The PIN, cancel and refresh calls below reuse
    /// LoginCertificateContract with just their own field set. PIN and cancel share
    /// LoginCertificatePinContractLogic, while refresh has its own logic class.
    /// </summary>
    public async Task<object> loginCertificateAsync(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint })).ConfigureAwait(false);
    }

    public async Task<object> loginCertificatePinAsync(string pin)
    {
        Log.Debug("LoginCertificatePin");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same logic class as PIN entry. Setting CancelPin to true with no Pin is what marks
    /// this as a cancel rather than a submitted PIN.
    /// </summary>
    public async Task<object> loginCertificatePinCancelAsync(string _ = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true })).ConfigureAwait(false);
    }

    /// <summary>
    /// The log text here starts in lower case, unlike the neighbouring login calls, so match that
    /// spelling when searching logs.
    /// </summary>
    public async Task<object> loginCertificateRefreshAsync(string _ = null)
    {
        Log.Debug("loginCertificateRefresh");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true })).ConfigureAwait(false);
    }

    public async Task<object> loginMfaCodeAsync(string pin)
    {
        Log.Debug("LoginMfaCode");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// The request carries no data, so an EmptyContract satisfies the logic's constructor.
    /// </summary>
    public async Task<object> loginMfaFido2Async(string _ = null)
    {
        Log.Debug("LoginMfaFido2");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaFido2ContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses LoginMfaCodeContract to carry the FIDO2 PIN. Only the logic class differs from
    /// loginMfaCodeAsync.
    /// </summary>
    public async Task<object> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> loginMfaPushAsync(string _ = null)
    {
        Log.Debug("LoginMfaPush");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaPushContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same logic and contract that readyAsync runs for the web client, but here the
    /// result is returned so the UI can clear the error on demand.
    /// </summary>
    public async Task<object> removeLoginErrorAsync(string _ = null)
    {
        Log.Debug("removeLoginError");
        return await incomingContractLogic.ContractResponseAsync(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
    }

    public async Task<object> abortProfileSelectionAsync(string _ = null)
    {
        Log.Debug("AbortProfileSelection");
        return await incomingContractLogic.ContractResponseAsync(new AbortProfileSelectionContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> cancelAutoLoginAsync(string _ = null)
    {
        Log.Debug("CancelAutoLogin");
        return await incomingContractLogic.ContractResponseAsync(new CancelAutoLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> cancelLoginAsync(string _ = null)
    {
        Log.Debug("CancelLogin");
        return await incomingContractLogic.ContractResponseAsync(new CancelLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous and returns nothing. Logout goes straight to the incoming logic without a
    /// contract, and any exception it throws reaches the caller as an RPC error.
    /// </summary>
    public void logout(string _ = null)
    {
        Log.Debug("Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// Awaited, so the reply is sent only after suspension finishes. On the web client the call is
    /// refused before anything is suspended.
    /// </summary>
    public async Task suspendAsync(string _ = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous counterpart of suspendAsync, with the same web refusal placed before the resume.
    /// </summary>
    public void resume(string _ = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at Info rather than Debug, so a shutdown request shows at normal log levels. It is
    /// refused on the web client, so only a desktop UI can trigger Shutdown.
    /// </summary>
    public void quit(string _ = null)
    {
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// The id from the UI is copied unchanged into the contract. Any matching of that id is left to
    /// the logic class, both here and in every respond call below.
    /// </summary>
    public async Task<object> respondMotdAsync(string id)
    {
        Log.Debug($"respondMotd with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug($"respondUnsupportedShortcut with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Activate and deactivate share UserActionContract, and the choice of logic class alone sets
    /// the direction.
    /// </summary>
    public async Task<object> activateUserActionAsync(string id)
    {
        Log.Debug($"activateUserAction with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new ActivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> deactivateUserActionAsync(string id)
    {
        Log.Debug($"deactivateUserAction with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new DeactivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondMessageAsync(string id)
    {
        Log.Debug($"RespondMessage with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondMessageContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Both id and reason are written to the debug log, so the reason text appears in logs.
    /// </summary>
    public async Task<object> respondReasonAsync(string id, string reason)
    {
        Log.Debug($"RespondReason with id:{id} and reason: {reason}");
        return await incomingContractLogic.ContractResponseAsync(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the id is logged. The password goes into RespondCredentialsContract, which
    /// respondEnterPasswordAsync also uses with its own logic class.
    /// </summary>
    public async Task<object> respondRenewCredentialsAsync(string id, string password)
    {
        Log.Debug($"RespondRenewCredentials with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewCertificateAsync(string id)
    {
        Log.Debug($"RespondRenewCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The PIN is kept out of the log. RespondCertificatePinContract is shared with the
    /// two-argument respondEnterPasswordCertificateAsync.
    /// </summary>
    public async Task<object> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug($"RespondRenewCertificatePin with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewExternalAsync(string id)
    {
        Log.Debug($"RespondRenewExternal with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// RespondMfaContract is shared with respondMfaFido2PinAsync. The logic class decides whether
    /// the pin is treated as an MFA code or a FIDO2 PIN.
    /// </summary>
    public async Task<object> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaCode with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaFido2Async(string id)
    {
        Log.Debug($"RespondMfaFido2 with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaFido2Pin with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses UserActionContract, the same payload as the activate and deactivate user action calls.
    /// </summary>
    public async Task<object> respondMfaPushAsync(string id)
    {
        Log.Debug($"RespondMfaPush with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaPushContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug($"respondEnterPassword with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password })).ConfigureAwait(false);
    }

    /// <summary>
    /// With only an id, this overload runs the certificate logic. The two-argument overload below
    /// runs the certificate PIN logic instead.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The overload that takes an id and a pin. Both values go into RespondCertificatePinContract,
    /// and the log line is the same as the one-argument overload's.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug($"respondEnterPasswordExternal with id:{id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The accept and cancel fallback-profile replies both send only the id in a
    /// RespondGenericContract; the logic class alone sets the outcome.
    /// </summary>
    public async Task<object> respondReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondReconnectFallbackProfile with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondCancelReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no id, unlike respondProfileConfigurationUpdateAsync below, so an EmptyContract is
    /// enough.
    /// </summary>
    public async Task<object> respondClientUpdateAsync(string _ = null)
    {
        Log.Debug("respondClientUpdate");
        return await incomingContractLogic.ContractResponseAsync(new RespondClientUpdateContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> respondProfileConfigurationUpdateAsync(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return await incomingContractLogic.ContractResponseAsync(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Logged as respondUserActionBack, so search the logs for that text rather than for the method
    /// name.
    /// </summary>
    public async Task<object> triggerUserActionBackAsync(string id)
    {
        Log.Debug("respondUserActionBack");
        return await incomingContractLogic.ContractResponseAsync(new RespondUserActionBackLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }
    public async Task<object> appTriggeredAsync(string id)
    {
        Log.Debug($"appTriggered with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The id is optional. When it is left out, the contract carries null and the log line shows an
    /// empty id.
    /// </summary>
    public async Task<object> appCancelledAsync(string id = null)
    {
        Log.Debug($"respondAppCancelled with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new AppCancelledContractLogic(new AppCancelledContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the contract logic and returns the string from StatusProvider.SaveLogsAsync directly,
    /// typed as string rather than object.
    /// </summary>
    public async Task<string> saveLogs(string _ = null)
    {
        Log.Debug("saveLogs");
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no data, so an EmptyContract is sent. What comes back is whatever
    /// GetEntitlementsContractLogic produces.
    /// </summary>
    public async Task<object> getEntitlementsAsync(string _ = null)
    {
        Log.Debug("getEntitlements");
        return await incomingContractLogic.ContractResponseAsync(new GetEntitlementsContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// The five positional parameters map one to one onto the contract's fields. BrowserInformation
    /// arrives as a nested JSON object, and browser and host are left out of the log.
    /// </summary>
    public async Task<object> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return await incomingContractLogic.ContractResponseAsync(new SetSystemInformationContractLogic(new SetSystemInformationContract
        {
            Locale = locale,
            Os = os,
            DeviceId = deviceId,
            Browser = browser,
            Host = host
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// A notification with no result. It records that the intro banner was shown through
    /// StatusProvider, without any contract logic.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true, so this call can only turn the no-intro flag on, never off.
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received" );
        StatusProvider.SetNoIntroMessage(true);
    }
    /// <summary>
    /// Logs at Warn on every call, so any use outside debugging stands out; otherwise it only
    /// delegates to StatusProvider.
    /// </summary>
    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Refuses the call when this service instance was built for the web client. The exception is
    /// thrown before any contract logic runs, so a refused call changes no state. StreamJsonRpc
    /// sends a LocalRpcException back to the caller as a JSON-RPC error with its code, here -10
    /// and message "Not allowed". Every desktop-only method must call this before it touches
    /// incomingContractLogic or StatusProvider.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        // When isWeb is false this returns with no effect, so desktop calls pass straight through.
        if (isWeb)
        {
            Log.Warn("Web Client attempted an API that is not allowed.");
            throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
        }
    }
}
