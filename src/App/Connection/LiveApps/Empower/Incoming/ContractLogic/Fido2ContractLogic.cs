/*
 * Four handlers answer the security-key step by finding the pending one-time-password action,
 * setting its Otp and submitting it. The sign-in variants take the first OnBoardingOtpLoginAction
 * by type and submit with links. The respond variants take the OtpAction whose Id equals the
 * contract's and submit with processing. The PIN variants copy the contract's PIN into Otp, and
 * the others set it to null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The security-key (FIDO2) steps: the key answers the controller's challenge, with the key's PIN when it asks for one.

public class LoginMfaFido2ContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<OnBoardingOtpLoginAction>(statusProvider);
        // Otp is overwritten with null so a code left from an earlier attempt is not submitted
        // with the key's answer.
        action.Otp = null;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<OnBoardingOtpLoginAction>(statusProvider);
        action.Otp = Contract.Pin;
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // With byId true, an Id that matches no pending OtpAction makes Pending throw
        // InvalidOperationException; no other OTP action is answered instead.
        var action = Pending<OtpAction>(statusProvider, Contract.Id, true);
        action.Otp = null;
        await action.SubmitWithProcessingAsync().ConfigureAwait(false);
        return null;
    }
}

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = Pending<OtpAction>(statusProvider, Contract.Id, true);
        action.Otp = Contract.Pin;
        await action.SubmitWithProcessingAsync().ConfigureAwait(false);
        return null;
    }
}
