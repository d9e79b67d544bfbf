/*
 * Runs one pass of the controller logic's periodic processing and the token steps it can take. A
 * status field chosen from the claims and entitlement token validities selects the work: starting
 * a full renewal ends the pass at once, a refresh is tried in place, and refused requests fall
 * back to UpdateOrRenewClaimsToken or StartTokenRenewal. The update helpers tell the pass whether
 * to go on, so the VPN certificate, next-CA and device-claim steps are skipped when a token update
 * stops it.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;
using static Shared.Client.Logic.Provider.Interfaces.TokenValidity;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// One pass of the tick: switch to the next CA when asked, connect, turn the token validities into the
        /// next update, then renew, refresh or re-authenticate, fetch entitlements, the VPN certificate, the
        /// next CA and the device claims as their helpers allow.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            // Runs only on an API that is already initialized; an uninitialized one is set up
            // below with _certificateProvider.CaCertificate instead.
            if (_certificateProvider.CertificationForceUpdate is CertificationForceUpdate.NextCaCert && _controllerApi.IsInitialized)
            {
                _controllerApi.MigrateNextCaCertificate();
            }

            if (ShouldInitialize())
            {
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
            }

            // During a renewal or an MFA wait the status is left alone, so token validity can't
            // overwrite it mid-flow.
            if (!TokenRenewalOngoingOrWaitingForMfa())
            {
                UpdateStatusFromTokenValidity();
            }

            if (_tokenUpdateStatus is TokenUpdateStatus.StartTokenRenewal)
            {
                InitializeProviderHandler();
                await InitiateTokenRenewalAsync().ConfigureAwait(false);
                return;
            }

            if (ShouldRefreshClaimsToken())
            {
                RefreshClaimsToken();
            }

            // The update runs only when needed; a true result (an MFA prompt, a refused sign-in or
            // a profile switch) ends the pass.
            if (ShouldUpdateClaimsToken() && await UpdateClaimsTokenAsync().ConfigureAwait(false))
            {
                return;
            }

            // Here false ends the pass, the opposite sense from UpdateClaimsTokenAsync above.
            if (ShouldUpdateEntitlementToken() && !await UpdateEntitlementTokensAsync().ConfigureAwait(false))
            {
                return;
            }

            // A failed certificate update is only logged; the pass still goes on to the next-CA
            // and device-claims steps.
            if (ShouldUpdateVpnCertificate() && !_controllerApi.UpdateVpnCertificate())
            {
                Log.Warn($"VPN certificate update at '{_controllerUrl}' failed. Will retry.");
            }

            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateDeviceClaims(currentTime))
            {
                // Restarted before the awaited update starts, so it is restarted even if that
                // update throws.
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
            }
        }

        private void UpdateStatusFromTokenValidity()
        {
            // An expired claims token outranks an expiring one, and entitlements count only when
            // the claims token is neither; e.g. an expiring claims token with expired entitlements
            // and status NoUpdate gives RefreshClaimsToken.
            if (_tokenProvider.ClaimsTokenValidity is Expired)
            {
                if (_tokenUpdateStatus is not (TokenUpdateStatus.UpdateClaimsToken or TokenUpdateStatus.StartTokenRenewal))
                {
                    UpdateOrRenewClaimsToken();
                }
            }
            else if (_tokenProvider.ClaimsTokenValidity is Expiring && _tokenUpdateStatus is not (TokenUpdateStatus.UpdateClaimsToken or TokenUpdateStatus.StartTokenRenewal))
            {
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
            }
            else if (_tokenProvider.EntitlementTokensValidity is Expired or Expiring && _tokenUpdateStatus is TokenUpdateStatus.NoUpdate)
            {
                // Only from NoUpdate, so a pending claims-token step is never replaced by an
                // entitlement update.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }

        private void RefreshClaimsToken()
        {
            try
            {
                var claimsToken = _controllerApi.RefreshClaimsToken();
                // A null token is treated like a refusal and takes the same fallback as the caught
                // exceptions.
                if (claimsToken == null)
                {
                    UpdateOrRenewClaimsToken();
                    return;
                }
                Log.Info($"Claims token refreshed at '{_controllerUrl}'.");
                _tokenProvider.ClaimsToken = claimsToken;
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            }
            catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
            {
                // Only unauthorized or invalid-token errors are caught; any other exception leaves
                // the status as it was and leaves the pass.
                Log.Warn($"Claims token refresh at '{_controllerUrl}' was refused: {e.Message}");
                UpdateOrRenewClaimsToken();
            }
        }

        /// <summary>Returns true when this pass is to stop: the session switched profile or waits for the user.</summary>
        private async Task<bool> UpdateClaimsTokenAsync()
        {
            try
            {
                var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
                await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
                // True only when an OnRefreshSelectedProfile handler exists and returns true; with
                // no subscriber the pass goes on.
                return OnRefreshSelectedProfile?.Invoke() == true;
            }
            catch (HttpPreconditionFailedException e) when (e.Body.ToObject<OnBoardingRestErrorContract>() is { OtpRequired: true } contract)
            {
                // The filter reads the precondition-failed body, so only a body with OtpRequired
                // true is handled; any other one, or a filter that throws, lets the exception
                // propagate.
                await HandleLoginMfaAsync(contract).ConfigureAwait(false);
                return true;
            }
            catch (Exception e) when (e is HttpUnauthorizedException or HttpSeeOtherException)
            {
                // The stored sign-in is no longer accepted, so the user signs in again.
                Log.Warn($"Sign-in at '{_controllerUrl}' was refused: {e.Message}. The user is asked to sign in again.");
                _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                return true;
            }
        }

        /// <summary>Returns false when this pass is to stop.</summary>
        private async Task<bool> UpdateEntitlementTokensAsync()
        {
            try
            {
                var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                if (authorizationData.Tokens.Count == 0)
                {
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                    return false;
                }
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                return true;
            }
            catch (HttpLicenseException)
            {
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LicenseError, 402));
                return false;
            }
            catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
            {
                Log.Warn($"Entitlements at '{_controllerUrl}' were refused: {e.Message}");
                // As in RefreshClaimsToken, a refusal falls back to the claims token, and the pass
                // stops.
                UpdateOrRenewClaimsToken();
                return false;
            }
        }
    }
}
