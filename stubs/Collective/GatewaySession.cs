// Part of the stand-in for the collective's servers: a tunnel to a gateway, which is also the session a
// login makes on it. Records are [0xFA][subtype][length u16 BE][payload]; a JSON-RPC message goes in one
// JSONRPC record, or in FRAGMENT records when it is too long for one.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

public sealed class GatewaySession
{
    private readonly SslStream stream;
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> calls = new();
    private int lastId;

    internal GatewaySession(SslStream stream)
    {
        this.stream = stream;
    }

    public string User { get; internal set; }
    public string ClaimsTokenId { get; internal set; }
    public string EntitlementTokenId { get; internal set; }
    public string DeviceClaims { get; internal set; }
    public IReadOnlyList<string> UnreachableSites { get; internal set; }
    public int Logins { get; internal set; }
    public int TokenUpdates { get; internal set; }
    internal bool LoggedIn { get; set; }
    internal bool Closed { get; private set; }

    // The client's result; GatewayCallException for an error response, IOException when the tunnel closes first.
    public async Task<JsonNode> CallAsync(string method, JsonNode parameters, TimeSpan? timeout = null)
    {
        var id = Interlocked.Increment(ref lastId);
        var call = calls[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters?.DeepClone() });
            var response = await call.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(20));
            return response["error"] is JsonObject error
                ? throw new GatewayCallException((int?)error["code"] ?? -1, error["message"]?.ToString())
                : response["result"]?.DeepClone();
        }
        finally
        {
            calls.TryRemove(id, out _);
        }
    }

    public Task NotifyAsync(string method, JsonNode parameters)
    {
        return SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters?.DeepClone() });
    }

    // Forgets the session and tells the client; the tunnel stays open.
    public void Remove(string reason)
    {
        LoggedIn = false;
        try
        {
            NotifyAsync("session-removed", new JsonObject { ["reason"] = reason }).GetAwaiter().GetResult();
        }
        catch (IOException)
        {
        }
    }

    public void Drop()
    {
        Closed = true;
        stream.Dispose();
        foreach (var call in calls.Values)
        {
            call.TrySetException(new IOException("The tunnel closed"));
        }
    }

    // Reads records until the tunnel closes: answers PING, joins FRAGMENTs and hands on JSON-RPC messages.
    internal async Task ReadAsync(Func<JsonObject, Task> onMessage)
    {
        var header = new byte[4];
        var fragments = new MemoryStream();
        byte fragmentSubtype = 0;
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2))];
            await stream.ReadExactlyAsync(payload);
            var subtype = header[0] == 0xFA ? header[1] : throw new InvalidDataException("Not a tunnel record");
            if (subtype == 0x08 && payload.Length >= 6)
            {
                if (fragments.Length == 0)
                {
                    fragmentSubtype = payload[0];
                    fragments.WriteByte(payload[1]);
                }
                fragments.Write(payload, 6, payload.Length - 6);
                if (BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(2)) != 0)
                {
                    continue;
                }
                (subtype, payload) = (fragmentSubtype, fragments.ToArray());
                fragments.SetLength(0);
            }
            if (subtype == 0x02)
            {
                await WriteAsync([[0xFA, 0x03, header[2], header[3], .. payload]]);
            }
            else if (subtype == 0x07 && payload.Length > 0 && Decode(payload) is JsonObject message)
            {
                await onMessage(message);
            }
        }
    }

    // Sends a JSON-RPC message (comp 0), in FRAGMENT records of at most 65529 data bytes when too long for one record.
    internal Task SendAsync(JsonNode message)
    {
        var data = Encoding.UTF8.GetBytes(message.ToJsonString());
        if (data.Length < ushort.MaxValue)
        {
            return WriteAsync([Record(0x07, [0, .. data])]);
        }
        return WriteAsync(data.Chunk(65529).Select((chunk, i) =>
        {
            var remaining = data.Length - i * 65529 - chunk.Length;
            return Record(0x08, [0x07, 0, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining, .. chunk]);
        }).ToList());
    }

    internal async Task WriteAsync(List<byte[]> records)
    {
        await writing.WaitAsync();
        try
        {
            foreach (var record in records)
            {
                await stream.WriteAsync(record);
            }
            await stream.FlushAsync();
        }
        catch (ObjectDisposedException e)
        {
            throw new IOException("The tunnel closed", e);
        }
        finally
        {
            writing.Release();
        }
    }

    internal void Complete(JsonObject response)
    {
        if ((int?)response["id"] is int id && calls.TryRemove(id, out var call))
        {
            call.TrySetResult(response);
        }
    }

    private static byte[] Record(byte subtype, byte[] payload)
    {
        return [0xFA, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];
    }

    private static JsonNode Decode(byte[] payload)
    {
        try
        {
            return payload[0] switch
            {
                0 => JsonNode.Parse(payload.AsSpan(1)),
                2 => JsonNode.Parse(new ZLibStream(new MemoryStream(payload, 1, payload.Length - 1), CompressionMode.Decompress)),
                _ => null,
            };
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            return null;
        }
    }
}

public sealed class GatewayCallException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
