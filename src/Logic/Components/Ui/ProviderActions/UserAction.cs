using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>A request to the user: the UI shows it by its type and answers it by its id.</summary>
public abstract class UserAction : IUserAction
{
    protected UserAction() : this(Guid.NewGuid().ToString(), null, null, null, isError: false)
    {
    }

    protected UserAction(string id, string message, string provider, string groupId, bool isError)
    {
        Id = id ?? Guid.NewGuid().ToString();
        Message = message;
        Provider = provider;
        GroupId = groupId;
        IsError = isError;
    }

    public string Id { get; }
    public string Message { get; }
    public string Provider { get; }

    /// <summary>Actions of one group are alternatives: answering one answers them all.</summary>
    public string GroupId { get; }
    public bool IsError { get; }

    /// <summary>The class name in camel case without its "Action" ending, as "credentialsLogin".</summary>
    public virtual string Type => char.ToLowerInvariant(GetType().Name[0]) + GetType().Name[1..^"Action".Length];

    public event Func<Task> OnUserInputAsync;
    public event Func<Task> OnCancelAsync;

    public Task SubmitAsync() => AsyncEvent.InvokeAsync(OnUserInputAsync);

    public Task CancelAsync() => AsyncEvent.InvokeAsync(OnCancelAsync);
}

/// <summary>An action that shows a busy state while its answer is processed, and an error when it fails.</summary>
public abstract class ProcessingAction : UserAction
{
    protected ProcessingAction()
    {
    }

    protected ProcessingAction(string id, string message, string provider, string groupId, bool isError)
        : base(id, message, provider, groupId, isError)
    {
    }

    public bool Processing { get; set; }
    public ErrorMessage ErrorMessage { get; set; }
    public ErrorMessage LogoutErrorMessage { get; set; }

    public void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    public Task SubmitWithProcessingAsync()
    {
        Processing = true;
        return SubmitAsync();
    }
}

/// <summary>A sign-in form.</summary>
public interface ILoginAction : IUserAction
{
    ErrorMessage ErrorMessage { get; set; }
    ErrorMessage LogoutErrorMessage { get; set; }
    bool GoToLogin { get; }
    bool Authenticating { get; set; }
    void RemoveErrorMessage();
    Task ServiceResponseAsync(IConfiguratorManager configurationManager);
    Task PlapResponseAsync(IConfiguratorManager configurationManager);
}
