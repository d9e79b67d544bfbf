using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Builds the JSON-RPC control channel of one gateway over its site's driver link, and hands what the
/// gateway asks for on to the parts of the session that deal with it.
/// </summary>
public class ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
    ITextMessageCommunicationFactory vpnCommunicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    : IControlChannelFactory, IControlChannelRemedyEvents
{
    /// <summary>
    /// Replaced on each CreateControlChannelClient; CleanUp disposes only the one held last.
    /// </summary>
    private ITextMessageCommunication _communication;
    private IGatewayLogic _gatewayLogic;

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        _gatewayLogic = gatewayLogic;
        // Each call opens a new link for the site and replaces the held one.
        _communication = vpnCommunicationFactory.Create(siteId);
        var stream = _communication.AsStream(debugName);
        // Newline-delimited JSON over one stream for both directions, serialized with
        // System.Text.Json.
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter()),
            new ControlChannelClientRpcService(this))
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(gatewayName)
        };
        // The client subscribes to Disconnected, so it exists before the link is listened to.
        var client = new ControlChannelClient(rpc, apiVersion, debugName);
        rpc.StartListening();
        return client;
    }

    public void CleanUp()
    {
        // Interlocked.Exchange makes the link disposed once, even when CleanUp runs twice or on
        // two threads.
        Interlocked.Exchange(ref _communication, null)?.Dispose();
    }

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay) => siteStatusProvider.HandleGatewayConfigRelay(siteId, gatewayConfigRelay);

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy) => remedyConsumer.ConsumeAsync(remedy);

    public Task HandleOtpAsync(RemedyOtp remedy) => remedyConsumer.ConsumeAsync(remedy);

    public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy) => remedyConsumer.ConsumeAsync(remedy);

    public Task HandleReasonAsync(RemedyReason remedy) => remedyConsumer.ConsumeAsync(remedy);

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info(debugName.CreateCallerLog($"Token '{tokenRenewal.Id}' is to be renewed within {tokenRenewal.TimeLeft} seconds."));
        // A claims token is refreshed while it is still valid; an entitlement token is replaced.
        if (!tokenProvider.RefreshClaimsToken(tokenRenewal.Id))
        {
            tokenProvider.UpdateTokenId(tokenRenewal.Id);
        }
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Warn(debugName.CreateCallerLog($"Token '{tokenRevocation.Id}' is revoked: {tokenRevocation.Reason}."));
        // A revoked token is only replaced, never refreshed.
        tokenProvider.UpdateTokenId(tokenRevocation.Id);
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        Log.Warn(debugName.CreateCallerLog($"The gateway removed the session: {sessionRemoved.Reason}."));
        // Null before the first client is created; the removal is then only logged.
        _gatewayLogic?.ForceReconnect();
    }

    public void HandleAppUpdate(AppsContract apps) => clientAppSource.Update(apps);

    /// <summary>
    /// Blocks the RPC handler until the upload finished; its exceptions, such as
    /// NotImplementedException, reach the gateway's call.
    /// </summary>
    public void HandleSendLogs(string id, string hostname) => logPackageHandler.UploadLogsAsync(id, hostname).GetAwaiter().GetResult();
}
