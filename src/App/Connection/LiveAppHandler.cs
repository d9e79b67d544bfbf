/*
 * Admits at most one UI connection at a time and reacts to its loss. CreateLiveApp builds the
 * connection under a shared lock, cancels any pending shutdown timer and starts the connection. A
 * disconnect clears the stored connection and, when quitOnConnectionLost is set, arms a one-shot
 * 10-second timer that calls requestShutdown unless another UI connects first. Once Dispose has
 * been called, disconnects no longer change state or schedule a shutdown.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection;

public class LiveAppHandler(
    EmpowerLiveAppFactory empowerLiveAppFactory,
    bool quitOnConnectionLost,
    Action requestShutdown)
{
    /// <summary>
    /// Set by Dispose and read without the lock; once true, TearDownLiveApp leaves _connection and
    /// the timer alone.
    /// </summary>
    private bool _disposing;
    private Timer _delayTimer;

    private EmpowerLiveApp _connection;
    private readonly object _lock = new();

    /// <summary>
    /// With killConnections false, the current connection stays open and only the disconnect
    /// handling is switched off.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        _disposing = true;

        if (killConnections)
        {
            KillConnections();
        }
    }

    private void KillConnections()
    {
        lock (_lock)
        {
            _connection?.Dispose();
            _connection = null;
        }
    }

    public IDisposable CreateLiveApp(ITextMessageCommunication communication)
    {
        EmpowerLiveApp liveApp;
        lock (_lock)
        {
            if (_connection != null)
            {
                Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
                // A refused caller gets null instead of a disposable.
                return null;
            }

            // A new connection cancels any pending shutdown timer, and is stored before the lock is
            // left, so a second UI arriving at the same time is refused.
            _delayTimer?.Dispose();
            _delayTimer = null;
            _connection = liveApp = empowerLiveAppFactory.Create(communication);
        }

        StartLiveAppConnection(liveApp);
        return liveApp;
    }

    private void StartLiveAppConnection(EmpowerLiveApp liveApp)
    {
        lock (_lock)
        {
            _connection = liveApp;
        }

        StartConnectionWorker(liveApp);
        Log.Info("UI has connected to service.");
    }

    private void StartConnectionWorker(EmpowerLiveApp liveApp)
    {
        // Subscribes before Start, so a disconnect raised during Start is seen here.
        liveApp.OnDisconnect += () =>
        {
            Log.Info("UI connection has disconnected.");
            TearDownLiveApp(liveApp);
        };
        liveApp.Start();
    }

    private void TearDownLiveApp(EmpowerLiveApp liveApp)
    {
        var shouldHandleShutdown = false;

        if (!_disposing)
        {
            lock (_lock)
            {
                // After KillConnections, a new UI may connect before the old one's disconnect
                // event fires; this reference check keeps that late event from clearing the new
                // connection.
                if (ReferenceEquals(_connection, liveApp))
                {
                    _connection = null;
                    shouldHandleShutdown = true;
                }
            }
        }

        if (_disposing)
        {
            return;
        }

        if (!shouldHandleShutdown)
        {
            return;
        }

        if (quitOnConnectionLost)
        {
            DelayedShutdown();
        }

        if (!_disposing)
        {
            liveApp.Dispose();
        }
    }

    /// <summary>
    /// The connection is read under the lock but pinged outside it, so a slow ping does not block
    /// connects or teardowns. With no UI connected, the result is false without waiting.
    /// </summary>
    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        var connection = FetchConnection();
        if (connection != null)
        {
            return connection.PingAsync(timeoutMilliseconds);
        }

        Log.Debug("Ping requested but no UI connection is available.");
        return Task.FromResult(false);
    }

    private void DelayedShutdown()
    {
        Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");


        lock (_lock)
        {
            // A UI that connected since the connection was cleared keeps the service running.
            if (_connection != null)
            {
                return;
            }

            // A due time of 10 seconds with an infinite period makes the timer fire once; it is
            // stored so CreateLiveApp can dispose it.
            _delayTimer = new Timer(_ =>
            {
                Log.Info("Shutting down the service because the UI connection is lost.");
                requestShutdown();
            }, null, TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }
    }

    private EmpowerLiveApp FetchConnection()
    {
        lock (_lock)
        {
            return _connection;
        }
    }
}
