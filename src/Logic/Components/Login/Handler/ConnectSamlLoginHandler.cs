/*
 * Runs a SAML-based login against the controller for one external login action, using the base
 * handler's request and finish cycle. Each pass of HandleInputAsync does three things in order.
 * First, it loads the provider's redirect URL when no token is held. Then it either validates the
 * current token with the controller, retries an open provider flow, or opens a new flow through a
 * handler from the factory. When the provider flow calls back, the handler is dropped,
 * _tryProviderLogin is set and RequireProcessing ends the pass, so the next pass validates the new
 * token and then takes the flag branch, which clears the flag, discards the token and re-requests
 * input.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _samlProvider;
        /// <summary>
        /// Non-null only while a provider flow is open; exits clear it through CleanProviderHandler
        /// or CleanUpAsync.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set once the provider flow has delivered its result through the RenewTokenAsync
        /// callback; while set, cancel handling and the retry branch are skipped until the flag
        /// branch or cleanup resets it.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings,
            ProviderHandlerFactory providerHandlerFactory)
            : base(actionCenter, loginData, controllerLoginApi, appSettings)
        {
            _providerHandlerFactory = providerHandlerFactory;
            // The cast throws InvalidCastException if the login data holds any other provider
            // type.
            _samlProvider = (SamlProvider)loginData.IdentityProvider;
        }

        protected override async Task HandleCancelAsync(ExternalLoginAction action)
        {
            // Cancel is ignored while a provider result is pending and when no flow is in
            // progress, so a stray cancel does not re-request input.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }

        protected override Task DefaultActionDataAsync(ExternalLoginAction action)
        {
            action.Provider = _samlProvider.Name;
            return Task.CompletedTask;
        }

        protected override Task CleanUpAsync(ExternalLoginAction action)
        {
            // Runs from the base FinishAsync; unlike CleanProviderHandler it also resets
            // _tryProviderLogin.
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
            return Task.CompletedTask;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

        /// <summary>
        /// Nothing extra to clear: the base resets ErrorMessage before each processing pass.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
        {
            // The request is sent as authenticating because the base RequestNewInputAsync drops
            // other requests while auto-login runs; the caller then rethrows so the failure
            // propagates out of the auto-login call.
            action.AutoLoginOngoing = true;
            await RequestNewInputAsync(action, true).ConfigureAwait(false);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            // Fetch provider data is needed
            try
            {
                // Details are fetched only while the provider holds no token; with a token the
                // stored redirect URL is reused.
                if (string.IsNullOrEmpty(_samlProvider.Token))
                {
                    var contract = await FetchProviderDetailsAsync().ConfigureAwait(false);
                    _samlProvider.RedirectUrl = contract.RedirectUrl;
                }
            }
            catch (IOErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                // Outside auto-login an I/O error is only recorded, and the pass continues to the
                // branches below.
                if (AutoLoginOngoing)
                {
                    await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }
            catch (Exception e)
            {
                Log.Warn($@"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // Retry by starting login flow again e.g the access token is expired
            if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                // Input is re-requested before Retry is called on the still-open handler, which is
                // cast to SamlHandler; a failed retry re-requests input again, now carrying the
                // error.
                await RequestNewInputAsync(action).ConfigureAwait(false);
                
                try
                {
                    ((SamlHandler)_providerHandler).Retry(_samlProvider, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($@"SAML retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    await RequestNewInputAsync(action).ConfigureAwait(false);
                }
                return;
            }

            // Start login flow if applicable
            if ((_providerHandler == null && !await ValidateLoginAsync(action)) && !_tryProviderLogin)
            {
                // Reached only when no handler is open, the controller login did not finish, and
                // no provider result is pending; ValidateLoginAsync is not called at all while a
                // handler exists. A validation error stops here instead of opening the provider
                // flow.
                if (action.ErrorMessage.HasError())
                {
                    await RequestNewInputAsync(action).ConfigureAwait(false);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_samlProvider);
                try
                {
                    // The callback given to RenewTokenAsync is HandleSamlHandlerInputAsync, which
                    // ends this pass with NeedsProcessing once the provider returns.
                    await _providerHandler
                        .RenewTokenAsync(async () => { await HandleSamlHandlerInputAsync(action).ConfigureAwait(false); },
                            action.LiveAppInstance, false, AutoLoginOngoing)
                        .ConfigureAwait(false);
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($@"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    // Same auto-login rule as when fetching details: request as authenticating and
                    // rethrow, leaving the handler open; otherwise the flow is closed.
                    if (AutoLoginOngoing)
                    {
                        action.AutoLoginOngoing = true;
                        await RequestNewInputAsync(action, true).ConfigureAwait(false);
                        throw;
                    }
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($@"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                // Runs after success and after any failure that was not rethrown, so the action is
                // re-requested whenever RenewTokenAsync returns.
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            else if (_tryProviderLogin)
            {
                // Runs whenever the flag is set and the first condition is false, which includes
                // the pass that validates the token the provider just produced.
                action.LoginInProgress = false;
                _tryProviderLogin = false;
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                // Discarding the token makes the next pass fetch provider details again and start
                // a fresh flow.
                _samlProvider.DiscardToken(false);
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }

        private async Task HandleSamlHandlerInputAsync(ExternalLoginAction action)
        {
            // The flag is set before the handler is cleared so the next pass validates the new
            // token instead of retrying; RequireProcessing then completes the base task with
            // NeedsProcessing.
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            await RequestNewInputAsync(action, true).ConfigureAwait(false);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            try
            {
                await LoginAsync().ConfigureAwait(false);
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                // A see-other answer returns false without setting an error, which lets the caller
                // open the provider flow.
                return false;
            }
            catch (OnBoardingOtpException otpException)
            {
                LoginData.OnBoardingOtpMessage = otpException.OtpMessage;
                try
                {
                    // If the controller supplies a username the token lacked, it is stored and
                    // validation runs once more; the recursion stops because the provider username
                    // is no longer empty.
                    if (!string.IsNullOrEmpty(otpException.Username) && string.IsNullOrEmpty(_samlProvider.Username))
                    {
                        Log.Info($"Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _samlProvider.Username = otpException.Username;
                        return await ValidateLoginAsync(action).ConfigureAwait(false);
                    }
                    
                    // Otherwise the handler finishes in the OnBoardingOtp state with a fresh seed;
                    // an ErrorMessageException here becomes the action's error and false is
                    // returned.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                    return true;
                }
                catch (ErrorMessageException e)
                {
                    action.ErrorMessage = e.ErrorMessage;
                }

                return false;
            }
            catch (IOErrorMessageException e)
            {
                Log.Warn($"Failed to login with external token '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                // During auto-login the error is rethrown after an authenticating request;
                // otherwise only the error is kept and false is returned.
                if (AutoLoginOngoing)
                {
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action, true).ConfigureAwait(false);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"Failed to login with external token '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
            }

            return false;
        }
    }
}
