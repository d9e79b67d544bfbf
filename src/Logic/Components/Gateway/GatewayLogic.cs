/*
 * Keeps one gateway's control channel open and logged in. The owner polls Process, which runs a
 * pass only after the reconnect retry timer has timed out. Each pass creates the channel through
 * the factory when needed, then sends a login with the claims, device-claims and entitlement
 * tokens, then token updates, then any pending unreachable-site list. Each request is started once
 * and its handler is polled on later passes until its result is collected. Token events only set
 * flags and switch the pending action for the next pass. Exceptions from a pass decide whether
 * tokens are refreshed, the login is redone, or the timer is switched to ForceNeverTimeout.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Tokens;
using Shared.Base.Types;
using Shared.Base.Exceptions;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Shared.Extensions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic, IDisposable
    {
        /// <summary>
        /// Null until a pass creates it through the factory. DisposeControlChannel sets it back to
        /// null, and the next pass replaces it with a new client.
        /// </summary>
        private IControlChannelClient _controlChannelClient;
        /// <summary>
        /// Login request started by BeginLogin and polled on each pass until ResultCollected. It is
        /// cleared once its result is read, when a new channel is created, or when the channel is
        /// disposed.
        /// </summary>
        private IControlChannelRequestHandler _loginRequestHandler;
        /// <summary>
        /// Like the login handler, but NewTokenArrived also clears it, so the in-flight update is
        /// abandoned and the next pass starts a new one with the newest tokens.
        /// </summary>
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// True after a claims-token refresh was requested. While set, ProcessApis holds back the
        /// login so it is not sent with the old token. HandleClaimsTokenUpdated, a
        /// SessionNotFoundException or CleanUp clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every accepted token event and cleared when a login or update request is started.
        /// After a request it therefore tells whether a newer token came in while that request was
        /// out.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Remembers one ClaimsTokenInvalidException. A second one before Process clears this flag
        /// stops the retries.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        /// <summary>
        /// Latest list from NotifySitesUnreachableUpdated, replacing any unsent list. Null means
        /// nothing is waiting to be sent.
        /// </summary>
        private IEnumerable<string> _pendingUnreachableSites;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        /// <summary>
        /// Gates Process. It is restarted at the start of each pass, Reset after non-failing passes
        /// and some exceptions, and switched to ForceNeverTimeout on the errors handled in Process.
        /// </summary>
        private readonly RetryTimer _reconnectRetryTimer;
        /// <summary>
        /// Delays sending a non-empty unreachable-site list. ProcessApis starts it when it first
        /// sees such a list, and Reset is called after each send.
        /// </summary>
        private readonly RetryTimer _unreachableSiteTimer;
        private readonly string _siteId;
        private readonly string _debugName;

        /// <summary>
        /// Set to true only by a Success pass on a Connected channel, and false after a Failed
        /// result or any caught exception. A Success pass while the channel is still connecting
        /// leaves it unchanged.
        /// </summary>
        public bool IsConnected { get; private set; }
        /// <summary>
        /// True unless the channel is marked connected, no token action is pending and no site list
        /// waits. For example, connected with the action at Update gives true, and so does a
        /// pending empty site list.
        /// </summary>
        public bool NeedsUpdate => !(IsConnected && _tokenAction == TokenActions.Nothing) || this._pendingUnreachableSites != null;
        public string GatewayName { get; }
        /// <summary>
        /// Starts as Login so the first pass on a connected channel logs in.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        /// <summary>
        /// Taken only by DisposeControlChannel, so disposals run one at a time and a second one
        /// finds the client already null.
        /// </summary>
        private readonly object _controlChannelDisposeLock = new object();

        /// <summary>
        /// Next request ProcessApis should send: Login sends a full login, Update sends only the
        /// tokens, and Nothing means no token request is pending.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "NotAccessedField.Local")]
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer, RetryTimer unreachableSiteTimer)
        {
            this._siteId = siteId;
            this.GatewayName = gatewayName;
            this._debugName = debugName;
            this._tokenProvider = tokenProvider;
            this._controlChannelFactory = controlChannelFactory;
            this._reconnectRetryTimer = increasingRetryTimer;
            this._unreachableSiteTimer = unreachableSiteTimer;
            // These handlers stay subscribed until CleanUp runs through Dispose.
            this._tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            this._tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            this._deviceTokenConsumer = deviceTokenConsumer;
            this._deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            this._reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        public void ForceReconnect()
        {
            // Only the pending action changes. The login goes out on the next pass that finds the
            // channel Connected with no claims refresh awaited.
            this._tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            this._pendingUnreachableSites = siteNames;
            // Only a timer already running (Normal) gets the buffer. An Inactive timer is started
            // by ProcessApis when it next handles the list.
            if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                TimePassed unreachableMinimumTimeout = (TimePassed)3d;
                _unreachableSiteTimer.AddTimeoutBuffer(unreachableMinimumTimeout);
            }
        }

        /// <summary>
        /// A pending Login is kept, since the login sends all three tokens; Nothing or Update
        /// becomes Update.
        /// </summary>
        private void NewTokenArrived()
        {
            this._hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;
            if (this._tokenAction != TokenActions.Login)
            {
                this._tokenAction = TokenActions.Update;
            }
        }

        // Should only receive a non-null value since the receiver checks that first.
        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            // Clearing the wait flag lets a login held back for this token go out on the next
            // pass.
            _waitingClaimsTokenUpdate = false;
        }

        // Should only receive non-expired tokens since the receiver checks them first.
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            // Ignored while the entitlement tokens are expired, because ProcessInternal fails
            // every pass in that state before sending anything.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask;
            }

            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        // Should only receive non-expired tokens since the receiver checks them first.
        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            // A null token, or entitlement tokens in any state other than Uninitialized or Valid,
            // leaves the pending action unchanged.
            var shouldUpdateDeviceClaims = deviceClaimsToken != null &&
                                           _tokenProvider.EntitlementTokensValidity is TokenValidity.Uninitialized or TokenValidity.Valid;
            if (!shouldUpdateDeviceClaims)
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            // Disposes the channel, then unsubscribes so later token events stop changing
            // _tokenAction, which is left at Nothing.
            DisposeControlChannel();
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                // Handlers are cleared even when there is no client, so nothing from the old
                // channel is polled against a new one.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));

                // Stop any pending invocations before setting the client to null.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        public void Process(Time currentTime)
        {
            // Calls between timeouts do nothing.
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Restarted before the work, so a throwing pass keeps this new interval; the
                // non-failing results below call Reset instead.
                _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                ProcessResult processApiResult = this.ProcessInternal(currentTime);
                // Cleared after a finished pass without an invalid-claims exception, so only
                // back-to-back failures trigger the stop below; passes that wait for the refreshed
                // token or for the login it sends keep it.
                if (processApiResult != ProcessResult.Continue && !_waitingClaimsTokenUpdate)
                {
                    _invalidClaimsTokenDetected = false;
                }
                // Continue, Success and Aborted all count as non-failing. Aborted comes back when
                // the entitlement token had expired and its renewal was requested.
                if (processApiResult != ProcessResult.Failed)
                {
                    _reconnectRetryTimer.Reset();
                    // Success while the channel is still connecting returns here without touching
                    // IsConnected.
                    if (processApiResult == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                    return;
                }
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));
                // Example: a pass throws and sets the flag, and a refresh is requested. Following
                // passes return Success while waiting, and Continue while the login is out, so the
                // flag is kept. If the new login throws again, this branch stops the retries; if
                // it succeeds, the flag is cleared.
                if (_invalidClaimsTokenDetected)
                {
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                    // If the provider declines the refresh, the action and wait flag stay as they
                    // were, so the next pass repeats its last step with the current token.
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        this._tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));
                _reconnectRetryTimer.Reset();
                // The login is redone only if the provider accepted the token id, and it is held
                // back until the new claims token arrives.
                if (_tokenProvider.UpdateTokenId(e.TokenId))
                {
                    this._tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));
                _reconnectRetryTimer.Reset();
                // Only the provider is told. The renewed entitlement token comes back through
                // HandleEntitlementTokensUpdatedAsync, which schedules an Update.
                _tokenProvider.UpdateTokenId(e.TokenId);
            }
            catch (Shared.Client.Logic.Exceptions.ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
                // Handled like a repeated invalid claims token: the timer is switched to
                // ForceNeverTimeout.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog($"Session not found."));
                _reconnectRetryTimer.Reset();
                // Logs in again on the existing channel and drops any wait for a claims token, so
                // the login is not held back.
                this._tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException e)
            {
                // This catch and the one below only log. The restart at the top of the try sets
                // the time of the next attempt.
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
            }

            // Reached after a Failed result or any caught exception.
            IsConnected = false;
        }

        private ProcessResult ProcessInternal(Time currentTime)
        {
            // Expired tokens fail the pass before any channel work, so an existing channel is
            // neither used nor disposed.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                // No reason to contact the controller. Both control channel and client-interface will restart.
                return ProcessResult.Failed;
            }

            // A dropped channel is disposed here, so the same pass creates a new one below.
            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog($"Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(_debugName.CreateCallerLog($"Creating a new connection."));
            IControlChannelClient controlChannelClient;
            try
            {
                // If the factory throws an IOException the pass fails and the field stays null, so
                // the next pass tries again.
                controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                return ProcessResult.Failed;
            }

            _controlChannelClient = controlChannelClient;
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            // A new channel always starts with a login, whatever action was pending on the old
            // one.
            this._tokenAction = TokenActions.Login;
            return ProcessApis(currentTime);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient?.Connection == Connection.Connected;
        }

        private ProcessResult ProcessApis(Time currentTime)
        {
            // Still connecting: nothing is sent and the pass counts as Success, so the timer is
            // Reset.
            if (!ControlChannelConnected())
            {
                return ProcessResult.Success;
            }

            // While a claims refresh is awaited the action stays Login, which also blocks the
            // update and site steps below.
            if (this._tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult loginResult = HandleLoginRequest(_controlChannelClient);
                // Aborted means the entitlement token expired and a renewal was requested.
                if (loginResult != ProcessResult.Aborted)
                {
                    if (loginResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    }

                    if (loginResult != ProcessResult.Success)
                    {
                        return loginResult;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                }
                else
                {
                    // The action stays Login, so the renewed token is sent with a login.
                    return loginResult;
                }

                // If no token came in while the login was out, nothing more is pending. Because of
                // this return, the site step waits for the next pass.
                if (!_hasIncomingTokenDuringRequest)
                {
                    this._tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                // Tokens will be updated on the next request.
                this._tokenAction = TokenActions.Update;
            }

            if (this._tokenAction == TokenActions.Update)
            {
                ProcessResult updateTokensResult = HandleUpdateTokensRequest(_controlChannelClient);
                // Aborted means there was no token to send, so the action drops to Nothing.
                if (updateTokensResult != ProcessResult.Aborted)
                {
                    if (updateTokensResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (updateTokensResult != ProcessResult.Success)
                    {
                        return updateTokensResult;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));
                    // A newer token arrived while this update was out. The action stays Update and
                    // the next pass sends it.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                this._tokenAction = TokenActions.Nothing;
            }

            // Sites are sent only once no token request is pending, so they always follow the
            // login and token updates.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // If there are at least some sites available we can defer the update of the sites to ensure that the site is not
                // available and only caused by a temporary disconnect.
                if (_pendingUnreachableSites.Any())
                {
                    // Example: the first pass that sees a non-empty list starts the timer and
                    // returns. Later passes return until it times out, and then the list is sent.
                    // An empty list skips this wait and is sent at once.
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                    {
                        _unreachableSiteTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                        return ProcessResult.Success;
                    }
                    if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }

                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
                _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);
                // Cleared so the same list is not sent twice; a list reported later is handled on
                // its own.
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }
            return ProcessResult.Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            // With no entitlement token the lifted comparison below is false, and the login goes
            // ahead with a null entitlement token.
            EntitlementTokenInfo? entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            DateTime? entitlementTokenExpiration = entitlementTokenInfo?.ExpirationTime;
            if (entitlementTokenExpiration < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                // Value is present here, because the lifted comparison is only true when an
                // expiration exists.
                _tokenProvider.UpdateTokenId(entitlementTokenInfo.Value.TokenId);
                return ProcessResult.Aborted;
            }

            // Created once, then reused on later passes until its result is read.
            _loginRequestHandler ??= CreateLoginRequest(controlChannelClient);
            if (_loginRequestHandler == null)
            {
                // No claims token: nothing was sent, and the pass is reported as Success.
                return ProcessResult.Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler requestHandler = _loginRequestHandler;
            // Cleared before GetResult, so the next login starts a new request even if reading
            // this result throws.
            _loginRequestHandler = null;
            return requestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code",
         Justification = "claimsToken can be null if _hasInvalidClaimsToken is ever reset")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ExpressionIsAlwaysNull")]
        private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
            // Device-claims and entitlement tokens may be null; only a missing claims token
            // prevents a login.
            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));
            // Cleared just before sending, so only tokens arriving while this login is out count
            // as incoming.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            _updateTokensRequestHandler ??= CreateTokenUpdateRequest(controlChannelClient);
            if (_updateTokensRequestHandler == null)
            {
                // Nothing to send: Aborted makes ProcessApis set the action to Nothing.
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler requestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            return requestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ExpressionIsAlwaysNull")]
        private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            // Client will send an empty array if we don't send any token so better to explicitly declare if we don't send a
            // specific token.
            var claimsToken = _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ? null : _tokenProvider.ClaimsToken;
            // Device claims are passed as they are; only the claims and entitlement tokens are
            // filtered by expiry.
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired ? null : _tokenProvider.GetEntitlementToken(_siteId);

            // With all three missing, no request is made and the caller reports Aborted.
            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
