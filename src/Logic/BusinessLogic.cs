using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic;

/// <summary>The main loop: ticks the session collection until shut down by the program or the UI's quit.</summary>
public class BusinessLogic : IAsyncDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(200);
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly StatusProvider _statusProvider;
    /// <summary>
    /// Continuations run asynchronously, so HandleReady, raised from the UI's event, never runs the
    /// waiter's code inline on the UI's thread.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>With waitForReady the loop waits for the UI's ready.</summary>
    public BusinessLogic(SessionCollectionLogic sessionCollectionLogic, StatusProvider statusProvider, bool waitForReady)
    {
        _sessionCollectionLogic = sessionCollectionLogic;
        _statusProvider = statusProvider;
        _statusProvider.OnShutdown += Shutdown;
        if (waitForReady)
        {
            _statusProvider.OnReady += HandleReady;
        }
        else
        {
            _ready.SetResult();
        }
    }

    /// <summary>
    /// The ContinueWith swallows the cancellation from Shutdown, so the returned task completes
    /// either on ready or on shutdown and never faults; callers can't tell which from the task.
    /// </summary>
    public Task WaitForReady() => _ready.Task.WaitAsync(_shutdown.Token).ContinueWith(_ => { }, TaskScheduler.Default);

    public async Task StartAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                // A failing tick is logged and the loop carries on at the next one.
                await _sessionCollectionLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Main loop: {e}");
            }
            try
            {
                // Shutdown only cuts the delay short; the while condition then ends the loop.
                await Task.Delay(TickInterval, _shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        Log.Info("Main loop ended.");
    }

    public void Shutdown()
    {
        // Both the program and the UI's quit can call this; the check keeps the log to one line.
        if (!_shutdown.IsCancellationRequested)
        {
            Log.Info("Shutting down.");
            _shutdown.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _statusProvider.OnShutdown -= Shutdown;
        _statusProvider.OnReady -= HandleReady;
        await _sessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
    }

    private void HandleReady() => _ready.TrySetResult();
}
