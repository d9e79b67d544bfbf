/*
 * Turns each consumable into a user action in the action center and wires the action's submit and
 * cancel events to the code that answers it. ConsumeAsync picks the action by the consumable's
 * type. RequestAsync or ReplaceAsync shows it, and its answer callback either removes the action
 * with its group or shows it again with an error. Password and one-time password remedies find
 * their identity provider through ProviderOf and are checked by the controller API. Interactive
 * token renewal uses the handler made by CreateProviderHandler, which must be called before a
 * TokenRenewalConsumable is consumed, and it sets the task that TokenRenewalResultAsync returns.
 */
using System.Net;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.UserAction.Types.Password;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables (gateway remedies, password warnings, the message of the day) into actions in the
/// session's action center, and hands each answer to the controller before the action is removed.
/// </summary>
public class UserActionLifeCycleLogic(IActionCenter actionCenter, ControllerApi controllerApi, IdentityProvider identityProvider, ISettingsManager settingsManager)
    : IRemedyConsumer, IAsyncDisposable
{
    /// <summary>
    /// Set by CreateProviderHandler and used by RenewTokenAsync, which casts it to SamlHandler when
    /// the browser action is submitted.
    /// </summary>
    private ProviderHandler _providerHandler;
    /// <summary>
    /// Replaced by each renewal and completed from the renewal callback after OnRenewed has run;
    /// until then TokenRenewalResultAsync waits on it.
    /// </summary>
    private TaskCompletionSource _tokenRenewal;

    public ProviderHandler CreateProviderHandler(IdentityProvider provider)
    {
        // The handler is kept for token renewal and also returned; a second call replaces the kept
        // one.
        return _providerHandler = new ProviderHandlerFactory(actionCenter).CreateProviderHandler(provider);
    }

    /// <summary>Completes when no interactive renewal is pending.</summary>
    public Task TokenRenewalResultAsync() => _tokenRenewal?.Task ?? Task.CompletedTask;

    public async Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        // The list is taken before clearing, so clearing a writable source does not empty what is
        // consumed; a read-only collection or a plain enumerable is left as it is.
        var pending = consumables.ToList();
        if (consumables is ICollection<IConsumable> { IsReadOnly: false } collection)
        {
            collection.Clear();
        }
        foreach (var consumable in pending)
        {
            // Each consumable is awaited before the next one starts, so they are handled in their
            // given order.
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    public Task ConsumeAsync(IConsumable consumable)
    {
        Log.Debug($"Consuming '{consumable.GetType().Name}'.");
        // Each answer callback returns true to remove the action, or false to show it again.
        switch (consumable)
        {
            case RemedyDisplayMessage remedy:
                return RequestAsync(new DisplayMessageAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId), _ => Task.FromResult(true));
            case RemedyEnterPassword remedy:
                return RequestEnterPasswordAsync(remedy);
            case RemedyOtp remedy:
                return RequestOtpAsync(remedy);
            case RemedyReason remedy:
                // The reason reaches the controller in EnterPasswordInfo's Password field, and the
                // action is passed so that a refusal shows its error on it.
                return RequestAsync(new ReasonAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId),
                    action => Task.FromResult(ValidateEnterPassword(new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties, Password = action.Reason }, action)));
            case RenewalMfaConsumable mfa:
                return RequestRenewalMfaAsync(mfa);
            case TokenRenewalConsumable renewal:
                return RenewTokenAsync(renewal);
            case ProfileConfigurationUpdateConsumable update:
                // ReplaceAsync first removes any pending profile update action, so only the newest
                // configuration waits.
                return ReplaceAsync(new ProfileConfigurationUpdateAction(), async _ =>
                {
                    await update.ApplyProfileConfiguration().ConfigureAwait(false);
                    return true;
                });
            case UnsupportedShortcutConsumable shortcut:
                return RequestAsync(new UnsupportedShortcutAction(shortcut.Source), _ => Task.FromResult(true));
            case PasswordWarningConsumable warning:
                return ReplaceAsync(new PasswordExpirationAction(warning.Message, warning.Expires), _ => Task.FromResult(true));
            // This guarded case must stay above the plain MotdConsumable case, or an already
            // confirmed message would be shown again.
            case MotdConsumable motd when settingsManager.IsConfirmedMessageOfTheDay(motd.Collective, motd.Message):
                return Task.CompletedTask;
            case MotdConsumable motd:
                return RequestAsync(new MessageOfTheDayAction(motd.Collective, motd.Message), action =>
                {
                    actionCenter.ConfirmMessageOfTheDay(action.Collective, action.Message);
                    return Task.FromResult(true);
                });
            default:
                // No action is shown for an unknown consumable; it is only logged.
                Log.Warn($"'{consumable.GetType().Name}' is not supported.");
                return Task.CompletedTask;
        }
    }

    private Task RequestOtpAsync(RemedyOtp remedy)
    {
        // When the remedy names a provider other than the session's, the provider is fetched from
        // the controller.
        var provider = ProviderOf(remedy.RemedyProperties);
        // Without a seed no action is shown and the remedy is only logged.
        if (!controllerApi.InitializeOtpSeed(provider, remedy.RemedyProperties.ProviderId, out var seed))
        {
            Log.Warn($"No one-time password can be asked for '{remedy.RemedyProperties}'.");
            return Task.CompletedTask;
        }
        // The seed decides what the UI asks for: a SecretOtp adds the secret to enrol, a PushOtp
        // asks for push approval, a FIDO2Otp for the security key, and a RadiusChallenge or NoSeed
        // for a plain code.
        var action = new OtpAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId)
        {
            Secret = (seed as SecretOtp)?.Secret,
            Push = seed is PushOtp,
            Fido2 = seed is FIDO2Otp
        };
        return RequestAsync(action, answered => AnswerAsync(answered, () =>
        {
            // With a FIDO2 seed the typed text is the PIN, and the key's response becomes Otp. For
            // example, PushOtp(sendPassword: true, timeout: 30) gives Push true, SendPassword
            // true, Timeout 30, FIDO2 false and no State; a RadiusChallenge passes its State and
            // its timeout.
            var information = new OtpRequestInformation
            {
                RemedyProperties = remedy.RemedyProperties, Otp = (seed as FIDO2Otp)?.Respond(provider.Name, answered.Otp) ?? answered.Otp, State = (seed as RadiusChallenge)?.State, Push = seed is PushOtp,
                SendPassword = (seed as PushOtp)?.SendPassword ?? false, FIDO2 = seed is FIDO2Otp, Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0
            };
            // The cancel check always answers false. An ErrorMessageException from validation is
            // put on the action by AnswerAsync, and the action stays for another try.
            return controllerApi.ValidateOtpAsync(provider, information, () => false);
        }));
    }

    /// <summary>
    /// A renewed sign-in that asks for a second factor: the answer completes the sign-in. A refused code is
    /// shown again; as at sign-in, a controller that can't be reached fails over and any other failure ends it.
    /// </summary>
    private Task RequestRenewalMfaAsync(RenewalMfaConsumable mfa)
    {
        IOtpSeed seed;
        try
        {
            // If no seed can be set up, the renewal can't go on: authentication is reported as
            // expired and no action is shown.
            seed = controllerApi.InitializeOnBoardingOtpSeed(identityProvider);
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"The second factor can't be asked for: {e.Message}");
            mfa.OnAuthenticationExpired();
            return Task.CompletedTask;
        }
        // With no id, remedy or group, UserAction gives the action a new GUID, and answering it
        // removes only this action.
        var action = new OtpAction(null, mfa.OtpMessage, null, null) { Secret = (seed as SecretOtp)?.Secret, Push = seed is PushOtp, Fido2 = seed is FIDO2Otp };
        return RequestAsync(action, async answered =>
        {
            try
            {
                // AnswerAsync turns an ErrorMessageException, such as a failed FIDO2 response,
                // into false, so the action comes back; other exceptions reach the catches below.
                return await AnswerAsync(answered, async () =>
                {
                    var otp = (seed as FIDO2Otp)?.Respond(identityProvider.Name, answered.Otp) ?? answered.Otp;
                    var response = await controllerApi.ValidateOnBoardingOtpAsync(identityProvider, seed, otp, () => false).ConfigureAwait(false);
                    await mfa.OnNewClaimsToken(response).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                Log.Error($"The second factor did not reach the controller: {e.Message}");
                await mfa.OnCollectiveFailover().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"The second factor failed: {e.Message}");
                mfa.OnFailure();
            }
            // Reached only after a failure has been handed on, so the action is removed rather
            // than shown again.
            return true;
        });
    }

    /// <summary>A refused answer is shown on the action for another try.</summary>
    private static async Task<bool> AnswerAsync(ProcessingAction action, Func<Task> answerAsync)
    {
        // The earlier error is cleared first, so a retry never shows a stale message.
        action.RemoveErrorMessage();
        try
        {
            await answerAsync().ConfigureAwait(false);
            return true;
        }
        catch (ErrorMessageException e)
        {
            // Only ErrorMessageException becomes a shown error; other exceptions reach the caller
            // once the finally block has run.
            action.ErrorMessage = e.ErrorMessage;
            return false;
        }
        finally
        {
            // Processing, set by SubmitWithProcessingAsync, is cleared on every outcome, so the UI
            // leaves its busy state.
            action.Processing = false;
        }
    }

    /// <summary>
    /// A renewal in the browser also shows the user an action that sends the sign-in link again; it goes
    /// when the renewal is done.
    /// </summary>
    private async Task RenewTokenAsync(TokenRenewalConsumable renewal)
    {
        // RunContinuationsAsynchronously keeps code that awaits TokenRenewalResultAsync from
        // running inside the callback. The local copy lets the callback complete this renewal's
        // source even after a later renewal replaces the field.
        var tokenRenewal = _tokenRenewal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The browser action exists only when both the handler and the session's provider are
        // SAML.
        var browser = _providerHandler is SamlHandler && identityProvider is SamlProvider ? new ExternalLoginAction { LoginInProgress = true } : null;
        // On completion, OnRenewed runs first, then waiters are released, then the browser action
        // is removed.
        await _providerHandler.RenewTokenAsync(async () =>
        {
            renewal.OnRenewed();
            tokenRenewal.TrySetResult();
            if (browser != null)
            {
                await actionCenter.RemoveRequestAsync(browser, true).ConfigureAwait(false);
            }
        }, null, false, false).ConfigureAwait(false);
        if (browser != null)
        {
            // Submitting the browser action sends the SAML sign-in again for the UI instance that
            // the action names.
            browser.OnUserInputAsync += () =>
            {
                ((SamlHandler)_providerHandler).Retry((SamlProvider)identityProvider, browser.LiveAppInstance);
                return Task.CompletedTask;
            };
            await actionCenter.RequestNewInputAsync(browser).ConfigureAwait(false);
        }
    }

    public async Task RemoveRequestsAsync(Type actionType)
    {
        // IsInstanceOfType also matches subclasses, so a base type removes every pending action
        // derived from it.
        foreach (var action in actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            await actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
        }
    }

    public Task ProcessAsync() => Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // The UserAction base type matches every pending action of that kind, so disposing removes
        // them all from the action center.
        await RemoveRequestsAsync(typeof(Ui.ProviderActions.UserAction)).ConfigureAwait(false);
    }

    private async Task ReplaceAsync<T>(T action, Func<T, Task<bool>> answerAsync) where T : Ui.ProviderActions.UserAction
    {
        // Pending actions of the same type, subclasses included, go first, so the new action
        // replaces those still waiting.
        await RemoveRequestsAsync(typeof(T)).ConfigureAwait(false);
        await RequestAsync(action, answerAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the action until an answer is accepted; an accepted answer also removes the other actions of
    /// its group, a refused one is shown again with its error, and cancelling removes the action.
    /// </summary>
    private Task RequestAsync<T>(T action, Func<T, Task<bool>> answerAsync) where T : Ui.ProviderActions.UserAction
    {
        // The handlers are attached before the action is requested, so the first submit already
        // reaches them.
        action.OnUserInputAsync += async () =>
        {
            if (await answerAsync(action).ConfigureAwait(false))
            {
                await RemoveAnsweredAsync(action).ConfigureAwait(false);
            }
            else
            {
                // A refused answer requests the same action again, so the UI can show the error
                // set on it.
                await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
            }
        };
        // Cancelling removes only this action, not the others in its group.
        action.OnCancelAsync += () => actionCenter.RemoveRequestAsync(action, true);
        return actionCenter.RequestNewInputAsync(action);
    }

    private async Task RemoveAnsweredAsync(Ui.ProviderActions.UserAction action)
    {
        // A null GroupId matches only the action itself; without the null check every ungrouped
        // pending action would match and be removed.
        var answered = actionCenter.GetPendingConsumerActions().OfType<Ui.ProviderActions.UserAction>()
            .Where(pending => pending == action || (action.GroupId != null && pending.GroupId == action.GroupId));
        foreach (var pending in answered)
        {
            await actionCenter.RemoveRequestAsync(pending, true).ConfigureAwait(false);
        }
    }

    /// <summary>The password as the remedy's identity provider takes it: typed, from the browser, or signed by the certificate.</summary>
    private Task RequestEnterPasswordAsync(RemedyEnterPassword remedy)
    {
        // A CertificateProvider with no SecureCertificate falls through to the default case.
        switch (ProviderOf(remedy.RemedyProperties))
        {
            case SamlProvider samlProvider:
                return RequestExternalPasswordAsync(remedy, samlProvider);
            case CertificateProvider { SecureCertificate: { } certificate }:
                return RequestCertificatePasswordAsync(remedy, certificate);
            case CredentialProvider:
                // The action is not passed here, so a refused password sets no error and the form
                // simply comes back.
                return RequestAsync(new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId),
                    action => Task.FromResult(ValidateEnterPassword(new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties, Password = action.Password })));
            default:
                Log.Warn($"No password can be asked for '{remedy.RemedyProperties}'.");
                return Task.CompletedTask;
        }
    }

    /// <summary>The certificate signs the claim; a PIN that is not cached is asked for.</summary>
    private Task RequestCertificatePasswordAsync(RemedyEnterPassword remedy, SecureCertificate certificate)
    {
        // The signed text is the claim suffix, a colon and the current Unix time in seconds; a
        // suffix "vpn" signs "vpn:" followed by those seconds.
        SignedData Sign() => certificate.Sign($"{remedy.RemedyProperties.ClaimSuffix}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        bool Validate(SignedData signedData) => ValidateEnterPassword(new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties, SignedData = signedData });
        // The PIN is asked for only when one is needed and none is cached; once cached, later
        // remedies sign at once.
        if (certificate.NeedsPin && certificate.Pin == null)
        {
            return RequestAsync(new EnterPasswordCertificatePinAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, pin =>
            {
                certificate.Pin = new NetworkCredential("", pin).SecurePassword;
                return Sign();
            }, remedy.GroupId), action =>
            {
                try
                {
                    return Task.FromResult(Validate(action.CreateSignedDataFunction(action.Pin)));
                }
                catch (CryptographicException)
                {
                    // A signing failure drops the cached PIN and refuses the answer, so the PIN
                    // action comes back for a new PIN.
                    certificate.RemoveCertificatePin();
                    return Task.FromResult(false);
                }
            });
        }
        return RequestAsync(new EnterPasswordCertificateAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, Sign, remedy.GroupId),
            action => Task.FromResult(Validate(action.CreateSignedDataFunction())));
    }

    /// <summary>The password of a browser sign-in: the action is answered when the identity provider's response comes back.</summary>
    private Task RequestExternalPasswordAsync(RemedyEnterPassword remedy, SamlProvider provider)
    {
        var action = new EnterPasswordExternalAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, provider.Name, remedy.GroupId);
        // A separate handler is used here, so the kept session handler is left alone.
        var handler = new ProviderHandlerFactory(actionCenter).CreateProviderHandler(provider);
        return RequestAsync(action, async _ =>
        {
            await handler.RenewTokenAsync(async () =>
            {
                var information = new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties, SamlToken = provider.Token };
                // The token is discarded as soon as it is read, so it is sent only with this
                // answer.
                provider.DiscardToken();
                if (ValidateEnterPassword(information))
                {
                    // Success removes the action and its group from inside the callback.
                    await RemoveAnsweredAsync(action).ConfigureAwait(false);
                }
            }, null, false, false).ConfigureAwait(false);
            // Always false, so the action is shown again while the browser sign-in runs; it is
            // removed only by the callback above.
            return false;
        });
    }

    /// <summary>The refusal's error is shown on an action that has a field for it.</summary>
    private bool ValidateEnterPassword(EnterPasswordInfo info, ProcessingAction action = null)
    {
        if (controllerApi.ValidateEnterPassword(info, out var errorMessage))
        {
            return true;
        }
        Log.Warn($"The answer to '{info.RemedyProperties}' was not accepted: {errorMessage}");
        // With no action, a refusal is only logged.
        action?.ErrorMessage = errorMessage;
        return false;
    }

    /// <summary>The session's identity provider when the remedy names it, else the one the controller names.</summary>
    private IdentityProvider ProviderOf(RemedyProperties remedyProperties)
    {
        // When the session has no identity provider the comparison is false, and the provider is
        // always fetched from the controller.
        return remedyProperties.ProviderId == identityProvider?.Id
            ? identityProvider
            : IdentityProvider.CreateDefaultProviderFromContract(controllerApi.FetchIdentityProviderById(remedyProperties.ProviderId));
    }
}
