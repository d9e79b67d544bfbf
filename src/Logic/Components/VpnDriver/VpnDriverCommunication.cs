/*
 * Wraps an RPC link to the VPN driver: outgoing calls (deploy, undeploy, disconnect, log level,
 * send-to, hello) go through SendNotification or SendRequest, and incoming driver callbacks arrive
 * through the public Handle methods, which re-raise them as events. On a transport failure, the
 * send helpers mark the link Disconnected and rethrow an IOException. Errors reported by the
 * remote side raise OnError. Multi-user filtering is switched on once in the constructor; a
 * mapping for the first site's IPv4 is added on deploy and removed on undeploy, disconnect and
 * close. Connect must run before any send.
 */
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Ssl;
using Json = Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverCommunication
{
    public delegate void PauseOrResumeDelegate(bool pause);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    private readonly bool _isMultiClient;
    private readonly VpnRpc _rpc;

    public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        // The RPC service receives this instance, so driver callbacks can reach the public Handle
        // methods. A dropped link goes through HandleDisconnect, which reports Disconnected and
        // clears the mapping.
        _rpc = new VpnRpc(new VpnDriverRpcService(this), vpnDriverCommunicationFactory);
        _rpc.OnDisconnected += HandleDisconnect;

        // Shim, hack for Multi-user filtering driver, allows both old and new drivers in the same binary. MUM driver
        // will intercept and hold handles
        var mumResult = SslWrapper.shim_mum_enable();
        // _isMultiClient is set only on OK. A NO_DLL result stays silent, while any other result
        // logs a warning. Either way, multi-user stays off and both Mum methods do nothing.
        if (mumResult == SslWrapper.ShimMumResult.OK)
        {
            _isMultiClient = true;
            Log.Info("Multi-user mode enabled");
        }
        else if (mumResult != SslWrapper.ShimMumResult.NO_DLL)
        {
            Log.Warn($"Multi-user install found, but filter failed to load, error={mumResult}");
        }
    }

    public event ErrorDelegate OnError;
    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event CommunicationStatusChangedDelegate OnStatusChanged;
    public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
    public event PauseOrResumeDelegate OnPauseOrResumeReceived;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

    public void HandlePauseResume(bool pause)
    {
        var pauseString = pause ? "Pause" : "Resume";
        Log.Info($"'{pauseString}' received from the driver.");
        OnPauseOrResumeReceived?.Invoke(pause);
    }

    public void HandleNetworkIdleStatus(uint secondsIdle)
    {
        Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
        OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
    }

    public void Connect()
    {
        _rpc.Connect();
        // Connected is raised as soon as the RPC connects. If the hello that follows fails,
        // HandleHello swallows the IOException, but the send helper has already raised
        // Disconnected. Connect then returns normally with Disconnected as the last status.
        SetStatus(VpnDriverCommunicationStatus.Connected);
        HandleHello();
    }

    private void MumRemoveMapping()
    {
        if (_isMultiClient)
        {
            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }
    }

    private void MumAddMapping(string ip)
    {
        if (_isMultiClient && ip != null)
        {
            Log.Info($"Adding multi-user mapping for {ip}");
            SslWrapper.shim_mum_add_mapping(ip);
        }
    }

    public void Close()
    {
        // Disconnected is reported and the mapping cleared before the RPC link is closed; the
        // mapping removal after the close does nothing if _isMultiClient is false.
        HandleDisconnect();
        _rpc.Close();
        MumRemoveMapping();
    }

    public void Deploy(SiteConfig siteConfig)
    {
        Log.Trace("deploy");
        SendRequest("deploy", siteConfig);

        // The mapping is added only after the request returned without throwing. Sites must hold
        // at least one entry, and a null AllocatedIpv4 is skipped.
        MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
    }

    public void UnDeploy()
    {
        Log.Trace("undeploy");
        SendNotification("undeploy", null);
        MumRemoveMapping();
    }

    public void Disconnect(DisconnectedGateway disconnectedGateway)
    {
        Log.Trace("disconnect");
        SendNotification("disconnect", disconnectedGateway);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        Log.Trace("setloglevel");
        // A remote error does not reach the throw: the generic SendRequest raises OnError and
        // returns default, which is 0 for int. Only a nonzero reply from the driver, such as 1,
        // throws OperationFailedException.
        var result = SendRequest<int>("setloglevel", logLevel.ToString());

        if (result != 0)
        {
            throw new OperationFailedException("Couldn't set loglevel");
        }
    }

    public void LogExtraInfo()
    {
        Log.Trace("log-extra-info");
        try
        {
            // The request waits at most 1000 ms. Any failure, including a lost link that has
            // already been marked Disconnected, is only logged.
            SendRequest("log-extra-info", null, 1000);
        }
        catch (Exception)
        {
            Log.Warn("Failed to request logging of extra information.");
        }
    }

    private void HandleDisconnect()
    {
        SetStatus(VpnDriverCommunicationStatus.Disconnected);

        MumRemoveMapping();
    }

    private void SetStatus(VpnDriverCommunicationStatus status)
    {
        NotifyOnStatusChanged(status);
    }

    private void SendNotification(string method, object parameter)
    {
        try
        {
            _rpc.Notification(method, parameter);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();

            // Only the message survives; the original exception type and stack are not carried
            // into the new IOException.
            throw new IOException(e.Message);
        }
    }

    private void SendRequest(string method, object parameters, int? timeoutMilliseconds = null)
    {
        try
        {
            _rpc.Request(method, parameters, timeoutMilliseconds);
        }
        catch (AggregateException e) when (e.InnerException is RemoteInvocationException innerException)
        {
            HandleError((VpnErrorCode)innerException.ErrorCode, innerException.Message);
            throw new RpcException(new RpcError
            {
                Code = innerException.ErrorCode,
                Message = innerException.Message
            });
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            // Unlike the other failure paths, this one closes the RPC link before reporting
            // Disconnected.
            _rpc?.Close();
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    private T SendRequest<T>(string method, params object[] parameters)
    {
        try
        {
            return _rpc.Request<T>(method, parameters);
        }
        catch (RemoteInvocationException e)
        {
            HandleError((VpnErrorCode)e.ErrorCode, e.Message);
            return default;
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    public void HandleOnLogDelegate(string logMessage)
    {
        Log.Debug($"Log:{logMessage}");
    }

    public void HandleError(VpnErrorCode vpnErrorCode, string message)
    {
        OnError?.Invoke(vpnErrorCode, message);
    }

    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
    {
        if (Log.IsDebugEnabled)
        {
            // Serialization is skipped unless debug logging is on.
            Log.Debug($"OnStatus: '{Json.Serializer.ToJson(sites)}'");
        }

        NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
    }

    public void SendToMessage(VpnDriverControlChannelMessageContract contract)
    {
        if (Log.IsTraceEnabled)
        {
            Log.Trace($"'{Json.Serializer.ToJson(contract)}'");
        }

        contract.Id = "staticid"; // Legacy - We don't prepend multiple messages anymore in Vpnd, id is unused
        SendNotification("send-to", contract);
    }

    public void HandleOnSendToMessage(string id, string siteId, object message)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"'{id}', '{siteId}', '{Json.Serializer.ToJson(message)}'");
        }
        // The id is only logged; subscribers receive the site id and message.
        OnSendToMessageReceived?.Invoke(siteId, message);
    }

    public void HandleOnSendToError(string id, string siteId)
    {
        Log.Debug($"'{id}', '{siteId}'");

        OnSendToErrorReceived?.Invoke(siteId);
    }

    public void HandleHello()
    {
        try
        {
            SendNotification("hello", null);
        }
        catch (IOException e)
        {
            Log.Warn($"Unable to send notification '{e.Message}'");
        }
    }

    private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }

    private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
    {
        OnStatusChanged?.Invoke(status);
    }
}
