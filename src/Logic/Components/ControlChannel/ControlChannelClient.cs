/*
 * Sends login, token-update and unreachable-site requests to the gateway over a JSON-RPC
 * connection, and turns each reply into a result handed to a request handler. Every request goes
 * through BeginRequest. It stamps the API version, starts the call with a timeout and returns the
 * handler at once, while the reply arrives later on a thread-pool continuation. Gateway error
 * codes are mapped to typed exceptions. The ids of the last claims and entitlement tokens sent are
 * kept so that those exceptions can name the token involved. Connection starts as Connected and
 * switches to Disconnected when the RPC link drops or the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClient : IControlChannelClient
{
    private readonly JsonRpc _rpc;
    private readonly int _apiVersion;
    private readonly string _debugName;
    /// <summary>
    /// Kept so that a claims-token error can carry the id of the claims token last sent by login or
    /// update-tokens.
    /// </summary>
    private string? _claimsTokenId;
    private string? _entitlementTokenId;

    public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
    {
        Connection = Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        // With this subscription, a dropped link sets Connection to Disconnected without any
        // caller having to poll.
        _rpc.Disconnected += HandleDisconnect;
    }

    public Connection Connection { get; private set; }

    /// <summary>
    /// The gateway's numeric error code is cast straight to this enum, so the member order fixes
    /// the values: NoSession is 0, ClaimsTokenInvalid is 3 and UntrustedClaimsTokenInvalid is 9.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession = 0,
        ServerError,
        InvalidMessage,
        ClaimsTokenInvalid,
        EntitlementTokenInvalid,
        ClaimsTokenExpired,
        EntitlementTokenExpired,
        EntitlementTokenRevoked,
        ClaimsTokenRevoked,
        UntrustedClaimsTokenInvalid
    }

    public void Dispose()
    {
        // The event handler is detached before the RPC object is disposed, so disposing logs no
        // lost-connection message. The direct call with null arguments then only logs the
        // disconnect and marks the client Disconnected.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();
        HandleDisconnect(null, null);
    }

    public IControlChannelRequestHandler BeginLogin(
        ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        var data = new AuthTokenContract
        {
            ClaimsToken = claimsToken.Token,
            UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken.Raw
        };
        return BeginRequest<bool>("login", data);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(
        ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));
        // Each token is optional, and a null one leaves its stored id unchanged, so later errors
        // still name the token sent before.
        if (claimsToken != null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }

        if (entitlementToken != null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }

        var data = new AuthTokenContract
        {
            ClaimsToken = claimsToken?.Token,
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Raw
        };
        return BeginRequest<bool>("update-tokens", data);
    }

    public void BeginSendUnreachableSites(IEnumerable<string>? siteNames)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));
        var data = new UnreachableSitesContract
        {
            Sites = siteNames
        };
        BeginRequest<bool>("unreachable-sites", data);
    }

    private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
    {
        // Every contract carries the client's API version, and it is set here for all three
        // request kinds.
        data.Version = _apiVersion;
        var controlChannelRequestHandler = new ControlChannelRequestHandler(_debugName);
        // Disposed once the call has ended, so its timeout can cancel a call that gets no reply.
        var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
        // The continuation has no cancellation token and uses TaskContinuationOptions.None, so it
        // runs on the thread pool for every outcome: faulted, cancelled or completed. The handler
        // is returned before that happens.
        _rpc.InvokeWithParameterObjectAsync<T>(method, data, timeoutTokenSource.Token).ContinueWith(task =>
        {
            timeoutTokenSource.Dispose();
            Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));
            if (task.IsFaulted)
            {
                // A task fault wraps the real error in an AggregateException, and the inner
                // exception is the one the error-code mapping recognises.
                var exception = task.Exception.InnerException ?? task.Exception;
                controlChannelRequestHandler.CreateRequest()(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(exception)), method);

                return;
            }

            // Cancellation comes from the timeout token, so an unanswered call is reported as an
            // IOException, the same as a lost connection.
            if (task.IsCanceled)
            {
                controlChannelRequestHandler.CreateRequest()(new AsyncRequestResult<bool>(false, new IOException()), method);

                return;
            }

            controlChannelRequestHandler.CreateRequest()(new AsyncRequestResult<bool>(true), method);
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return controlChannelRequestHandler;
    }

    private Exception? ConvertFromErrorCode(Exception e)
    {
        // Only RPC errors carrying a code and lost connections map to an exception. Any other
        // fault type yields a failed result with a null exception.
        return e switch
        {
            RpcException rpcException => ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException),
            RemoteInvocationException remoteInvocationException => ConvertFromErrorCode((ControlChannelErrorCodes)remoteInvocationException.ErrorCode, remoteInvocationException),
            ConnectionLostException => new IOException(),
            _ => null
        };
    }

    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        // For example, remote error code 6 casts to ClaimsTokenExpired and gives a
        // NewClaimsTokenRequiredException with the stored claims token id. InvalidMessage (2), and
        // any code outside 0 to 9, falls to the default branch.
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();

            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);

            case ControlChannelErrorCodes.ClaimsTokenExpired:
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);

            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);

            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
            
            default:
                return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
        }
    }
    
    private void HandleDisconnect(object? sender, JsonRpcDisconnectedEventArgs? args)
    {
        Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
        if (args != null)
        {
            var disconnectInfo = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            // Stream errors are logged at debug level, and every other disconnect reason as a
            // warning.
            if (args.Reason == DisconnectedReason.StreamError)
            {
                Log.Debug(disconnectInfo);
            }
            else
            {
                Log.Warn(disconnectInfo);
            }
        }
        Connection = Connection.Disconnected;
    }
}
