using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The security-key (FIDO2) steps: this client has no security key step yet, so the calls are refused.

public class LoginMfaFido2ContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => throw new NotSupportedException(Fido2.NoSecurityKey);
}

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => throw new NotSupportedException(Fido2.NoSecurityKey);
}

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => throw new NotSupportedException(Fido2.NoSecurityKey);
}

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => throw new NotSupportedException(Fido2.NoSecurityKey);
}

internal static class Fido2
{
    public const string NoSecurityKey = "No security key step is available on this client.";
}
