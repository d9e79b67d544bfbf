/*
 * Keeps one session's pending user actions in a lock-guarded list and raises
 * OnPendingConsumerActionsUpdatedAsync when they are added, removed or cleared. The other methods
 * only forward UI events to their subscribers. Any update of AppShortcutStore is passed on as
 * OnSendCurrentState.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>Holds the pending requests to the user of one session and tells the UI when they change.</summary>
public class ActionCenter : IActionCenter
{
    private readonly List<IAction> _pendingActions = new();

    public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    public event Action<string, string> OnMessageOfTheDayConfirmed;
    public event Action<string, Guid?> OnSendSamlLink;
    public event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;
    public event Action<string> OnSendWeblink;
    public event Action OnSendCurrentState;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public ActionCenter()
    {
        AppShortcutStore.OnUpdated += () => OnSendCurrentState?.Invoke();
    }

    public Task RequestNewInputAsync(IAction action)
    {
        lock (_pendingActions)
        {
            // An action already pending is not added a second time, but subscribers are still
            // notified.
            if (!_pendingActions.Contains(action))
            {
                _pendingActions.Add(action);
            }
        }
        // The event is raised after the lock is released.
        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }

    public Task RemoveRequestAsync(IAction action, bool notify)
    {
        bool removed;
        lock (_pendingActions)
        {
            removed = _pendingActions.Remove(action);
        }
        // Notifies only when the action was pending and notify is set.
        return removed && notify ? AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync) : Task.CompletedTask;
    }

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_pendingActions)
        {
            // Returns a copy, so callers can iterate over it while the list changes.
            return _pendingActions.ToList();
        }
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_pendingActions)
        {
            // Searches only user actions, and the first one with a matching Id wins.
            return _pendingActions.OfType<IUserAction>().FirstOrDefault(action => action.Id == id);
        }
    }

    public void ConfirmMessageOfTheDay(string collective, string message)
    {
        OnMessageOfTheDayConfirmed?.Invoke(collective, message);
    }

    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    public Task AppShortcutLaunchedAsync(string uri, string source, bool succeeded) =>
        OnAppShortcutLaunchedAsync?.Invoke(uri, source, succeeded) ?? Task.CompletedTask;

    public Task CleanUpAsync()
    {
        lock (_pendingActions)
        {
            _pendingActions.Clear();
        }
        // Notifies even when nothing was pending.
        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }
}
