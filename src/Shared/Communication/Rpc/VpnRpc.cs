/*
 * Keeps a single newline-delimited JSON-RPC link to the VPN driver over a text communication from
 * the factory, with the driver's incoming calls dispatched to the service target. Connect closes
 * any previous link first. Close disposes the JSON-RPC object before its communication. Every
 * outgoing call goes through Current, which throws IOException when no link is set. The disconnect
 * handler and Close both take _rpc with Interlocked operations, so only one of them claims the
 * current link.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Communication.Rpc.Factory;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

public class RpcError
{
    public int Code { get; set; }
    public string Message { get; set; }

    public override string ToString() => $"{Code}: {Message}";
}

public class RpcException(RpcError rpcError) : Exception(rpcError.Message)
{
    public RpcError RpcError { get; } = rpcError;
}

/// <summary>
/// The JSON-RPC link to the VPN driver. Notifications and requests block; a driver error arrives as
/// RemoteInvocationException (wrapped in AggregateException by Request), a lost link as IOException or
/// AggregateException.
/// </summary>
public class VpnRpc(VpnDriverRpcService target, ITextCommunicationFactory factory)
{
    private JsonRpc _rpc;
    private ITextMessageCommunication _communication;

    public event Action OnDisconnected;

    public void Connect()
    {
        Close();
        _communication = factory.Create();
        var stream = _communication.AsStream("VpnRpc");
        var formatter = new SystemTextJsonFormatter();
        formatter.JsonSerializerOptions.IncludeFields = true;
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandlerWrapper(stream, stream, formatter), target)
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("VpnRpc")
        };
        // Only a link that is still the current one reports its loss; Close clears it first.
        rpc.Disconnected += (_, _) =>
        {
            if (Interlocked.CompareExchange(ref _rpc, null, rpc) == rpc)
            {
                OnDisconnected?.Invoke();
            }
        };
        _rpc = rpc;
        // _rpc is set before listening starts, so a drop right away still finds this link current
        // and raises OnDisconnected.
        rpc.StartListening();
    }

    public void Close()
    {
        Interlocked.Exchange(ref _rpc, null)?.Dispose();
        Interlocked.Exchange(ref _communication, null)?.Dispose();
    }

    public void Notification(string method, object parameter)
    {
        Current.NotifyAsync(method, Arguments(parameter)).Wait();
    }

    public void Request(string method, object parameter, int? timeoutMilliseconds)
    {
        // With no timeout, the token comes from a source that is never cancelled, so the call
        // waits for as long as the link lasts.
        using var timeout = timeoutMilliseconds is { } milliseconds ? new CancellationTokenSource(milliseconds) : new CancellationTokenSource();
        Current.InvokeWithCancellationAsync(method, Arguments(parameter), timeout.Token).Wait();
    }

    public T Request<T>(string method, object[] positionalParameters)
    {
        try
        {
            // GetResult rethrows the original exception unwrapped, unlike Wait in the calls above,
            // so the filter below can recognise a lost link.
            return Current.InvokeAsync<T>(method, positionalParameters).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
            throw new IOException(e.Message, e);
        }
    }

    private JsonRpc Current => _rpc ?? throw new IOException("Not connected to the VPN driver.");

    /// <summary>
    /// A null parameter sends an empty argument list, not one null argument.
    /// </summary>
    private static object[] Arguments(object parameter) => parameter == null ? [] : [parameter];
}
