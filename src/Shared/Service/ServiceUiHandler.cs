using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service;

/// <summary>
/// The service's answer to the sign-in the logic asks for: each pending sign-in form is answered
/// once from the configurator's stored configuration, and again only after the configuration changed,
/// so a refused sign-in waits for a new configuration instead of trying again at once.
/// </summary>
public class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly HashSet<IAction> _answered = new();

    /// <summary>The platform tools decide whether the logic runs; a headless service never pauses it itself.</summary>
    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync += AnswerAsync;
    }

    /// <summary>The connection status, and the sign-in's error when it was refused.</summary>
    public string Status =>
        _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.ErrorMessage is { } error
            ? $"{_statusProvider.ConnectionStatus} error {error.Message}"
            : _statusProvider.ConnectionStatus.ToString();

    public Task ConfigurationChangedAsync()
    {
        lock (_answered)
        {
            _answered.Clear();
        }
        return AnswerAsync();
    }

    private async Task AnswerAsync()
    {
        foreach (var action in _statusProvider.GetPendingConsumerActions().OfType<ILoginAction>())
        {
            lock (_answered)
            {
                if (!_answered.Add(action))
                {
                    continue;
                }
            }
            try
            {
                await action.ServiceResponseAsync(_configuratorManager).ConfigureAwait(false);
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Warn($"The service cannot sign in with '{action.Type}': {e.Message}");
            }
        }
    }

    public void Dispose()
    {
        _statusProvider.OnPendingConsumerActionsUpdatedAsync -= AnswerAsync;
    }
}
