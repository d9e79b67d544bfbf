using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>What one UI call does on the status provider; its result goes back to the UI.</summary>
public interface IContractLogic
{
    Task<object> ExecuteAsync(StatusProvider statusProvider);
}

public abstract class ContractLogic<TContract>(TContract contract) : IContractLogic
{
    protected TContract Contract { get; } = contract;

    public abstract Task<object> ExecuteAsync(StatusProvider statusProvider);

    protected static Task<object> Done() => Task.FromResult<object>(null);

    /// <summary>The pending action of the type, and with the id when one is given; the call fails when there is none.</summary>
    protected static TAction Pending<TAction>(StatusProvider statusProvider, string id = null, bool byId = false) where TAction : class, IAction =>
        statusProvider.GetPendingConsumerActions().OfType<TAction>().FirstOrDefault(action => !byId || action.Id == id)
        ?? throw new InvalidOperationException($"No {typeof(TAction).Name} is pending.");
}
