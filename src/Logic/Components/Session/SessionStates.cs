/*
 * Models a session's lifecycle as state objects that each carry a connection status and hand their
 * per-tick work to SessionLogic. A transition goes through DoTransitionAsync on the current state,
 * which checks the allowed successor and then has the logic discard the current state before it
 * prepares the next. A change made through a state's ConnectionStatus setter is reported to the
 * logic, and LoggedInState recomputes its status on each tick from how many sites are up.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    PartiallyConnected,
    Disconnecting
}

public static class ConnectionStatusExtensions
{
    /// <summary>The statuses of a signed-in session.</summary>
    public static bool IsLoggedIn(this ConnectionStatus status) =>
        status is ConnectionStatus.Connecting or ConnectionStatus.Connected or ConnectionStatus.PartiallyConnected;

    /// <summary>
    /// True for Idle and Disconnecting, the two statuses IsLoggedIn excludes.
    /// </summary>
    public static bool IsDisconnected(this ConnectionStatus status) => !status.IsLoggedIn();
}

/// <summary>The callbacks a session state makes on its session.</summary>
public interface IStateLogic
{
    Task PrepareStateAsync(IInternalState internalState);
    Task DiscardStateAsync(IInternalState internalState);
    void HandleConnectionStatusChanged();
}

public interface IInternalState
{
    ConnectionStatus ConnectionStatus { get; set; }
    Task ProcessAsync(Time currentTime);
}

/// <summary>
/// One state of a session: idle, logging in, logged in or disconnecting. Only the transitions
/// Idle → LoggingIn → LoggedIn → Disconnecting → LoggingIn are allowed.
/// </summary>
public abstract class SessionLogicState(SessionLogic logic, ConnectionStatus initialStatus = ConnectionStatus.Idle) : IInternalState
{
    /// <summary>
    /// The field initializer sets the initial status without the setter, so it is not reported to
    /// the logic; only later changes made through the setter are.
    /// </summary>
    private ConnectionStatus _connectionStatus = initialStatus;

    protected SessionLogic Logic { get; } = logic;

    public ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            // Assigning the same status does nothing, so the logic is notified only on an actual
            // change.
            if (_connectionStatus == value)
            {
                return;
            }
            _connectionStatus = value;
            Logic.HandleConnectionStatusChanged();
        }
    }

    public abstract Task ProcessAsync(Time currentTime);

    protected abstract bool CanTransitionTo(SessionLogicState next);

    public async Task<bool> DoTransitionAsync(SessionLogicState next)
    {
        // A refused transition returns false without discarding or preparing either state.
        if (!CanTransitionTo(next))
        {
            return false;
        }
        // The current state is discarded before the next is prepared, and each await completes
        // before the next step starts.
        await Logic.DiscardStateAsync(this).ConfigureAwait(false);
        await Logic.PrepareStateAsync(next).ConfigureAwait(false);
        return true;
    }

    public override string ToString() => GetType().Name;
}

public class IdleState(SessionLogic logic) : SessionLogicState(logic)
{
    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    protected override bool CanTransitionTo(SessionLogicState next) => next is LoggingInState;
}

public class LoggingInState(SessionLogic logic) : SessionLogicState(logic)
{
    public override Task ProcessAsync(Time currentTime) => Logic.ProcessLoggingInAsync(currentTime);

    protected override bool CanTransitionTo(SessionLogicState next) => next is LoggedInState;
}

/// <summary>Connecting until every site is up; still connecting past the timeout counts as partially connected.</summary>
public class LoggedInState(SessionLogic logic, int connectingStatusTimeout) : SessionLogicState(logic, ConnectionStatus.Connecting)
{
    private DateTimeOffset _connectingSince = DateTimeOffset.UtcNow;
    /// <summary>
    /// Starts true to match the Connecting initial status, so the first tick does not restart the
    /// timer.
    /// </summary>
    private bool _wasConnecting = true;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
        // Resume sets Connecting again; the timeout counts from then.
        if (ConnectionStatus == ConnectionStatus.Connecting && !_wasConnecting)
        {
            _connectingSince = DateTimeOffset.UtcNow;
        }
        // Example with connectingStatusTimeout 30 and no site up: 10 s after _connectingSince the
        // status stays Connecting, and at 45 s it becomes PartiallyConnected. Any site being up
        // overrides the timer.
        var status = Logic.GetConnectedSites() switch
        {
            SessionLogic.ConnectedSitesStatus.All => ConnectionStatus.Connected,
            SessionLogic.ConnectedSitesStatus.Partially => ConnectionStatus.PartiallyConnected,
            _ => (DateTimeOffset.UtcNow - _connectingSince).TotalSeconds < connectingStatusTimeout
                ? ConnectionStatus.Connecting
                : ConnectionStatus.PartiallyConnected
        };
        ConnectionStatus = status;
        // Remembered so that the next tick can tell when something else set Connecting after a
        // different status.
        _wasConnecting = status == ConnectionStatus.Connecting;
    }

    protected override bool CanTransitionTo(SessionLogicState next) => next is DisconnectingState;
}

public class DisconnectingState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnecting)
{
    public override Task ProcessAsync(Time currentTime) => Logic.ProcessDisconnectingAsync();

    protected override bool CanTransitionTo(SessionLogicState next) => next is LoggingInState;
}
