/*
 * Declares the client side of a gateway's control channel: a disposable client that reports
 * whether it is connected and starts sign-in, token updates and unreachable-site reports, and the
 * handlers a gateway's requests are dispatched to. Sign-in and token updates return a request
 * handler instead of a result, so their outcome is followed through that handler.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum Connection
{
    Connected,
    Disconnected
}

public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
    /// <summary>
    /// Unlike BeginLogin, every token here is nullable, so an update can carry only some of them.
    /// </summary>
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);
    void BeginSendUnreachableSites(IEnumerable<string>? siteNames);
}

/// <summary>Receives what a gateway asks of the client.</summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
    Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy);
    Task HandleOtpAsync(RemedyOtp remedy);
    Task HandleEnterPasswordAsync(RemedyEnterPassword remedy);
    Task HandleReasonAsync(RemedyReason remedy);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleSessionRemoved(SessionRemoved sessionRemoved);
    void HandleAppUpdate(AppsContract apps);

    /// <summary>Throws NotImplementedException when this client can't collect logs.</summary>
    void HandleSendLogs(string id, string hostname);
}
