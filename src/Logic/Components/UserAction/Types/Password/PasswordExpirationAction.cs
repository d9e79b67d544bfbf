namespace Shared.Client.Logic.Components.UserAction.Types.Password;

/// <summary>The user's password expires soon; the user acknowledges it.</summary>
public class PasswordExpirationAction(string message, DateTime expires)
    : Ui.ProviderActions.UserAction("password-expiration", message, null, null, isError: false)
{
    public DateTime Expires { get; } = expires;
}
