/*
 * Connects the client to a controller, checks the controller's CA certificate and logs the user in
 * through an identity provider. InitializeController must run first: SetNewController stores the
 * URL, gets the CA certificate and initializes the controller API, then the certificate's
 * fingerprint is checked and the named identity provider is fetched. LoginAsync then gets a claims
 * token, the entitlement tokens and a VPN certificate, in that order. LoginWithOnBoardingOtpAsync
 * checks an on-boarding OTP and then runs the same last two steps. The stored URL and provider are
 * shared by every step until CleanUp clears them, and many connection or server failures raise
 * OnCollectiveFailoverTriggeredAsync before the error is rethrown as a message for display.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DnsClient;
using Shared.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// This class contains all the logic needed to login to a controller
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        /// <summary>
        /// This method is called whenever a collective failover needs to be triggered
        /// </summary>
        public event Func<Task> OnCollectiveFailoverTriggeredAsync;

        private readonly IControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Not used here other than being passed to RetrieveCaCertificate during SetNewController.
        /// </summary>
        private readonly bool _requireCaCertificateInSystemStorage;
        /// <summary>
        /// Set by InitializeController and cleared by CleanUp. Every login step checks it first
        /// through EnsureOperationValid.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by InitializeController and replaced by LoginAsync with the provider carried in the
        /// login data, so the later login steps and the on-boarding OTP calls use whichever was set
        /// last.
        /// </summary>
        private IdentityProvider _identityProvider;
        /// <summary>
        /// Fixed time limit shared by both DNS checks in IsDnsResponsive.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;

        /// <summary>
        /// Only stores its arguments. No network call is made until InitializeController.
        /// </summary>
        public ControllerLoginApi(
            IControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            bool requireCaCertificateInSystemStorage
        ) {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Clears the claims token and authorization data on the token provider, as well as the
        /// certificate provider's own login tokens. Every failure path in LoginAsync and CleanUp
        /// calls this so that no partial login state is kept.
        /// </summary>
        private void CleanLoginTokens() {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With checkAll false only the controller URL is required. LoginAsync uses that form
        /// because it sets the identity provider itself. The later login steps pass true so that a
        /// provider must also be set.
        /// </summary>
        private void EnsureOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// True only when the URL and the provider are both stored and the controller API reports
        /// itself initialized. After CleanUp it is false.
        /// </summary>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// The out certificate is null or empty when there is no new certificate or when the API
        /// moved to its next CA. In that case no fingerprint check is done and
        /// newCertificateFingerprint stays null.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint)
        {
            newCertificateFingerprint = null;
            // The URL is stored before anything can fail, so a failed initialization still leaves
            // _controllerUrl set.
            SetNewController(controllerUrl, out newCertificate);

            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate arrived but there is no expected fingerprint to compare it
                // with, so it is rejected rather than accepted unchecked.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // The fingerprint is the lowercase SHA-256 thumbprint of the certificate.
                // CheckFingerprints compares it without regard to case, so either letter case in
                // the expected values still matches.
                var controllerCertificateFingerprint = newCertificate.GetSha256ThumbprintLower();
                if (!CheckFingerprints(controllerCertificateFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // CheckFingerprints sets its out value to nextCaFingerprint even when it
                    // returns false, so it is cleared here and the caller never gets a fingerprint
                    // that did not match.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                              $"URL: {caFingerprint}, Controller: {controllerCertificateFingerprint}\n" +
                              $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                Log.Info("CA fingerprint verified.");
            }

            // The provider is looked up only after the certificate has been accepted, so no
            // provider request goes to a controller whose CA failed the check.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info("Identity Provider " + identityProviderName + " found.");
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Tries the current fingerprint first and then the next one. For example, if the
        /// controller's value equals caFingerprint apart from case, the result is true and the
        /// match is caFingerprint. If it only equals nextCaFingerprint, the result is true and the
        /// match is nextCaFingerprint. If nextCaFingerprint is null or empty, only the current
        /// fingerprint can match.
        /// </summary>
        private static bool CheckFingerprints(
            string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) &&
                   caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Turns every failure while fetching the CA and initializing the API into an
        /// ErrorMessageException, or into an IOErrorMessageException for I/O failures, which the
        /// caller can show to the user.
        /// </summary>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage);
                try
                {
                    // When no new certificate was returned, the CA certificate already held by the
                    // certificate provider is used instead.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException e)
                {
                    // The API could only go on after switching to its next CA, so there is no
                    // newly fetched certificate to check against the URL fingerprint.
                    newCertificate = null;
                    // The login goes on only when the fault lies in the CA and the switch to the
                    // next CA succeeded. A failed switch, or any other certificate fault, stops
                    // the initialization.
                    if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Status codes below 500 (for example 404) are read as the host not being a
                // controller. Codes of 500 and above (for example 503) are reported as an internal
                // error.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Converts the controller's provider contract into a default IdentityProvider. Only HTTP
        /// errors are handled here; other exceptions reach InitializeController's caller unchanged.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var providerContract = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                // An unknown provider name is reported as an invalid provider rather than as a
                // connection problem.
                if (providerContract == null)
                {
                    Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }
                return IdentityProvider.CreateDefaultProviderFromContract(providerContract);
            }
            catch (HttpException e)
            {
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            EnsureOperationValid();

            // Each login takes its provider from the login data, so it replaces whatever
            // InitializeController stored.
            _identityProvider = loginData.IdentityProvider;
            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                // The three token steps must run in this order: the entitlement tokens are fetched
                // after the claims token, and the VPN certificate after the entitlement tokens. A
                // failure at any step skips the ones after it.
                await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);

                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);

                await UpdateVpnTokenAsync().ConfigureAwait(false);

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // Raised by RetrieveEntitlementTokenAsync when the controller returns an empty
                // token list. It is turned into the matching display message.
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                // The controller asked for an on-boarding one-time password. Tokens are cleared
                // and the exception goes up unchanged, carrying the OTP message and user name
                // taken from the controller's error body.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Needs both the URL and a provider, unlike LoginAsync. It does not clear login tokens on
        /// failure, and most of its failure paths trigger the collective failover before throwing.
        /// </summary>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            EnsureOperationValid(true);

            try
            {
                // The seed comes from the login data, and a null response only means that no
                // password warning is added.
                var response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);

                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // SAML logins get the raw NoEntitlementException. All other providers get it
                // converted into a display message.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException)
            {
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Returns the raw contract without storing it as the current provider and without calling
        /// EnsureOperationValid.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderDetailsAsync(string providerName)
        {
            try
            {
                Log.Info("Fetching provider details for '" + providerName + "'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException e)
            {
                // When the CA is invalid and the switch to the next CA works, the lookup is tried
                // once more. Exceptions thrown by that second call are not handled by the catches
                // below and go to the caller unchanged.
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(e.Message);
                }
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Clears the certificate provider's login tokens first, so that the claims request starts
        /// without any left over from an earlier login.
        /// </summary>
        private async Task LoginControllerAsync(
            [System.Diagnostics.CodeAnalysis.NotNull] LoginData loginData,
            AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            _certificateProvider.CleanLoginTokens();

            try
            {
                var response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                if (response == null)
                {
                    // A null response becomes an ArgumentNullException. Since that type is an
                    // ArgumentException, the handler below catches it, triggers the failover and
                    // shows the contact-your-administrator message with the exception text added.
                    throw new ArgumentNullException(nameof(response));
                }
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException e)
            {
                // Same next-CA rule as SetNewController. The second request is outside this try,
                // so any error it raises goes straight to LoginAsync.
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }
                var response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // Placed before the general HttpException handler so that this response leaves
                // unchanged instead of becoming an internal error.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                // A not-acceptable response is treated as an API version mismatch, which
                // LoginAsync turns into the incompatible-API message.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // The identity provider's token is discarded, passing true, before the
                // authentication-failed message is thrown, so a retry does not reuse it.
                _identityProvider.DiscardToken(true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // The precondition-failed body is parsed as on-boarding error details, and its
                // OtpRequired flag decides between asking for an OTP and reporting a failed
                // on-boarding.
                var onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (onBoardingError.OtpRequired)
                {
                    throw new OnBoardingOtpException { OtpMessage = onBoardingError.OtpMessage , Username = onBoardingError.Username };
                }
                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + onBoardingError.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                // Cryptographic errors are shown with their own message and do not trigger a
                // failover.
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Does nothing when the controller sent no warning. Otherwise it appends a consumable with
        /// the warning's message and expiry to the login data for later display.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(
            LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning == null)
            {
                return;
            }

            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
        }

        private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            EnsureOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);

                // An empty token list counts as no entitlement. The NoEntitlementException is not
                // one of the types caught here, so it reaches the login method.
                if (authorizationData.Tokens.Count <= 0)
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// A non-empty message of the day becomes a full-screen consumable keyed by the
        /// controller's host name. ForceKeepMeSignedIn is always overwritten, and becomes null when
        /// the controller sent no client settings.
        /// </summary>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }

            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        private async Task UpdateVpnTokenAsync()
        {
            EnsureOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                // A false result means no VPN certificate was stored. The ErrorMessageException
                // thrown for it is not caught below, so it reaches LoginAsync, which clears the
                // tokens.
                if (!_controllerApi.UpdateVpnCertificate())
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
                Log.Debug("Successfully retrieved vpn certificate during login.");
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // Uses whatever provider is currently stored; EnsureOperationValid is not called first.
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }
        
        /// <summary>
        /// True only on Android and iOS, where the platform resolver is used in place of the
        /// DnsClient query.
        /// </summary>
        private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
        
        /// <summary>
        /// On other platforms an uncached A-record query for the controller host is sent with the
        /// two-second limit. The method returns true once the query finishes without throwing,
        /// because the returned records are not inspected. Any exception gives false, including the
        /// one thrown when no controller URL is stored.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }
            try
            {
                var lookup = new LookupClient();
                await lookup.QueryAsync(
                    new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN),
                    new DnsQueryAndServerOptions
                    {
                        UseCache = false,
                        Timeout = _dnsResponseTimeout
                    }
                );
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("DNS lookup failed: " + e.Message);
                return false;
            }
        }

        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            // A missing URL or host gives false without any lookup.
            var host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            try
            {
                // The token source cancels the lookup after the two-second limit, and the
                // cancellation lands in the catch below as false.
                using (var cts = new CancellationTokenSource(_dnsResponseTimeout))
                {
                    var addresses = await Dns
                        .GetHostAddressesAsync(host, cts.Token)
                        .ConfigureAwait(false);
                    // True only when at least one address was resolved.
                    return addresses is { Length: > 0 };
                }
            }
            catch (Exception e)
            {
                Log.Debug("DNS resolution failed for host '" + host + "': " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tokens are cleared first, then the stored URL and provider, then the controller API.
        /// After this every login step throws InvalidOperationException until InitializeController
        /// runs again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Disposing does the same as CleanUp, so it needs no separate handling.
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }
    }
}
