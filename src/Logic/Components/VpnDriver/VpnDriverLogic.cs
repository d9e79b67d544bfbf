/*
 * Drives the VPN driver from a periodic Process call gated by a retry timer, while driver and
 * site-provider events arrive through handlers attached in the constructor and detached in
 * Dispose. Each pass connects when prerequisites allow, pushes the log level, closes the driver
 * when prerequisites are lost, synchronizes the site config, applies the latest site snapshot from
 * the driver and reports disconnected gateways. The snapshot in _updatedSites is shared between
 * the event handler and the loop under a lock on _siteStatusProvider. Handlers ignore events while
 * the session is suspended.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverLogic
{
    private readonly RetryTimer _vpnDriverReconnectRetryTimer;
    private readonly IVpnDriver _vpnDriver;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly string _debugName;
    /// <summary>
    /// Set after a fresh connect or a log level change, and cleared only after SetLogLevel returns;
    /// if that call throws, the next pass retries.
    /// </summary>
    private bool _trySetLogLevel;
    /// <summary>
    /// Lets Close run once per change from fulfilled to unfulfilled prerequisites instead of on
    /// every pass.
    /// </summary>
    private bool _canUnDeploy;
    /// <summary>
    /// Last value from the connection event; starts false, so site updates before the first
    /// connected event are dropped.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Latest site snapshot from the driver that the loop has not applied yet; null when nothing is
    /// pending.
    /// </summary>
    private Sites.Types.Sites _updatedSites;
    private string _ipV4;
    private string _ipV6;

    public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;

    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    public LogicStatus Status { get; private set; }

    public void Dispose()
    {
        // Handlers are detached before Close so events raised while closing no longer reach this
        // object.
        _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
        _vpnDriver.OnError -= HandleError;
        _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
        _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged -= HandleLogLevelChanged;

        Log.Info(_debugName.CreateCallerLog("Closing connection."));
        _vpnDriver.Close();
    }

    public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer,
        ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
    {
        Status = LogicStatus.Working;
        _debugName = vpnDriver.DriverName;
        _vpnDriver = vpnDriver;
        _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
        _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        _siteStatusProvider = siteStatusProvider;
        _certificateProvider = certificateProvider;
        _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
        _vpnDriver.OnError += HandleError;
        _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
        _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged += HandleLogLevelChanged;
    }

    public void Process(Time currentTime)
    {
        // Every call reports Working; only a successful, in-sync pass below lowers it to Idle.
        Status = LogicStatus.Working;

        if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        // We'll be bound by our retry timer in our next iteration before reconnecting.

        try
        {
            // The timer restarts before the work, so a pass that throws still waits a full period
            // before the next attempt.
            _vpnDriverReconnectRetryTimer.RestartTimer(currentTime);
            if (ProcessInternal())
            {
                // this is the one and only time we want to reset the TimeoutBehavior to Inactive, otherwise
                // we will end up in a loop when a VpnProcessLogic process that is not terminated by SIGTERM
                // receives normal shutdown signal
                _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;

                // While the driver reports OutOfSync, Status stays Working even after a successful
                // pass.
                if (!_vpnDriver.OutOfSync)
                {
                    Status = LogicStatus.Idle;
                }
            }
        }
        catch (IOException e)
        {
            // Just wait a bit, we're probably rebinding and initiating VPN.
            Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
        }
        catch (RpcException e)
        {
            // RPC errors are logged at debug level only; OnError has already been raised for them
            // by the communication layer.
            Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
        }
        catch (FormatException e)
        {
            // Format and NotImplemented errors mean the driver speaks an incompatible API, so they
            // escape Process instead of being retried.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (NotImplementedException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    public void LogExtraInfo()
    {
        _vpnDriver.LogExtraInfo();
    }

    private bool ProcessInternal()
    {
        if (!_vpnDriver.Connected)
        {
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                // Nothing to connect for yet; the pass still counts as successful.
                return true;
            }

            Log.Info(_debugName.CreateCallerLog("Connecting."));
            _vpnDriver.Connect();

            _trySetLogLevel = true;
        }

        if (_trySetLogLevel)
        {
            Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
            _vpnDriver.SetLogLevel(Log.Level);
            _trySetLogLevel = false;
        }

        // Checked again because the driver may already have been connected. For example, when
        // connected and prerequisites are lost, the driver is closed once; later passes return
        // early above until prerequisites return.
        if (!_siteStatusProvider.ArePrerequisitesFulfilled())
        {
            if (_canUnDeploy)
            {
                Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                _vpnDriver.Close();
                _canUnDeploy = false;
            }
        }
        else
        {
            _canUnDeploy = true;

            if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
            {
                // Called on every pass while connected and a config exists.
                _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
            }
        }

        // Locks on the provider, as the event handler does, so a snapshot cannot be replaced
        // halfway through being applied.
        lock (_siteStatusProvider)
        {
            // update our site store, then pop/clear updated.
            if (_updatedSites != null)
            {
                Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                _siteStatusProvider.Sites = _updatedSites;
                _updatedSites = null;
            }
        }

        // Disconnected sites are popped, so each batch is reported to the driver once.
        var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();

        if (disconnectedSites.Count > 0)
        {
            _vpnDriver.GatewayDisconnected(disconnectedSites);
        }

        return true;
    }

    private void HandleError(VpnErrorCode code, string message)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver error because this session is suspended");
            return;
        }

        Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

        // A rejected client certificate forces VPN certificate renewal, unless a NextCaCert update
        // is already pending, which is left in place.
        if (code.IsBadClientCertificate() && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
        {
            Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        }
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring idle timeout update because this session is suspended");
            return;
        }

        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring site update because this session is suspended");
            return;
        }

        if (!_connected)
        {
            Log.Debug("Ignoring site update because driver disconnect is ongoing");
            return;
        }

        var statuses = string.Join(";", sites.Statuses);
        Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));

        lock (_siteStatusProvider)
        {
            // A newer snapshot replaces an unapplied one, so the loop only applies the most recent
            // driver state.
            if (_updatedSites != null)
            {
                // Idea is to make the Loop wait long enough to get the latest state from the driver,
                // we get some garbage from the driver when closing (everything deactivated).
                Log.Debug("Got new sites updated. Ignoring queued.");
            }

            _updatedSites = sites;
        }

        _ipV4 = ip4;
        _ipV6 = ip6;
        // Subscribers get the current connection flag with the new addresses.
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring site config update because this session is suspended");
            return;
        }

        // Will be processed by Main thread.
        Status = LogicStatus.Working;
    }

    private void VpnDriverOnConnectionChanged(bool connected)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver connection update because this session is suspended");
            return;
        }

        if (!connected)
        {
            // On disconnect, the pending snapshot is discarded and all sites are marked
            // disconnected under the same lock, so the loop cannot apply a stale snapshot
            // afterwards.
            lock (_siteStatusProvider)
            {
                _updatedSites = null;
                _siteStatusProvider.SetAllSitesDisconnected();
            }
        }

        _connected = connected;
        // The cached addresses are reported again along with the new connection state.
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    private void HandleLogLevelChanged(LogLevel logLevel)
    {
        // Let the vpn driver process set the proper level.
        _trySetLogLevel = true;
    }
}
