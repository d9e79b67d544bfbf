/*
 * Receives the calls the gateway makes back to the client over JSON-RPC and forwards each one to
 * the remedy-event receiver. Each method is bound to a wire name by its attribute. Most methods
 * take the whole params object as one JsonNode, convert it to a typed contract with
 * ConvertToContract, then build the receiver's domain object from it. Remedy prompts (display
 * message, OTP, password, reason) arrive either singly with no group id, or as a one-of group
 * whose actions are forwarded in order under the group's id. Failures are raised as
 * LocalRpcException, which StreamJsonRpc returns to the gateway as an error reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel;

[SuppressMessage("ReSharper", "InconsistentNaming")]
[SuppressMessage("ReSharper", "UnusedMember.Global")]
public class ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
{
    [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        var contract = ConvertToContract<GatewayConfigRelayContract>(node);
        Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
        receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
    }
    
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
        
        // Actions are forwarded one at a time, and each handler is awaited before the next starts.
        // Every action gets the group's id and the group's display name rather than a per-action
        // name. An action type not matched below is skipped without error.
        foreach (var action in contract.Actions)
        {
            switch (action.Type)
            {
                case "display-message":
                    await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(
                        action.Message, action.ActionIdentifier, contract.GroupId));
                    break;
                case "otp-authentication":
                    // The provider id text is parsed into a Guid here, and this throws if the text
                    // is not a valid Guid string.
                    await receiver.HandleOtpAsync(new RemedyOtp(
                        action.Message,
                        new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
                case "password-authentication":
                    await receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(
                        action.Message,
                        new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
                case "reason":
                    // A reason prompt has no provider, so Guid.Empty fills the provider slot.
                    await receiver.HandleReasonAsync(new RemedyReason(
                        action.Message,
                        new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
            }
        }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{contract.Message}'");
        // A single prompt belongs to no group, so null is passed as the group id.
        await receiver.HandleDisplayMessageAsync(
            new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{contract.ProviderId}'");
        // The remedy name comes from ParseRemedyName, which uses Name when it is set and
        // DisplayName otherwise.
        await receiver.HandleOtpAsync(new RemedyOtp(
            contract.Message,
            new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{contract.Message}'");
        await receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(
            contract.Message,
            new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{contract.Message}'");
        await receiver.HandleReasonAsync(new RemedyReason(
            contract.Message,
            new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }
    
    /// <summary>
    /// Without single-object deserialization, StreamJsonRpc binds the apps parameter from the
    /// request's params by its normal name or position rules.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The check avoids serializing the whole app map to JSON when debug logging is off.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{apps.ToJson()}'");
        }
        receiver.HandleAppUpdate(new AppsContract{ Apps = apps });
    }
    
    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        // As in AppUpdate, the node is only serialized when debug logging is on.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Send Logs notification '{node.ToJson()}'");
        }
        var contract = ConvertToContract<SendLogsContract>(node);
        
        // A receiver that cannot collect logs throws NotImplementedException, which is reported
        // with an error code separate from other failures. Any other exception is logged and
        // returned as an invocation error that carries its message.
        try
        {
            receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = -33000 };
        }
        catch (Exception e)
        {
            Log.Error($"Failed to collect logs. {e}");
            throw new LocalRpcException($"Failed to collect logs. {e.Message}") { ErrorCode = (int)JsonRpcErrorCode.InvocationError };
        }
    }

    private static string ParseRemedyName(RemedyContract contract)
    {
        // For example, a Name of "" with DisplayName "Office" gives "Office", and a null Name is
        // handled the same way.
        return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
    }

    private static T ConvertToContract<T>(JsonNode node)
    {
        // Deserialize can return null, for instance for a JSON null. That case becomes an Invalid
        // Request error reply, so no null contract reaches a handler.
        var contract = node.Deserialize<T>();
        if (contract != null)
        {
            return contract;
        }

        Log.Warn($"Failed to convert control channel contract.");
        throw new LocalRpcException("Invalid request") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
    }
}
