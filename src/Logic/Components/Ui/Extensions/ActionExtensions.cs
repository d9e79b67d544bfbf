/*
 * Helpers over login actions: setting the auto-login flag, which only AuthenticationLoginAction
 * has, and finding the first login action in a list of pending actions.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is AuthenticationLoginAction authenticationLoginAction)
        {
            authenticationLoginAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }

    /// <summary>
    /// Null when the list holds no login action.
    /// </summary>
    public static ILoginAction FindFirstLoginAction(this List<IAction> actions) => actions.OfType<ILoginAction>().FirstOrDefault();
}
