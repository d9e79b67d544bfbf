using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>Something pending for the user.</summary>
public interface IAction
{
    string Id { get; }
    string Type { get; }
}

/// <summary>A pending action the user answers or cancels.</summary>
public interface IUserAction : IAction
{
    event Func<Task> OnUserInputAsync;
    event Func<Task> OnCancelAsync;
    Task SubmitAsync();
    Task CancelAsync();
}

/// <summary>The pending requests to the user of one session.</summary>
public interface IActionCenter
{
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    event Action<string, string> OnMessageOfTheDayConfirmed;

    /// <summary>A sign-in link for the browser, for the UI instance that asked or for any.</summary>
    event Action<string, Guid?> OnSendSamlLink;

    /// <summary>The UI tried to open an app shortcut (uri, source, whether it opened).</summary>
    event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;
    event Action<string> OnSendWeblink;
    event Action OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }

    /// <summary>Adds the action, or tells that it changed.</summary>
    Task RequestNewInputAsync(IAction action);
    Task RemoveRequestAsync(IAction action, bool notify);
    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);
    void ConfirmMessageOfTheDay(string collective, string message);
    void SendSamlLink(string url, Guid? liveAppInstance);

    /// <summary>A link for the UI to open.</summary>
    void SendWeblink(string url);

    /// <summary>The UI opened an app shortcut, or could not.</summary>
    Task AppShortcutLaunchedAsync(string uri, string source, bool succeeded);
    Task CleanUpAsync();
}

/// <summary>Who shows the pending actions of the current session to the user.</summary>
public interface IActionCenterConsumer
{
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    event SamlLinkDelegate OnSendSamlLink;
    event WeblinkActivatedDelegate OnSendWeblink;
    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);
}
