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

    /// <summary>Adds the action, or tells that it changed.</summary>
    Task RequestNewInputAsync(IAction action);
    Task RemoveRequestAsync(IAction action, bool notify);
    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);
    void ConfirmMessageOfTheDay(string collective, string message);
    void SendSamlLink(string url, Guid? liveAppInstance);
    Task CleanUpAsync();
}
