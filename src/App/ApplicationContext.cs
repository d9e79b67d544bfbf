/*
 * Base for client hosts that own a business-logic object built by the factory. A subclass calls
 * StartBusinessLogic, which waits for readiness, logs process and environment details, hooks
 * native shim logging when debug logging is on, and then runs the logic's StartAsync on a pool
 * thread. WaitForBusinessLogicThreadAsync later awaits that task. Disposal shuts the logic down
 * before disposing it.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App;

public class ApplicationContext : IAsyncDisposable
{
    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;

    /// <summary>
    /// Set only by StartBusinessLogic and null until then, which WaitForBusinessLogicThreadAsync
    /// treats as nothing to wait for.
    /// </summary>
    private Task _businessLogicTask;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    public virtual async ValueTask DisposeAsync()
    {
        if (_businessLogic == null)
        {
            return;
        }
        _businessLogic.Shutdown();
        await _businessLogic.DisposeAsync().ConfigureAwait(false);
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic?.Shutdown();
    }
    
    protected async Task StartBusinessLogic()
    {
        await _businessLogic.WaitForReady();
        
        Log.Info("Process starting.");
        Log.Info("Running as user '" + Environment.UserName + "'.");
        Log.Info("Client Version: " + ApplicationVersion.Current()?.Version);
        Log.Info("OS Information: " + _osInformation.Name + " " + _osInformation.Version);
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info("Hostname: " + Environment.MachineName);
        Log.Info("DNS Hostname: " + Dns.GetHostName());

        SetShimLogging();

        Log.Info("Using: " + SslWrapper.shim_get_ssl_version());

        // StartAsync runs on the thread pool, so this method returns without waiting for the logic
        // to finish.
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
        Log.Debug("BusinessLogic Thread ended");
    }

    /// <summary>
    /// Static fields keep these delegate instances reachable for the process lifetime, so the
    /// objects handed to the native side are not collected.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    private static void SetShimLogging()
    {
        // Native logging is hooked only when the log level is Debug or below, since LogFunction
        // writes at Debug.
        if (Log.Level > LogLevel.Debug) return;
        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text)
    {
        Log.Debug("SHIM: '" + text + "'");
    }
    
    protected async Task WaitForBusinessLogicThreadAsync()
    {
        Log.Debug("Waiting for logic thread to end");
        if (_businessLogicTask == null)
        {
            return;
        }
        await _businessLogicTask.ConfigureAwait(false);
        Log.Debug("Logic thread ended");
    }
}
