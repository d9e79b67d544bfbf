using System.Diagnostics;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

/// <summary>Newline-delimited JSON-RPC messages on a pair of streams.</summary>
public class NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader, IJsonRpcMessageTextFormatter formatter)
    : NewLineDelimitedMessageHandler(writer, reader, formatter);

public static class LogTraceSourceCreator
{
    /// <summary>A trace source that writes JSON-RPC warnings and errors to the log.</summary>
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        var traceSource = new TraceSource(name, SourceLevels.Warning);
        traceSource.Listeners.Clear();
        traceSource.Listeners.Add(new LogTraceListener(name));
        return traceSource;
    }

    private sealed class LogTraceListener(string name) : TraceListener
    {
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message) => Log.Warn($"{name}: {message}");
    }
}
