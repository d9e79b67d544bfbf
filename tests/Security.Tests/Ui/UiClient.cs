/*
 * Connects to the client program's Unix socket as a UI and speaks newline-delimited JSON-RPC over
 * it. It makes calls and records the notifications the program sends back. ConnectAsync retries
 * until the socket accepts, and the constructor wires up the notification handlers before
 * listening starts. Tests then poll the recorded state: every model pushed by setModel is kept,
 * and ModelAsync waits for the newest one to meet a condition.
 */
using System.Net.Sockets;
using System.Text.Json;
using StreamJsonRpc;

namespace Security.Tests.Ui;

/// <summary>A companion UI of the test's own: newline-delimited JSON-RPC on the client's Unix socket.</summary>
public sealed class UiClient : IAsyncDisposable
{
    private readonly Socket _socket;
    /// <summary>
    /// Every model received, in arrival order. Access is guarded by locking this list.
    /// </summary>
    private readonly List<JsonElement> _models = new();

    private UiClient(Socket socket)
    {
        _socket = socket;
        var stream = new NetworkStream(socket, ownsSocket: true);
        Rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        // StreamJsonRpc needs local targets added before StartListening. Once listening starts,
        // incoming notifications reach these handlers.
        Rpc.AddLocalRpcTarget(new Notifications(this));
        Rpc.StartListening();
    }

    public JsonRpc Rpc { get; }
    public List<string> SamlLinks { get; } = new();
    public List<string> WebLinks { get; } = new();
    public List<string> StoredSettings { get; } = new();
    public int Pings { get; private set; }

    public JsonElement Model
    {
        get
        {
            lock (_models)
            {
                // Before the first setModel arrives, this is the default JsonElement, whose
                // ValueKind is Undefined.
                return _models.LastOrDefault();
            }
        }
    }

    public static async Task<UiClient> ConnectAsync(string socketPath)
    {
        // Retries every 100 ms for up to 30 s while the connect fails with a SocketException.
        // After the deadline the filter stops matching and the exception reaches the caller.
        var end = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
                return new UiClient(socket);
            }
            catch (SocketException) when (DateTime.UtcNow < end)
            {
                // The failed socket is disposed, and the next attempt creates a new one.
                socket.Dispose();
                await Task.Delay(100);
            }
        }
    }

    public Task<T> CallAsync<T>(string method, params object[] arguments) => Rpc.InvokeAsync<T>(method, arguments);

    public Task CallAsync(string method, params object[] arguments) => Rpc.InvokeAsync(method, arguments);

    /// <summary>The newest model once it meets the condition.</summary>
    public async Task<JsonElement> ModelAsync(Func<JsonElement, bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var model = Model;
            // The ValueKind check skips the Undefined default before the first model arrives, so
            // condition is never called on it.
            if (model.ValueKind == JsonValueKind.Object && condition(model))
            {
                return model;
            }
            Assert.True(DateTime.UtcNow < end, $"timed out; last model {model}");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Rpc.Dispose();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Receives the program's notifications. Each handler takes its parameters as one JSON object
    /// and records the result on the owning UiClient, where tests poll the lists and the counter.
    /// </summary>
    private sealed class Notifications(UiClient client)
    {
        [JsonRpcMethod("setModel", UseSingleObjectParameterDeserialization = true)]
        public void SetModel(JsonElement model)
        {
            lock (client._models)
            {
                // Clone makes the element independent of the message's JSON document, which may be
                // released after the handler returns.
                client._models.Add(model.Clone());
            }
        }

        [JsonRpcMethod("samlLink", UseSingleObjectParameterDeserialization = true)]
        public void SamlLink(JsonElement link) => client.SamlLinks.Add(link.GetProperty("url").GetString());

        [JsonRpcMethod("webLink", UseSingleObjectParameterDeserialization = true)]
        public void WebLink(JsonElement link) => client.WebLinks.Add(link.GetProperty("url").GetString());

        [JsonRpcMethod("storedSettings", UseSingleObjectParameterDeserialization = true)]
        public void StoredSettings(JsonElement settings) => client.StoredSettings.Add(settings.GetProperty("storedSettingsBlob").GetString());

        [JsonRpcMethod("ping", UseSingleObjectParameterDeserialization = true)]
        public void Ping(JsonElement _) => client.Pings++;
    }
}
