/*
 * Turns links that carry whole text messages into a byte stream, and gives an in-memory pair of
 * linked ends. Each stream read takes one message, adds a newline and hands out its UTF-8 bytes
 * over as many reads as the buffers need. Each write decodes the bytes and sends the text at once.
 * The two pipe ends share two unbounded channels, crosswise. A pipe end buffers sent text up to
 * each newline and passes every finished line on as one message, so lines written through the
 * stream come out as the same messages.
 */
using System.Text;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>A text link that carries whole messages; a lost link throws IOException on read.</summary>
    public interface ITextMessageCommunication : IDisposable
    {
        Task<string> ReadMessageAsync();
        void SendMessage(string message);
        Task SendMessageAsync(string message);
    }

    /// <summary>Opens the link to the VPN driver; throws IOException when the driver can't be reached.</summary>
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }

    /// <summary>Opens the control-channel link of a site over the VPN driver.</summary>
    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication Create(string siteId);
    }
}

namespace Shared.Base.Stream
{
    public static class TextMessageCommunicationExtensions
    {
        /// <summary>
        /// A duplex stream over the link: each message read ends with a newline, and written text is sent as it
        /// comes. The link stays open when the stream is disposed.
        /// </summary>
        public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string name) => new TextMessageStream(communication, name);

        private sealed class TextMessageStream(ITextMessageCommunication communication, string name) : System.IO.Stream
        {
            private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
            private byte[] _message = [];
            private int _offset;

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                // A new message is read only once the last one is fully handed out; at the start
                // both are empty and zero, so the first read fetches. Example: "ab" becomes the 3
                // bytes "ab\n"; a 2-byte buffer gets "ab", the next read gets "\n", and the read
                // after that fetches a new message.
                if (_offset == _message.Length)
                {
                    // The added newline marks where the message ends for a reader that splits the
                    // stream into lines.
                    _message = Encoding.UTF8.GetBytes(await communication.ReadMessageAsync().WaitAsync(cancellationToken) + "\n");
                    _offset = 0;
                }
                var count = Math.Min(buffer.Length, _message.Length - _offset);
                _message.AsMemory(_offset, count).CopyTo(buffer);
                _offset += count;
                return count;
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
                ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

            public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

            public override void Write(byte[] buffer, int offset, int count)
            {
                // The decoder keeps the bytes of an unfinished UTF-8 character until the next
                // write, so a character split across two writes is sent whole. A write holding
                // only such bytes sends an empty text.
                var text = new char[_decoder.GetCharCount(buffer, offset, count)];
                _decoder.GetChars(buffer, offset, count, text, 0);
                communication.SendMessage(new string(text));
            }

            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            {
                // The send runs synchronously, so it is done before the completed ValueTask
                // returns; the token is not consulted.
                Write(buffer.ToArray(), 0, buffer.Length);
                return ValueTask.CompletedTask;
            }

            /// <summary>
            /// Nothing is held back here, because each write has already been sent.
            /// </summary>
            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override string ToString() => name;
        }
    }

    /// <summary>Two ends of an in-memory text link: the messages one end sends, the other reads. Disposing either end closes both.</summary>
    public sealed class TextMessagePipe : ITextMessageCommunication
    {
        private readonly Channel<string> _incoming;
        private readonly Channel<string> _outgoing;
        private string _sendBuffer = "";

        private TextMessagePipe(Channel<string> incoming, Channel<string> outgoing)
        {
            _incoming = incoming;
            _outgoing = outgoing;
        }

        /// <summary>
        /// Each end reads the channel that the other end writes to.
        /// </summary>
        public static (ITextMessageCommunication, ITextMessageCommunication) CreatePair()
        {
            var one = Channel.CreateUnbounded<string>();
            var other = Channel.CreateUnbounded<string>();
            return (new TextMessagePipe(one, other), new TextMessagePipe(other, one));
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incoming.Reader.ReadAsync();
            }
            catch (ChannelClosedException)
            {
                // Reads fail only after the channel is completed and empty, so messages sent
                // before Dispose can still be read.
                throw new IOException("The link is closed.");
            }
        }

        /// <summary>Text is sent in pieces; each message ends with a newline, which is not passed on.</summary>
        public void SendMessage(string message)
        {
            // The lock keeps concurrent sends from mixing their pieces in _sendBuffer.
            lock (_outgoing)
            {
                _sendBuffer += message;
                // Example: sending "a\nb" passes "a" on and keeps "b"; a later "c\n" passes "bc"
                // on. Text with no newline after it is not passed on.
                for (var end = _sendBuffer.IndexOf('\n'); end >= 0; end = _sendBuffer.IndexOf('\n'))
                {
                    // TryWrite on an unbounded channel fails only once the channel has been
                    // completed, that is after Dispose.
                    if (!_outgoing.Writer.TryWrite(_sendBuffer[..end]))
                    {
                        throw new IOException("The link is closed.");
                    }
                    _sendBuffer = _sendBuffer[(end + 1)..];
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
            // Completing both writers closes both directions, so the other end's sends and reads
            // fail as well.
            _incoming.Writer.TryComplete();
            _outgoing.Writer.TryComplete();
        }
    }
}
