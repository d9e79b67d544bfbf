/*
 * Handlers for profile and settings calls mostly pass the contract's value to one StatusProvider
 * or SetupLogic method and return null. A few return data for the UI. The link check gives valid
 * and error, and the update start gives succeeded and an error text. The approval check and the
 * entitlements are returned as they come. SetMimeUrlContractLogic first decides whether a link is
 * a browser sign-in answer to relay to a local listener or a profile link to add.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's calls on profiles and settings.

public class SetProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SwitchProfile(Contract.Profile);
        return Done();
    }
}

public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // Unlike SetProfileContractLogic, removal is awaited, so a failure reaches the caller.
        await statusProvider.RemoveProfileAsync(Contract.Profile).ConfigureAwait(false);
        return null;
    }
}

/// <summary>
/// A profile link typed in or opened with the client: the profile is added, or selected when it is
/// there. A browser sign-in's answer opened with the client goes to the sign-in waiting for it on this
/// machine.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The relay needs all four: an absolute URI, a loopback host, the plain http scheme and a
        // SAMLResponse query parameter. An https loopback link, or one without the parameter, is
        // handled as a profile link below.
        if (Uri.TryCreate(Contract.Url, UriKind.Absolute, out var uri) && uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp
            && System.Web.HttpUtility.ParseQueryString(uri.Query)["SAMLResponse"] != null)
        {
            // The client lives for this one request and is disposed when the method returns; a
            // non-success status throws.
            using var client = new HttpClient();
            (await client.GetAsync(uri).ConfigureAwait(false)).EnsureSuccessStatusCode();
            // A relayed answer neither adds a profile nor touches the auto-login flag.
            return null;
        }
        // AutoLogin only ever sets the flag; a false value leaves it as it was.
        if (Contract.AutoLogin)
        {
            statusProvider.ShouldAutoLogin = true;
        }
        await statusProvider.SetupLogic.AddProfileAsync(Contract.Url).ConfigureAwait(false);
        return null;
    }
}

/// <summary>Whether the link names a controller whose CA matches, and the error when not.</summary>
public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var error = await statusProvider.SetupLogic.ValidateProfileLinkAsync(Contract.Url).ConfigureAwait(false);
        // A null error yields valid true and error null; any error yields valid false with the
        // error itself.
        return new { valid = error == null, error };
    }
}

public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return Done();
    }
}

/// <summary>The fallback session gives way: the group is chosen again, its members all taken for reachable.</summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The reset comes before the refresh, so the refresh sees no member of the group marked
        // unavailable.
        statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.SetupLogic.RefreshSelectedProfile();
        return Done();
    }
}

/// <summary>The user stays with the fallback: nothing changes.</summary>
public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => Done();
}

public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The update action is found by type, not by the contract's Id; with none pending, Pending
        // throws.
        await Pending<ProfileConfigurationUpdateAction>(statusProvider).SubmitAsync().ConfigureAwait(false);
        return null;
    }
}

public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogic<SetAutoStartContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return Done();
    }
}

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogic<SetAutoSamlContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return Done();
    }
}

public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogic<SetPinCachingContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetPinCaching(Contract.PinCaching);
        return Done();
    }
}

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogic<SetLocaleContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        return Done();
    }
}

/// <summary>The user approved the client; the approval is kept.</summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogic<VerifyUserApprovalContract>(contract)
{
    /// <summary>
    /// The result of the check goes to the UI as it is.
    /// </summary>
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => Task.FromResult<object>(statusProvider.VerifyUserApproval());
}

/// <summary>The contract carries no client version, so none is passed on.</summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogic<SetSystemInformationContract>(contract)
{
    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The third argument is null because the contract has no field for it.
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, null, Contract.DeviceId, Contract.Browser, Contract.Host);
        return Done();
    }
}

public class RespondClientUpdateContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var (succeeded, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        // Only the error's Message text is sent; it is null when no error came back.
        return new { succeeded, errorMessage = errorMessage?.Message };
    }
}

public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    /// <summary>
    /// The entitlements go to the UI exactly as SessionDetailsHandler returns them.
    /// </summary>
    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        Task.FromResult(statusProvider.SessionDetailsHandler.GetEntitlementsContracts());
}
