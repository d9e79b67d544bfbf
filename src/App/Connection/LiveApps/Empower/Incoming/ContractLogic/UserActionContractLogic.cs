/*
 * Each handler answers the pending user action whose Id equals the contract's, found through
 * Pending with byId true. A stale or unknown Id therefore throws InvalidOperationException rather
 * than answering another action of the same type. Most handlers only submit or cancel the action;
 * others first copy a reason, password or PIN from the contract. OTP and reason answers submit
 * with processing, and the rest call SubmitAsync or CancelAsync. AppTriggeredContractLogic instead
 * looks the app up in the shortcut store and reports the launch through the action center.
 */
using System.Net;
using System.Text;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's answers to the user actions, each found by its id.

public class RespondMotdContractLogic(MessageOfTheDayContract contract) : ContractLogic<MessageOfTheDayContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The message is acknowledged by a plain submit; the Id picks which of several pending
        // messages is meant.
        await Pending<MessageOfTheDayAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // An unsupported shortcut is acknowledged like a message, by a plain submit of the action
        // with that Id.
        await Pending<UnsupportedShortcutAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondMessageContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        await Pending<DisplayMessageAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The user takes up the action.</summary>
public class ActivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // OfType includes derived types, so the Id may name any action deriving from UserAction.
        await Pending<UserAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The user puts the action away.</summary>
public class DeactivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // This uses the same lookup as activation, but the action is cancelled instead of
        // submitted.
        await Pending<UserAction>(statusProvider, Contract.Id, true).CancelAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondReasonContractLogic(RespondReasonContract contract) : ContractLogic<RespondReasonContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<ReasonAction>(statusProvider, Contract.Id, true);
        // The reason is copied as given, null included.
        action.Reason = Contract.Reason;
        await action.SubmitWithProcessingAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The password that renews the sign-in.</summary>
public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<CredentialsLoginAction>(statusProvider, Contract.Id, true);
        // Here a null password becomes an empty byte array, unlike the sign-in form where it stays
        // null; "abc" becomes three bytes.
        action.Password = new SecureBytes(Encoding.UTF8.GetBytes(Contract.Password ?? ""));
        // A renewal is submitted with a plain SubmitAsync, not with links as on the sign-in form.
        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The certificate renewal submits the pending certificate action as it is, with no
        // thumbprint or PIN set here.
        await Pending<CertificateLoginAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<CertificateLoginAction>(statusProvider, Contract.Id, true);
        // A null PIN becomes an empty SecureString, as on the sign-in PIN step.
        action.Pin = new NetworkCredential("", Contract.Pin ?? "").SecurePassword;
        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>Renews the sign-in in the browser; the link goes to the UI.</summary>
public class RespondRenewExternalContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        await Pending<ExternalLoginAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The one-time password a remedy or a renewed sign-in asks for.</summary>
public class RespondMfaContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<OtpAction>(statusProvider, Contract.Id, true);
        // The code is set as a plain string; the same OtpAction takes the FIDO2 PIN in
        // RespondMfaFido2PinContractLogic.
        action.Otp = Contract.Pin;
        await action.SubmitWithProcessingAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>Asks for the push approval a remedy or a renewed sign-in waits for.</summary>
public class RespondMfaPushContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // No code is set; the action is submitted with whatever Otp it already holds.
        await Pending<OtpAction>(statusProvider, Contract.Id, true).SubmitWithProcessingAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<EnterPasswordCredentialsAction>(statusProvider, Contract.Id, true);
        // This action takes the password as a plain string, null included, not as SecureBytes.
        action.Password = Contract.Password;
        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The certificate signs for the password.</summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        await Pending<EnterPasswordCertificateAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<EnterPasswordCertificatePinAction>(statusProvider, Contract.Id, true);
        // The PIN is copied as a plain string, null included.
        action.Pin = Contract.Pin;
        await action.SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>The password is given in the browser; the link goes to the UI.</summary>
public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        await Pending<EnterPasswordExternalAction>(statusProvider, Contract.Id, true).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

/// <summary>One step back: a sign-in step goes back to the sign-in form, another action is put away.</summary>
public class RespondUserActionBackLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<UserAction>(statusProvider, Contract.Id, true);
        // The pattern match decides: a LoginAction is submitted with goToLogin set, and any other
        // UserAction is cancelled.
        await (action is LoginAction loginAction ? loginAction.SubmitWithLinksAsync(goToLogin: true) : action.CancelAsync()).ConfigureAwait(false);
        return null;
    }
}

/// <summary>The user opened an app shortcut, by the app's id: the UI is sent its address.</summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogic<AppTriggeredContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The shortcut groups are flattened and the first app whose key equals the Id wins. With
        // no match, FirstOrDefault gives a default pair whose Value is null, so app is null.
        var app = statusProvider.AppShortcutStore.Apps.Values.SelectMany(apps => apps)
            .FirstOrDefault(app => app.Key == Contract.Id).Value;
        // uri is the url property's string, or null when the app, its properties or that key is
        // missing; == true turns the null from the ?. chain into false.
        var uri = app?.Properties?.TryGetValue("url", out var url) == true ? url.GetString() : null;
        if (uri != null)
        {
            // Without an action center, nothing is sent.
            statusProvider.ActionCenter?.SendWeblink(uri);
        }
        // The launch is reported even without a link, with false as its third argument; with no
        // action center, a completed task is awaited instead.
        await (statusProvider.ActionCenter?.AppShortcutLaunchedAsync(uri, Contract.Id, uri != null) ?? Task.CompletedTask).ConfigureAwait(false);
        return null;
    }
}

/// <summary>The user did not open the app after all; nothing is to be done.</summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogic<AppCancelledContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => Done();
}
