/*
 * These are plain property bags that the UI's calls are read into, one per call shape.
 * RespondGenericContract carries the Id that the handlers match against a pending action's Id, and
 * its subclasses add the single value an answer needs. The other contracts carry no Id, so their
 * handlers find actions by type or call StatusProvider directly.
 */
using Shared.Client.App.Connection.LiveApps.Empower.View;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

// The arguments of the UI's calls, as EmpowerRpcService hands them to the contract logic.

public class EmptyContract;

public class RespondGenericContract
{
    /// <summary>
    /// The Id is matched exactly against the pending action's Id; a null Id matches only an action
    /// whose Id is also null.
    /// </summary>
    public string Id { get; set; }
}

public class UserActionContract : RespondGenericContract;

public class MessageOfTheDayContract : RespondGenericContract;

public class AppTriggeredContract : RespondGenericContract;

public class AppCancelledContract : RespondGenericContract;

public class RespondReasonContract : RespondGenericContract
{
    public string Reason { get; set; }
}

public class RespondCredentialsContract : RespondGenericContract
{
    public string Password { get; set; }
}

public class RespondCertificatePinContract : RespondGenericContract
{
    public string Pin { get; set; }
}

public class RespondMfaContract : RespondGenericContract
{
    public string Pin { get; set; }
}

public class SetProfileContract
{
    public string Profile { get; set; }
}

public class SetAutoStartContract
{
    public bool AutoStart { get; set; }
}

public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}

public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}

public class VerifyUserApprovalContract;

public class UrlContract
{
    public string Url { get; set; }
    /// <summary>
    /// Only true changes anything: it turns automatic sign-in on before the profile is added.
    /// </summary>
    public bool AutoLogin { get; set; }
}

public class SetLocaleContract
{
    public string Locale { get; set; }
}

public class LoginCredentialsContract
{
    public string Username { get; set; }
    public string Password { get; set; }
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}

public class LoginSamlContract
{
    public bool SwitchUser { get; set; }
    public Guid? LiveAppInstance { get; set; }
}

public class LoginCertificateContract
{
    public string Thumbprint { get; set; }
    /// <summary>
    /// A null PIN is taken as an empty one.
    /// </summary>
    public string Pin { get; set; }
    /// <summary>
    /// When true, the PIN handler cancels the prompt and ignores Pin.
    /// </summary>
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}

public class LoginMfaCodeContract
{
    public string Pin { get; set; }
}

public class SetSystemInformationContract
{
    public string Locale { get; set; }
    public string Os { get; set; }
    public string DeviceId { get; set; }
    public BrowserInformation Browser { get; set; }
    public string Host { get; set; }
}
