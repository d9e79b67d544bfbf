using System.Diagnostics;
using System.IO.Pipelines;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

/// <summary>
/// Newline-delimited JSON-RPC messages on a pair of streams. A message is written to the stream before
/// its send completes, so closing the link right after a notification does not lose it.
/// </summary>
public class NewLineDelimitedMessageHandlerWrapper(Stream writer, Stream reader, IJsonRpcMessageTextFormatter formatter)
    : NewLineDelimitedMessageHandler(PipeWriter.Create(writer), PipeReader.Create(reader), formatter);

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
