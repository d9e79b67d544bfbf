/*
 * Exposes a text message channel as a newline-delimited JSON-RPC connection that serves incoming
 * calls through an RPC service object and sends outgoing contracts over the same connection. The
 * constructor builds one connection id and gives it to both the RPC service and the outgoing
 * logic. Start must be called before messages are processed. Disconnects surface through
 * OnDisconnect, and Dispose tears down both logic objects before the connection.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerLiveApp : IDisposable
    {
        public event Action OnDisconnect;
        private readonly JsonRpc _jsonRpc;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

        private object JsonRpcService { get; }

        public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb)
        {
            var connectionId = Guid.NewGuid(); //Generate new guid because we create new connection every time.
            _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
            // The same connectionId goes to the outgoing logic below, so both directions share one
            // id per connection.
            JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, connectionId);

            var stream = communication.AsStream("EmpowerRpc");
            var messageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
            _jsonRpc = new NoStackTraceJsonRpc(messageHandler, JsonRpcService)
            {
                ExceptionOptions = ExceptionSettings.UntrustedData,
                TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
            };
            _jsonRpc.Disconnected += JsonRpcOnDisconnected;

            var contractSender = new EmpowerContractSender(_jsonRpc);

            _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, contractSender, connectionId);
        }

        private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            // Stream errors and local disposal are expected endings, so only other reasons are
            // logged; OnDisconnect still fires in every case, even with null args.
            if (args != null && args.Reason != DisconnectedReason.StreamError && args.Reason != DisconnectedReason.LocallyDisposed)
            {
                Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
            }

            OnDisconnect?.Invoke();
        }

        public void Start()
        {
            _jsonRpc.StartListening();
        }

        public async Task<bool> PingAsync(int timeoutMilliseconds)
        {
            try
            {
                using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
                // A notification gets no reply, so true only means the message was sent before the
                // timeout; any exception, including cancellation, yields false.
                await _jsonRpc.NotifyWithParameterObjectAsync("ping", new { }).WithCancellation(tokenSource.Token);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
            
            _jsonRpc.Dispose();
        }
    }
}
