/*
 * Base for login handlers that each drive one login action through the action center and report
 * the outcome through a TaskCompletionSource of LoginHandlerResult. StartAsync subscribes to the
 * action's input and cancel events, requests input and waits. User input completes the task with
 * NeedsProcessing, and the caller then calls ProcessAsync, which resets the task and runs the
 * subclass's HandleInputAsync. FinishAsync unsubscribes, cleans up, removes the request and
 * completes the task with the final state. AutoLoginAsync runs the same input handling without
 * user interaction, with AutoLoginOngoing suppressing requests not marked as authenticating.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// The new() constraint lets the handler create and own its single action instance.
    /// </summary>
    public abstract class LoginHandler<T> : ILoginHandler, IAsyncDisposable where T : class, ILoginAction, new()
    {
        protected readonly IActionCenter ActionCenter;
        private readonly T _consumerLoginAction;
        /// <summary>
        /// While true, RequestNewInputAsync drops every request that is not authenticating.
        /// </summary>
        protected bool AutoLoginOngoing;
        /// <summary>
        /// Replaced on each ProcessAsync and completed only through TrySetResult, so the first
        /// result set wins.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;

        protected LoginHandler(IActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
            _consumerLoginAction = new T();
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        public async Task<(bool success, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin)
        {
            LoginHandlerResult loginResult = null;
            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return (false, loginResult);
            }

            AutoLoginOngoing = true;
            await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
            await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
            // Not awaited with ConfigureAwait(false), so the flag reset below runs on the captured
            // context; it runs also when the input handling throws.
            try
            {
                await HandleInputAsync(_consumerLoginAction);
            }
            finally
            {
                AutoLoginOngoing = false;
                _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);
            }
            // Check if login handler is completed e.g. devices did not need on-boarding otp
            if (!_taskSource.Task.IsCompleted)
            {
                // The handler neither finished nor asked for processing, so auto-login failed; the
                // result carries the Login state and the action's error.
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return (false, loginResult);
            }

            try
            {
                loginResult = await _taskSource.Task;
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                // NeedsProcessing means user input is still pending and counts as not logged in;
                // any other completed state counts as success.
                return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
            }
            catch (TaskCanceledException)
            {
                // loginResult is still null here, so the caller gets false with no result.
                return (false, loginResult);
            }
        }

        public async Task<LoginHandlerResult> StartAsync()
        {
            await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
            _consumerLoginAction.OnUserInputAsync += HandleUserInputAsync;
            _consumerLoginAction.OnCancelAsync += HandleUserCancelAsync;
            await RequestNewInputAsync(_consumerLoginAction).ConfigureAwait(false);
            // The logout message is cleared after the first request, so later requests carry none.
            _consumerLoginAction.LogoutErrorMessage = null;
            return await _taskSource.Task.ConfigureAwait(false);
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
        {
            Log.Info($@"User input required for '{GetType().Name}'.");
            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        public async Task<LoginHandlerResult> ProcessAsync()
        {
            RemoveErrorMessagesInternal(_consumerLoginAction);
            // A fresh source is needed because the previous pass already completed with
            // NeedsProcessing; awaiting the old one would return that stale result at once.
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            await HandleInputAsync(_consumerLoginAction);
            return await _taskSource.Task;
        }

        protected abstract bool CanAutoLogin(bool allowAutoLogin);

        private async Task HandleUserInputAsync()
        {
            if (_consumerLoginAction.GoToLogin)
            {
                // GoToLogin ends this handler with the Login state instead of processing the
                // input.
                await FinishAsync(LoginState.Login).ConfigureAwait(false);
                return;
            }

            Log.Debug("Process new action data");
            // Re-requests the action as authenticating, then hands control back to the awaiting
            // caller with NeedsProcessing.
            await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
            RequireProcessing();
        }

        protected void RequireProcessing()
        {
            // Has no effect if the task already completed, e.g. after FinishAsync.
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private async Task HandleUserCancelAsync()
        {
            Log.Debug("Process cancel for action");
            await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
            // The authenticating request is sent before the subclass's cancel logic, which may
            // request input again.
            await HandleCancelAsync(_consumerLoginAction).ConfigureAwait(false);
        }

        protected abstract Task HandleInputAsync(T action);

        protected abstract Task HandleCancelAsync(T action);

        protected abstract Task DefaultActionDataAsync(T action);

        protected abstract void RemoveErrorMessages(T action);

        public virtual async ValueTask DisposeAsync()
        {
            // Ends the handler in the Setup state; if it already finished, cleanup and request
            // removal run again but the earlier result is kept.
            await FinishAsync(LoginState.Setup).ConfigureAwait(false);
        }

        protected Task FinishAsync(LoginState state)
        {
            return FinishAsync(new LoginHandlerResult(state));
        }

        protected async Task FinishAsync(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");
            // Unsubscribing first stops later input or cancel events from reaching a finished
            // handler.
            _consumerLoginAction.OnUserInputAsync -= HandleUserInputAsync;
            _consumerLoginAction.OnCancelAsync -= HandleUserCancelAsync;
            await CleanUpAsync(_consumerLoginAction).ConfigureAwait(false);
            await ActionCenter.RemoveRequestAsync(_consumerLoginAction, true).ConfigureAwait(false);
            _taskSource.TrySetResult(result);
        }

        protected virtual Task CleanUpAsync(T action) => Task.CompletedTask;

        protected async Task RequestNewInputAsync(T action, bool authenticating = false)
        {
            // Example: during auto-login RequestNewInputAsync(action) returns without touching the
            // action, while RequestNewInputAsync(action, true) sets Authenticating and sends it.
            if (AutoLoginOngoing && !authenticating)
            {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug("Request new data for action '" + action.PrintClassName() + "'");
            action.Authenticating = authenticating;
            await ActionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            action.ErrorMessage = null;
            // The common error is cleared first, then the subclass clears its own messages.
            RemoveErrorMessages(action);
        }
    }

    /// <summary>
    /// Immutable pair of the next login state and an optional error.
    /// </summary>
    public class LoginHandlerResult
    {
        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }

        public LoginState LoginState { get; }
        public ErrorMessage ErrorMessage { get; }
    }
}
