/*
 * Each handler answers one sign-in call: it takes the first pending login action of the needed
 * type through Pending, copies the contract's values into it and submits it with links. When no
 * action of that type is pending, Pending throws InvalidOperationException, which
 * EmpowerIncomingContractLogic logs and passes on. Cancelling a certificate PIN, removing a
 * sign-in error and cancelling automatic sign-in change state without a submit and push it to the
 * UI with SendCurrentState. Every handler returns null.
 */
using System.Net;
using System.Text;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's answers to the pending sign-in form.

/// <summary>
/// Fills the credentials form and signs in. The crypto key would protect credentials a UI keeps for
/// the user; this client keeps them in its secure storage.
/// </summary>
public class LoginCredentialsContractLogic : ContractLogic<LoginCredentialsContract>
{
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<CredentialsLoginAction>(statusProvider);
        action.Username = Contract.Username;
        // A null password stays null rather than becoming empty; any other is UTF-8 encoded, so
        // "pé" becomes three bytes, one for p and two for é.
        action.Password = Contract.Password == null ? null : new SecureBytes(Encoding.UTF8.GetBytes(Contract.Password));
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>Starts the browser sign-in; its link goes to the UI that asked.</summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : ContractLogic<LoginSamlContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<ExternalLoginAction>(statusProvider);
        action.SwitchUser = Contract.SwitchUser;
        // LiveAppInstance is nullable and is passed through unchanged.
        action.LiveAppInstance = Contract.LiveAppInstance;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

public class LoginCertificateContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<CertificateLoginAction>(statusProvider);
        action.SetCertificateThumbprint(Contract.Thumbprint);
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The certificate's PIN, kept when PIN caching is on; a cancel closes the PIN prompt.</summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<CertificateLoginAction>(statusProvider);
        // The cancel path returns before the PIN is set and without a submit, so the state is sent
        // here for the UI to close the prompt.
        if (Contract.CancelPin)
        {
            action.SetCancelPin();
            statusProvider.SendCurrentState();
            return null;
        }
        // NetworkCredential turns the plain string into a SecureString; a null PIN becomes an
        // empty one, and the empty user name plays no part.
        action.Pin = new NetworkCredential("", Contract.Pin ?? "").SecurePassword;
        // Whether the PIN is cached comes from the app settings, not from the contract.
        action.UsePinCaching = statusProvider.AppSettings.PinCaching;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The certificates are read again.</summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<CertificateLoginAction>(statusProvider);
        action.Refresh = true;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<OnBoardingOtpLoginAction>(statusProvider);
        // The typed code goes into the same action that the FIDO2 PIN step fills.
        action.Otp = Contract.Pin;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>Asks the controller to push an approval to the user's device.</summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The action is submitted with Otp left as it is; no code is asked for here.
        await Pending<OnBoardingOtpLoginAction>(statusProvider).SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // When no login action is pending, the error removal is skipped, yet the state is still
        // sent.
        statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
        statusProvider.SendCurrentState();
        return Done();
    }
}

/// <summary>No automatic sign-in now; one that is running stops.</summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The flag is cleared first and in every case, so no later sign-in starts on its own even
        // when none is running now.
        statusProvider.ShouldAutoLogin = false;
        // Only the first login action marked as auto-login ongoing is cancelled; other pending
        // actions stay.
        if (statusProvider.GetPendingConsumerActions().OfType<AuthenticationLoginAction>().FirstOrDefault(action => action.AutoLoginOngoing) is { } action)
        {
            // The mark is cleared before CancelAsync is awaited, so it is already off if the
            // cancel throws.
            action.AutoLoginOngoing = false;
            await action.CancelAsync().ConfigureAwait(false);
        }
        statusProvider.SendCurrentState();
        return null;
    }
}

public class CancelLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // With no pending login action nothing happens, and, unlike RemoveLoginErrorContractLogic,
        // no state is sent.
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is { } action)
        {
            await action.CancelAsync().ConfigureAwait(false);
        }
        return null;
    }
}
