/*
 * Runs the client's periodic work against a controller and keeps the state that decides what that
 * work does. ProcessAsync runs only when the controller retry timer has timed out and sends each
 * expected failure to a log entry or to a change of the certificate-update mode. The private
 * `_tokenUpdateStatus` field is a small state machine: the MFA, renewal and new-token handlers
 * move it forward, and the Should predicates read it along with API, token and certificate state.
 * MFA and token renewal are passed to the user action lifecycle as consumables, whose callbacks
 * later move the state on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Password;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using static Shared.Client.Logic.Provider.Interfaces.TokenValidity;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// Used only to name the controller in log messages here.
        /// </summary>
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private ProviderHandler _providerHandler;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        /// <summary>
        /// Shared step marker: the handlers below write it, and the Should predicates and
        /// TokenRenewalOngoingOrWaitingForMfa read it.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        /// <summary>
        /// Starts true, so a next-CA check is allowed as soon as the API is initialized and a
        /// claims token exists.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public event LogoutDelegate? OnLogout;
        public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
        public event Func<Task>? OnCollectiveFailoverTriggeredAsync;

        #region Constructor

        public ControllerLogic(ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi, UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both validities start as Valid, so ShouldUpdateEntitlementToken and the Expired
            // checks do not block the first cycle.
            _tokenProvider.ClaimsTokenValidity = Valid;
            _tokenProvider.EntitlementTokensValidity = Valid;

            _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds);
            _certificateProvider = certificateProvider;
        }

        #endregion

        /// <summary>
        /// Makes a bounded attempt to log out, then always calls CleanUp, whether logout succeeded,
        /// failed or timed out.
        /// </summary>
        public async Task DisposeAsync()
        {
            try
            {
                Log.Info("Logging out from controller.");

                // Logout runs on the thread pool so that WaitAsync can stop waiting after 3
                // seconds. WaitAsync does not cancel the call, so Logout may still be running when
                // CleanUp starts.
                await Task.Run(() => _controllerApi.Logout())
                    .WaitAsync(TimeSpan.FromSeconds(3))
                    .ConfigureAwait(false);

                Log.Debug("Logout successful.");
            }
            catch (TimeoutException)
            {
                Log.Info("Logout timed out after 3 seconds.");
            }
            catch (Exception e)
            {
                Log.Info("Logout failed. Reason: " + e.Message);
            }

            Log.Debug("Cleaning up controller API.");
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Keeps the retry interval between attempts: calls made before the timer times out do
            // nothing.
            if (_controllerRetryTimer.HasTimedOut(currentTime) is false)
            {
                return;
            }

            try
            {
                // The timer is restarted before the work, so any caught failure leaves it running
                // and the next attempt waits. Only a successful pass reaches Reset.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                await InternalProcessAsync(currentTime);

                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException ex) when (ex.InvalidCa)
            {
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with " +
                              $"next CA. Will try with the old CA. Reason: {ex.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA " +
                              $"certificate. Reason: {ex.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // Of the caught exceptions, this is the only one that leaves ProcessAsync. The
                // others are logged, and the next try waits for the retry timer.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOErrorMessageException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        // Initialize provider handler additional during end user process state for reauthentication.
        private void InitializeProviderHandler()
        {
            // `??=` creates the handler only once; later calls keep the first instance.
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
        }

        #region Process Helper

        private void UpdateOrRenewClaimsToken()
        {
            // An identity provider that needs UI interaction goes through token renewal. Otherwise
            // the claims token is updated directly.
            _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // WaitingForMfa makes TokenRenewalOngoingOrWaitingForMfa true, which blocks VPN
            // certificate updates until a callback changes the status.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

            // This awaits the renewal result before the MFA consumable is queued.
            await _userActionLifeCycleLogic.TokenRenewalResultAsync().ConfigureAwait(false);
            // Callbacks, in order: success goes to HandleNewClaimsTokenAsync; an expired MFA step
            // sets UpdateClaimsToken again; the third callback logs out with an internal-error
            // message; the last raises the collective failover event.
            await _userActionLifeCycleLogic.ConsumeAsync(
                new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, HandleNewClaimsTokenAsync, HandleAuthenticationForMfaExpired, () =>
                {
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));
                }, async () => { await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false); }));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
        {
            // With no warning in the response, any queued PasswordExpirationAction requests are
            // removed, so a stale expiry prompt is not shown.
            if (authResponse.PasswordWarning is null)
            {
                await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(
                    new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
            }

            // The entitlement step comes next; ShouldUpdateEntitlementToken also requires a Valid
            // claims token.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            // Token and entitlement download was successful; a new CA certificate can be safely checked.
            _checkNextCaCertificate = true;
        }

        #endregion

        #region Should functions

        private bool ShouldInitialize()
        {
            // Initialization needs both a URL and a CA certificate, and it happens only once,
            // while IsInitialized stays false.
            return _controllerApi.IsInitialized is false && _controllerUrl is not null && _certificateProvider.CaCertificate is not null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            if (_controllerApi.IsInitialized is false || _identityProvider is null)
            {
                return false;
            }

            // Refresh and update are separate states, so ShouldRefreshClaimsToken and
            // ShouldUpdateClaimsToken are never true at the same time.
            return _tokenUpdateStatus is TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (_controllerApi.IsInitialized is false || _identityProvider is null)
            {
                return false;
            }

            return _tokenUpdateStatus is TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            if (_controllerApi.IsInitialized is false || _tokenProvider.ClaimsTokenValidity is not Valid)
            {
                return false;
            }

            return _tokenUpdateStatus is TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
        }

        /// <summary>
        /// States of the claims-token and entitlement flow. The transitions shown are:
        /// UpdateClaimsToken or StartTokenRenewal, then TokenRenewalOngoing or WaitingForMfa, then
        /// UpdateEntitlement after a new token.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // Example: the API is initialized, a VPN certificate exists, the mode is VpnCert, and
            // the claims token is Valid with status NoUpdate. The result is true. The same setup
            // with status WaitingForMfa gives false.
            return _controllerApi.IsInitialized && (_certificateProvider.VpnCertificate is null || _certificateProvider.CertificationForceUpdate is CertificationForceUpdate.VpnCert)
                                                && _tokenProvider.ClaimsToken is not null && _tokenProvider.ClaimsTokenValidity is not Expired && TokenRenewalOngoingOrWaitingForMfa() is false;
        }

        private bool ShouldCheckNextCaCertificate()
        {

            // Without an initialized API or a claims token, the next-CA check waits whatever the
            // flag says.
            if (_controllerApi.IsInitialized is false || _tokenProvider.ClaimsToken is null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // Device claims are updated only while the site is not suspended, the claims token is
            // not Expired, and the update interval, in seconds from the constructor, has passed.
            return _siteStatusProvider.Suspended is false
                   && _tokenProvider.ClaimsTokenValidity is not Expired
                   && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer()
        {
            _updateDeviceClaimsRetryTimer.Reset();
        }

        #endregion


        #region TokenRenewal

        private async Task InitiateTokenRenewalAsync()
        {
            // Set before the consumable is queued, so the renewal counts as ongoing right away.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

            await _userActionLifeCycleLogic.ConsumeAsync(
                    new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }

        #endregion

    }
}
