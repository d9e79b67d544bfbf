/*
 * Acts as the client's front end to the controller: each operation reads the current claims token
 * from the token provider, calls the matching request on a private ControllerCoreApi, and writes
 * any new claims token, authentication data or authorization data back to that provider. Logging
 * in (claims token or on-boarding OTP) ends in HandlePostAuthenticationAsync, which stores the
 * on-boarding cookie and starts a device claims update. UpdateEntitlementTokensAsync and
 * UpdateVpnCertificate then work from the claims token stored there. Initialize must run before
 * the request methods. When a call fails because the controller's CA is rejected, several methods
 * switch to the next stored CA certificate and retry once.
 */
using Shared.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Besides the controller calls, this class serves as the remedy action handler (OTP and
    /// password validation) and as the fetcher that certificate code uses to get signed VPN
    /// certificates and CA certificates.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Owned by this instance and created in the constructor. Connection setup, teardown and
        /// every HTTP request go through it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;

        /// <summary>
        /// Kept from the last RunDeviceClaimsUpdateAsync so that
        /// StartScheduledDeviceClaimUpdateAsync can rerun with the same inputs. These fields stay
        /// null until the first run, and null is passed on to the handler as is.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        /// <summary>
        /// The source IP override and the timeout go only to the core API. The core API has no
        /// controller URL or CA until Initialize is called.
        /// </summary>
        public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            this._secureStorage = secureStorage;
            this._systemInformationProvider = systemInformationProvider;
            this._certificateProvider = certificateProvider;
            this._tokenProvider = tokenProvider;
            this._setup = setup;
            this._deviceClaimsHandler = deviceClaimsHandler;
            this._coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        public bool IsInitialized => this._coreApi.IsInitialized;

        /// <summary>
        /// Raised only by UpdateEntitlementTokensAsync, when authorization returns no tokens but
        /// carries profile settings that are both admin-controlled and forced.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

        /// <summary>
        /// Releases the core API and the device claims handler. The cached claims lists and the
        /// token provider are left unchanged.
        /// </summary>
        public void CleanUp()
        {
            this._coreApi.CleanUp();
            this._deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            this._coreApi.ResetConnection();
        }

        /// <summary>
        /// Takes an explicit CA certificate. MigrateNextCaCertificate calls the core API's
        /// Initialize in the same way when it switches CAs.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            this._coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Uses whatever CA the certificate provider holds now, so a CA adopted by an earlier
        /// migration is kept.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            this._coreApi.ReinitializeFetcher(controllerUrl, apiVersion, this._certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return this._coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return this._coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Stores both lists before the update starts, so a scheduled update that begins afterwards
        /// reuses them. The download function gets the script names and returns the downloaded
        /// files.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            this._onDemandClaims = onDemandClaims;
            this._deviceScriptChecksums = deviceScriptChecksums;
            await this._deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// The download lambda reads ClaimsToken from the token provider when it runs, so it uses
        /// the latest token. After a login, the download instead uses the token from that login's
        /// response.
        /// </summary>
        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            await this._deviceClaimsHandler.StartDeviceClaimsUpdateAsync(this._onDemandClaims,
               this._deviceScriptChecksums, names => this._coreApi.DownloadScripts(this._tokenProvider.ClaimsToken, names));
        }

        /// <summary>
        /// Gets a claims token for the given provider, sending any stored on-boarding cookie with
        /// the request, then runs the post-authentication steps. The core call runs synchronously,
        /// and its errors, certificate errors included, reach the caller without a CA retry.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // Fetch on-boarding cookie if one is available
            var caCert = this._certificateProvider.CaCertificate;
            // The key is built from the CA, the provider and the device info. A null key skips the
            // cookie lookup, and HandlePostAuthenticationAsync then builds the key from the
            // username instead.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, this._systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");

                onBoardingCookie = this._secureStorage.FetchOnBoardingCookie(onBoardingKey);

                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored value is turned into null, so the controller request carries
                    // no cookie rather than an empty one.
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }
            AuthenticationData authenticationResponse = this._coreApi.GetClaimsToken(provider,
                this._systemInformationProvider.DeviceInfo, this._tokenProvider.ClaimsToken, onBoardingCookie);
            PostAuthenticationResponse postAuthenticationResponse =
                await HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);

            // The provider's token is discarded only after post-authentication finishes. If that
            // step throws, this line does not run.
            provider.DiscardToken();

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Exchanges the claims token and the device claims token for entitlement tokens. The
        /// returned data is stored only when it holds at least one token, but a returned claims
        /// token replaces the stored one in every case.
        /// </summary>
        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            AuthorizationData data = this._coreApi.Authorize(
                this._tokenProvider.ClaimsToken,
                this._deviceClaimsHandler.DeviceClaimsToken);

            // With no tokens, the previous AuthorizationData in the token provider is left in
            // place.
            if (data.Tokens.Count > 0)
            {
                Log.Info($"{data.Tokens.Count} new entitlement token(s) retrieved.");

                // The sorted set merges policy names across sites without duplicates and in sorted
                // order. For example, site A with policies {b, a} and site B with {a, c} log as
                // "a, b, c".
                SortedSet<string> policies = new();

                foreach (SiteEntitlements siteInfo in data.SiteEntitlements)
                {
                    Log.Info(siteInfo.ToEntitlementLogString());
                    policies.UnionWith(siteInfo.Entitlements.SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
                }

                Log.Info("Policies: " + string.Join(", ", policies));

                if (data.RingfenceRules is { Count: > 0 })
                {
                    Log.Info($"{data.RingfenceRules.Count} Ringfence Rules are received.");
                }

                string proxyAutoConfig = data.ProxyAutoConfigUrl;

                if (!string.IsNullOrEmpty(proxyAutoConfig))
                {
                    // The word is empty when the PAC URL persists, or "not" when it does not, so
                    // that it fits into the sentence below.
                    string willItPersist = data.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfig}' is received." +
                        $" It will {willItPersist} persist.");
                }

                string trustedNetworkCheck = data.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheck))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheck}' is received.");
                }

                if (data.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {data.ClientSettings}");
                }

                if (data.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {data.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(data.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {data.HelpUrl}");
                }

                // Stored only after all the logging, so the token provider sees the data only when
                // tokens were received.
                this._tokenProvider.AuthorizationData = data;
            }
            else
            {
                // With no tokens, only forced admin profile settings are acted on. Any other
                // content of the failed response is ignored apart from the claims token below.
                if (data.ProfileSettings is { ControlledByAdmin: true, Force: true })
                {
                    Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {data.ProfileSettings}");
                    // The handlers are awaited before the claims token check and the return.
                    // ConfigureAwait(false) lets the rest of the method continue off the caller's
                    // context.
                    await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, data.ProfileSettings).ConfigureAwait(false);
                }
            }

            // Runs in both branches, so the controller can rotate the claims token even when
            // authorization yields nothing.
            if (data.ClaimsToken != null)
            {
                this._tokenProvider.ClaimsToken = data.ClaimsToken;
            }

            return data;
        }

        /// <summary>
        /// Returns false without contacting the controller when there is no claims token or it has
        /// no distinguished name, and marks the claims token expired so that a new login is needed.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            if (string.IsNullOrEmpty(this._tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                this._tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!this.RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Relies on UpdateVpnCertificate having checked that the claims token and its
        /// distinguished name exist. Passes this object, which implements the certificate fetcher
        /// interfaces through SignVpnCertificate and the CA methods below.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            string distinguishedName = this._tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name combines the controller URL and the distinguished name, so each
            // controller and user pair has its own stored certificate.
            string vpnCertAlias = ControllerCertificate.CreateCertificateStorageName(this._coreApi.ControllerUrl, distinguishedName);
            return this._certificateProvider.RetrieveVpnCertificate(this, this._secureStorage, vpnCertAlias);
        }

        /// <summary>
        /// Shared tail of a claims-token login and an on-boarding OTP login. It stores the cookie,
        /// copies any password warning into the response, publishes the authentication data, and
        /// then awaits the device claims update, so the response is returned only after that update
        /// ends.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData,
            string onBoardingKey)
        {
            // In case of an OTP login, the username is taken from the claims token
            if (onBoardingKey == null)
            {
                // The key is rebuilt from the username in the newly issued claims token. This
                // relies on the response carrying a claims token with Info.
                var username = authenticationData.ClaimsToken.Info.Username;
                var caCert = this._certificateProvider.CaCertificate;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, username, this._systemInformationProvider.DeviceInfo);
            }

            var postAuthenticationResponse = new PostAuthenticationResponse();
            // A cookie is stored only when the controller sent one and a key exists. It is written
            // under that key, so a newer cookie takes the place of an older one.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                this._secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
            // Authentication data is published before the device claims update starts. The
            // update's download function uses this response's claims token, not the provider's.
            this._tokenProvider.AuthenticationData = authenticationData;

            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                downloadFunction: names =>
                    this._coreApi.DownloadScripts(authenticationData.ClaimsToken, names));
            return postAuthenticationResponse;
        }

        /// <summary>
        /// Returns the refreshed token without storing it in the token provider. After a CA
        /// rejection, it switches to the next CA and retries once. A second failure, or a failed
        /// migration, reaches the caller.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return this._coreApi.RefreshClaimsToken(this._tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e)
            {
                // InvalidCa separates a rejected CA from other certificate errors. The bare throw
                // rethrows the original exception with its stack trace.
                if (e.InvalidCa && MigrateNextCaCertificate())
                {
                    return this._coreApi.RefreshClaimsToken(this._tokenProvider.ClaimsToken);
                }
                throw;
            }
        }

        /// <summary>
        /// Switches to the next CA certificate stored for the controller host. It reinitializes the
        /// core API, moves profile fingerprints and on-boarding storage from the old CA to the new
        /// one, and makes the new CA current. It returns false, and clears any forced certificate
        /// update, when no next CA is stored.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            ControllerUrl controllerUrl = this._coreApi.ControllerUrl;
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next" +
                " CA certificate stored in the system.");
            string nextCaCertificate = this._secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                this._certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API uses the new CA before storage is moved, so callers that retry after a
            // true result connect with it.
            this._coreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info("Next CA certificate is in use. Migrating storage.");
            // This must run before CaCertificate is overwritten below, because it reads the
            // current CA as the fingerprint to migrate from. After the swap, old and new
            // fingerprints would be equal.
            this.MigrateProfilesCaFingerprints(nextCaCertificate);
            // Both prefixes are computed while the provider still holds the old CA. After the
            // assignment below, oldPrefix would equal newPrefix.
            string oldPrefix = ControllerOnBoarding.GetOnBoardingPrefix(this._certificateProvider.CaCertificate);
            string newPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            // Moves this host's stored entries from the old CA's on-boarding prefix to the new
            // one, so existing cookies stay reachable through keys built from the new CA.
            this._secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldPrefix, newPrefix);
            this._certificateProvider.CaCertificate = nextCaCertificate;

            // After a successful CA switch the VPN certificate is forced to update. When no next
            // CA exists, the early return above clears any forced update instead.
            this._certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// The password is sent only when the identity provider is a CredentialProvider, otherwise
        /// null. IO and HTTP failures are logged and give false, as does a null seed. Other
        /// exceptions, certificate errors included, reach the caller with no CA retry.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                otpSeed = this._coreApi.InitializeOtpSeed(this._tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, this throws ErrorMessageException. An IO failure passes its
        /// own message on, while an HTTP rejection becomes the generic internal error. A CA
        /// rejection first gets one retry after migration.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                return this._coreApi.InitializeOnBoardingOtpSeed(provider, this._systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                if (e.InvalidCa && MigrateNextCaCertificate())
                {
                    return this._coreApi.InitializeOnBoardingOtpSeed(provider,
                        this._systemInformationProvider.DeviceInfo);
                }
                throw;
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                    $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Sends the on-boarding OTP and, on success, runs the post-authentication steps. It
        /// returns null when the user canceled after the controller had already accepted the OTP.
        /// HTTP errors are turned into login, RADIUS or user-facing OTP exceptions.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider,
            IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // A push seed that asks for the password sends the stored password in place of the
                // typed OTP, but only for credential providers. Otherwise the otp argument is sent
                // unchanged.
                if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // Null for non-RADIUS seeds. The timeout below is 0 for seeds without one.
                string radiusState = (seed as RadiusChallenge)?.State;

                AuthenticationData authenticationResponse;
                try
                {
                    authenticationResponse = this._coreApi.OnBoardWithOtp(identityProvider, this._tokenProvider.ClaimsToken,
                        this._systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e)
                {
                    // The retry's own HttpException still reaches the outer catch, but a second
                    // certificate error reaches the caller.
                    if (e.InvalidCa && MigrateNextCaCertificate())
                    {
                        authenticationResponse = this._coreApi.OnBoardWithOtp(identityProvider, this._tokenProvider.ClaimsToken,
                            this._systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                    }
                    else
                    {
                        throw;
                    }
                }

                // The key is computed after the call, so after a CA migration it is built from the
                // new CA.
                var caCert = this._certificateProvider.CaCertificate;
                var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, identityProvider, this._systemInformationProvider.DeviceInfo);

                // Cancellation is checked only after the controller has answered. With a null key,
                // a canceled login still goes through full post-authentication.
                if (isCanceled() && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP."
                        + " Discarding the authentication response but storing the on-boarding cookie.");
                    this._secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);

                    // Null tells the caller the login was canceled. No token is published and the
                    // identity provider's token is not discarded.
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");

                PostAuthenticationResponse postAuthenticationResponse =
                    await HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);

                identityProvider.DiscardToken();

                return postAuthenticationResponse;
            }
            catch (HttpException e) when (e is HttpPreconditionFailedException == false)
            {
                string extraMessage = null;
                // For a 401, the body is read as an authentication error. FailureType "Login"
                // means the first authentication has expired, so the provider's token is discarded
                // and the caller must start the login again.
                if (e.StatusCode == 401)
                {
                    AuthenticationErrorContract errorContract =
                        e.Body.ToObject<AuthenticationErrorContract>();
                    if (errorContract.FailureType == "Login")
                    {
                        //authentication has expired
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }

                    extraMessage = errorContract.Message;
                }

                string radiusState = (seed as RadiusChallenge)?.State;
                // A RADIUS challenge rejected with 401 or 500 asks the caller to request a new
                // challenge, passing along the controller's message if it sent one.
                if (!string.IsNullOrEmpty(radiusState) && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, extraMessage);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // Status codes that do not mean invalid input rethrow the original HttpException.
                // Invalid input becomes an OTP error message suited to the seed type.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode) == false)
                {
                    throw;
                }

                string message = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true);
                throw new ErrorMessageException(message, extraMessage);
            }
        }

        /// <summary>
        /// Validates a remedy OTP and replaces the stored claims token with the one it returns. The
        /// method is not async, so every exception is thrown at the call itself rather than stored
        /// in the returned task.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info,
            Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!this._coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password is to be sent, credential providers send their password, and other
            // providers send the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken claimsToken = this._coreApi.GetOtpAuthenticationClaimsToken(this._tokenProvider.ClaimsToken, info);

                // The controller has already issued the token, but it is dropped and the stored
                // claims token stays as it was.
                if (isCanceled())
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix
                        + " but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + ".");

                    this._tokenProvider.ClaimsToken = claimsToken;

                    return Task.CompletedTask;
                }
                // A null token with no exception is reported as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                // Here a 401 body is read as a RestErrorContract, unlike the on-boarding path's
                // AuthenticationErrorContract.
                string extraMessage = null;
                if (e.StatusCode == 401)
                {
                    var errorContract =
                        e.Body.ToObject<RestErrorContract>();
                    extraMessage = errorContract.Message;
                }

                // A non-null State marks a RADIUS challenge. A 401 or 500 then asks for the
                // challenge to be reinitialized.
                if (info.State != null && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, extraMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                // Every other HTTP failure becomes an ErrorMessageException. Whether the status
                // means invalid input only changes the wording.
                var inputError = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);

                string error = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, inputError);
                throw new ErrorMessageException(error, extraMessage);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn($"Claims token update failed: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports results through the return value and errorMessage instead of exceptions. IO,
        /// HTTP and claims token failures all give false with a message, and errorMessage is null
        /// only on success.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;

            if (!this._coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                ClaimsToken claimsToken = this._coreApi.GetEnterPasswordClaimsToken(this._tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " + info.RemedyProperties.ClaimSuffix + ".");

                    this._tokenProvider.ClaimsToken = claimsToken;

                    return true;
                }
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                    $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                string errorMessageText = DisplayMessages.InternalError;
                // Only invalid-input statuses get a specific message, chosen by the credential
                // sent. A SAML token comes first, then signed data, then the password. For
                // example, a request with both a SAML token and signed data reports SamlFailed.
                // Any other status reports the internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        errorMessageText = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        errorMessageText = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        errorMessageText = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(errorMessageText);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn($"Claims token update failed: {ex.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted in the finally block whether the upload succeeds or throws, so
        /// the caller must not use zipPath afterwards.
        /// </summary>
        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await this._coreApi.UploadLogsAsync(this._tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Sends lowercase SHA-256 thumbprints of the current and next CA to the setup's profile
        /// migration. Nothing happens if either certificate is null. It must run while the provider
        /// still holds the old CA.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            var migrateToCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var migrateFromCaFingerprint = this._certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (migrateToCaFingerprint == null || migrateFromCaFingerprint == null)
            {
                return;
            }

            this._setup.MigrateProfilesCaFingerprints(migrateFromCaFingerprint, migrateToCaFingerprint);
        }

        /// <summary>
        /// Sends the public key with the current claims token and returns whatever the core API
        /// returns for it.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return this._coreApi.SignVpnCertificate(this._tokenProvider.ClaimsToken, rsaPublicKey);
        }

        /// <summary>
        /// Takes the controller URL as an argument and sends no claims token, unlike
        /// GetNextCaCertificate below, which uses the current one.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return this._coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            return this._coreApi.GetNextCaCertificate(this._tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Only notifies the controller with the current claims token. Local tokens, cookies and
        /// certificates are left in place.
        /// </summary>
        public void Logout()
        {
            this._coreApi.Logout(this._tokenProvider.ClaimsToken);
        }
    }
}
