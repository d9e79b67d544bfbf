/*
 * UI calls from one connection are run one at a time: a semaphore with one slot lets only one
 * contract logic run against the shared StatusProvider while others wait. A failure is logged with
 * the logic's type name and rethrown to the caller. Dispose only sets a flag, checked before
 * waiting; after that, calls return null or do nothing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>Runs the UI's calls of one connection against the status provider, one at a time; after Dispose they do nothing.</summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider) : IDisposable
{
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);
    private bool _disposed;

    public async Task<object> ContractResponseAsync(IContractLogic contractLogic)
    {
        if (_disposed)
        {
            return null;
        }
        await _oneAtATime.WaitAsync().ConfigureAwait(false);
        try
        {
            return await contractLogic.ExecuteAsync(statusProvider).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn($"{contractLogic.GetType().Name} failed: {e.Message}");
            // throw; keeps the original stack trace.
            throw;
        }
        finally
        {
            // The semaphore is released in finally, so a failing call does not leave later ones
            // waiting forever.
            _oneAtATime.Release();
        }
    }

    public Task SuspendAsync() => _disposed ? Task.CompletedTask : statusProvider.SuspendAsync();

    public void Resume()
    {
        if (!_disposed)
        {
            statusProvider.Resume();
        }
    }

    public void Shutdown()
    {
        if (!_disposed)
        {
            statusProvider.Shutdown();
        }
    }

    /// <summary>A sign-out the user asks for keeps the stored credentials.</summary>
    public void Logout()
    {
        if (!_disposed)
        {
            statusProvider.Logout(false);
        }
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
