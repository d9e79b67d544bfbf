using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>A text link over a connected socket: one message per line each way.</summary>
public sealed class SocketTextMessageCommunication : ITextMessageCommunication
{
    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;
    private readonly object _writeLock = new();

    public SocketTextMessageCommunication(Socket socket)
    {
        _socket = socket;
        // The stream owns the socket, so disposing the stream also closes the socket.
        _stream = new NetworkStream(socket, ownsSocket: true);
        // No byte-order mark is expected in what is read.
        _reader = new StreamReader(_stream, new UTF8Encoding(false));
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            // A null line means the peer closed the link; it becomes the same IOException that a
            // disposed link gives.
            return await _reader.ReadLineAsync().ConfigureAwait(false) ?? throw new IOException("The link is closed.");
        }
        catch (ObjectDisposedException)
        {
            throw new IOException("The link is closed.");
        }
    }

    /// <summary>The text is written as it comes; the sender ends each message with a newline.</summary>
    public void SendMessage(string message)
    {
        // Concurrent senders would interleave bytes; the lock keeps each message whole.
        lock (_writeLock)
        {
            try
            {
                // GetBytes emits no byte-order mark.
                _stream.Write(Encoding.UTF8.GetBytes(message));
            }
            catch (ObjectDisposedException)
            {
                throw new IOException("The link is closed.");
            }
        }
    }

    public Task SendMessageAsync(string message)
    {
        SendMessage(message);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _socket.Dispose();
        _stream.Dispose();
    }
}
