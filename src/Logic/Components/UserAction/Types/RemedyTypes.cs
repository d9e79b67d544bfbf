using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>Which claim a gateway's remedy asks for, and from which identity provider.</summary>
public class RemedyProperties(string claimSuffix, Guid providerId, string name)
{
    /// <summary>A provider id that is not a GUID gives Guid.Empty.</summary>
    public RemedyProperties(string claimSuffix, string providerId, string name)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, name)
    {
    }

    public string ClaimSuffix { get; } = claimSuffix;
    public Guid ProviderId { get; } = providerId;
    public string Name { get; } = name;

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
}

public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; init; }
    public string Otp { get; set; }
    public string State { get; init; }
    public bool SendPassword { get; init; }
    public bool Push { get; init; }
    public bool FIDO2 { get; init; }
    public int Timeout { get; init; }

    public override string ToString() => $"{RemedyProperties}, State: {State}, SendPassword: {SendPassword}, Push: {Push}, FIDO2: {FIDO2}, Timeout: {Timeout}";
}

public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; init; }
    public string SamlToken { get; init; }
    public string IdToken { get; init; }
    public SignedData SignedData { get; init; }
    public string Password { get; init; }

    public override string ToString() => $"{RemedyProperties}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
}

/// <summary>The sign-in flags the UI sends for stored and remembered credentials and for auto-login.</summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }
    bool UseStoredCredentials { get; set; }
    bool AutoLoginOngoing { get; set; }
}

/// <summary>The user is to sign in again through the identity provider; onRenewed follows a completed sign-in.</summary>
public class TokenRenewalConsumable(Action onRenewed) : Interfaces.IConsumable
{
    public Action OnRenewed { get; } = onRenewed;
}

/// <summary>A renewed sign-in asks for a second factor; the callbacks tell how it ended.</summary>
public class RenewalMfaConsumable(string otpMessage, Func<PostAuthenticationResponse, Task> onNewClaimsToken, Action onAuthenticationExpired,
    Action onFailure, Func<Task> onCollectiveFailover) : Interfaces.IConsumable
{
    public string OtpMessage { get; } = otpMessage;
    public Func<PostAuthenticationResponse, Task> OnNewClaimsToken { get; } = onNewClaimsToken;
    public Action OnAuthenticationExpired { get; } = onAuthenticationExpired;
    public Action OnFailure { get; } = onFailure;
    public Func<Task> OnCollectiveFailover { get; } = onCollectiveFailover;
}

/// <summary>A profile configuration the controller pushed; it is applied once the user confirms it.</summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : Interfaces.IConsumable
{
    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;
}

/// <summary>An application shortcut of the given source could not be launched.</summary>
public class UnsupportedShortcutConsumable(string source) : Interfaces.IConsumable
{
    public string Source { get; } = source;
}
