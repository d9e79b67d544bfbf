using System.Text.Json;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Json = Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Per-site text channel over the shared driver link: incoming messages are filtered by site id and
/// queued, outgoing ones are buffered until a newline.
/// </summary>
public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly object _writeLock = new();
    private readonly string _siteId;
    private string _sendBuffer = "";
    /// <summary>
    /// Unbounded, so a slow reader never blocks the driver callback; messages pile up until read.
    /// </summary>
    private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
    private readonly Interfaces.IVpnDriverControlChannelCommunication _vpnDriverCommunication;

    public VpnDriverControlChannel(Interfaces.IVpnDriverControlChannelCommunication vpnDriverCommunication,
        string siteId)
    {
        _siteId = siteId;
        _vpnDriverCommunication = vpnDriverCommunication;
        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
    }

    private void FilterIncomingMessage(string siteId, object message)
    {
        // All channels share one event source, so each drops messages for other sites.
        if (siteId != _siteId)
        {
            return;
        }

        var msgAsString = Json.Serializer.ToJson(message);

        try
        {
            _ = _incomingMessages.Writer.TryWrite(msgAsString);
        }
        catch (InvalidOperationException)
        {
            // Do nothing - we're shutting down. If this occurs a deadlock will occur after the invalid operation
            // exception where Dispose() Complete() will not be able to be used. Instead catch this exception and
            // cancel the read task. In debugging using this information, this problem occurs once the connection is
            // closed while using the CTRL-message channel.
        }
    }

    private void ConnectionChanged(bool connected)
    {
        if (!connected)
        {
            // Any loss of the driver link ends pending and future reads on every channel; the
            // token is never reset, so a new channel is needed after a reconnect.
            _cancellationTokenSource.Cancel();
        }
    }

    private void Disconnect(string siteId)
    {
        if (siteId != _siteId)
        {
            return;
        }

        _cancellationTokenSource.Cancel();
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            // this could throw an IOException
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as IOException so callers handle it like any other broken
            // stream.
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public void SendMessage(string message)
    {
        // The lock keeps concurrent senders from interleaving fragments in the shared buffer.
        lock (_writeLock)
        {
            // Gateway may split outgoing messages, so read until we have a complete message.
            _sendBuffer += message;
            // Only checks that a newline exists; the whole buffer, including any text after the
            // first newline, is parsed as one JSON document, so a malformed payload throws here
            // after the buffer was cleared.
            var endOfMessageIndex = _sendBuffer.IndexOf('\n');

            if (endOfMessageIndex == -1)
            {
                return;
            }

            var msg = _sendBuffer;
            _sendBuffer = "";

            // Assuming we're sending a complete JSON message, forward this as a strongly typed JsonDocument
            // message so the outer serializer doesn't re-encode entire message as a large string.
            // Assumes that the gateway sends and receives complete json messages and not a continuous stream.
            var jsonMessage = JsonDocument.Parse(msg);

            var contract = new VpnDriverControlChannelMessageContract
            {
                SiteId = _siteId,
                Message = jsonMessage
            };

            // this could throw an IOException
            _vpnDriverCommunication.SendControlChannelMessage(contract);
        }
    }

    public Task SendMessageAsync(string message)
    {
        // This is a blocking task
        return Task.Run(() => SendMessage(message));
    }

    public void Dispose()
    {
        _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
        _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
        _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
        try
        {
            _cancellationTokenSource.Cancel();
            // Cancelling first wakes pending readers before the writer completes.
            _incomingMessages.Writer.Complete();
        }
        catch (ThreadAbortException)
        {
            // Nothing to do
        }
    }
}
