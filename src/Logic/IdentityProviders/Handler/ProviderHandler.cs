using System.Text;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>The interactive sign-in with an identity provider, for a sign-in or a renewal.</summary>
public abstract class ProviderHandler
{
    /// <summary>
    /// Starts the sign-in and returns without waiting for it; when the user has signed in, the provider holds
    /// what it needs and onTokenReceived is called.
    /// </summary>
    public abstract Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);

    /// <summary>Drops the pending sign-in.</summary>
    public abstract void CleanUp();
}

/// <summary>Asks the user for the username and password again.</summary>
public class CredentialsHandler(CredentialProvider provider, IActionCenter actionCenter) : ProviderHandler
{
    private CredentialsLoginAction _action;

    public override Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        CleanUp();
        var action = _action = new CredentialsLoginAction { Username = provider.Credentials?.Username };
        action.OnUserInputAsync += async () =>
        {
            provider.Credentials = new Credentials(action.Username, action.Password == null ? null : Encoding.UTF8.GetString(action.Password.ToArray()));
            CleanUp();
            await onTokenReceived().ConfigureAwait(false);
        };
        action.OnCancelAsync += () =>
        {
            CleanUp();
            return Task.CompletedTask;
        };
        return actionCenter.RequestNewInputAsync(action);
    }

    public override void CleanUp()
    {
        if (Interlocked.Exchange(ref _action, null) is { } action)
        {
            actionCenter.RemoveRequestAsync(action, true).GetAwaiter().GetResult();
        }
    }
}

public class ProviderHandlerFactory(IActionCenter actionCenter)
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider) => provider switch
    {
        CredentialProvider credentialProvider => new CredentialsHandler(credentialProvider, actionCenter),
        _ => throw new NotSupportedException($"{provider} has no interactive sign-in.")
    };
}
