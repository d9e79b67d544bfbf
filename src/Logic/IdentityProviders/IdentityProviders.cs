using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>An identity provider of the collective, and the sign-in request it makes.</summary>
public abstract class IdentityProvider
{
    public Guid Id { get; init; }
    public string Name { get; init; }

    /// <summary>A renewed sign-in needs the user; otherwise the stored sign-in is sent again.</summary>
    public virtual bool RequireUiAction => false;

    public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);

    /// <summary>Forgets the provider's one-time sign-in token (such as a SAML response); removeStored also drops what it stored.</summary>
    public virtual void DiscardToken(bool removeStored = false)
    {
    }

    protected T Fill<T>(T contract, DeviceInfo deviceInfo) where T : LoginContract
    {
        contract.ProviderName = Name;
        contract.DeviceId = deviceInfo?.DeviceId;
        contract.Hostname = deviceInfo?.Hostname;
        return contract;
    }

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract) => contract.Type switch
    {
        "Credentials" => new CredentialProvider { Id = contract.Id, Name = contract.Name },
        "Saml" => new SamlProvider { Id = contract.Id, Name = contract.Name, RedirectUrl = contract.RedirectUrl },
        "Certificate" => new CertificateProvider { Id = contract.Id, Name = contract.Name },
        _ => throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider)
    };

    public override string ToString() => $"{GetType().Name} '{Name}'";
}

/// <summary>Signs in with a username and password.</summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public Credentials Credentials { get; set; }

    /// <summary>The credentials sign in again without asking.</summary>
    public bool RememberMe { get; set; }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) =>
        Fill(new CredentialsLoginContract { Username = Credentials?.Username, Password = Credentials?.Password }, deviceInfo);
}

/// <summary>Signs in through the browser; the identity provider's response is sent to the controller.</summary>
public class SamlProvider : IdentityProvider
{
    public string RedirectUrl { get; set; }

    /// <summary>The identity provider's response; empty until the user signed in in the browser.</summary>
    public string Token { get; set; }

    /// <summary>The user, when the controller named it for an on-boarding.</summary>
    public string Username { get; set; }

    public override bool RequireUiAction => true;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) =>
        Fill(new SamlLoginContract { SamlResponse = Token }, deviceInfo);

    public override void DiscardToken(bool removeStored = false)
    {
        Token = null;
    }
}

/// <summary>Signs in with a client certificate: it signs this device's id and the time.</summary>
public class CertificateProvider : IdentityProvider
{
    public SecureCertificate SecureCertificate { get; set; }

    /// <summary>A key whose PIN is not cached needs the user to sign again.</summary>
    public override bool RequireUiAction => SecureCertificate is not { NeedsPin: false } && SecureCertificate?.Pin == null;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) =>
        Fill(new CertificateLoginContract { SignedData = SecureCertificate?.Sign($"{deviceInfo?.DeviceId}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}") }, deviceInfo);
}
