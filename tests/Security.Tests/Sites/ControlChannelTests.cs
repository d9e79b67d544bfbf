/*
 * Checks that a control-channel request with no answer gets cancelled. The class acts as its own
 * link factory: it hands the channel the client end of an in-memory pipe and keeps the gateway
 * end. The test then reads the request and waits for a $/cancelRequest naming its id. It answers
 * that with a cancellation error and expects the result to throw IOException.
 */
using System.Text.Json.Nodes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;

namespace Security.Tests.Sites;

/// <summary>A gateway's control channel, built as the gateway logic builds it, over a link whose gateway end the test plays.</summary>
public sealed class ControlChannelTests : ITextMessageCommunicationFactory
{
    /// <summary>
    /// The pipe end the channel does not get, filled by Create; the test reads it only after
    /// CreateControlChannelClient, so Create must have run by then.
    /// </summary>
    private ITextMessageCommunication _gatewayEnd;

    ITextMessageCommunication ITextMessageCommunicationFactory.Create(string siteId)
    {
        (var client, _gatewayEnd) = TextMessagePipe.CreatePair();
        return client;
    }

    [Fact]
    public async Task ARequestTheGatewayDoesNotAnswerIsCancelledAfterTheTimeout()
    {
        var factory = new ControlChannelFactory(1, "siteA", "gwA1", "gwA1", this, null, null, null, null, null);
        var request = factory.CreateControlChannelClient(null).BeginUpdateTokens(null, null, null);
        var id = JsonNode.Parse(await _gatewayEnd.ReadMessageAsync())!["id"]!.GetValue<int>();

        // The second message must be the cancel for the request's id; 45 seconds bounds the wait
        // for it, so a missing cancel fails instead of hanging.
        var cancel = JsonNode.Parse(await _gatewayEnd.ReadMessageAsync().WaitAsync(TimeSpan.FromSeconds(45)))!;
        Assert.Equal("$/cancelRequest", cancel["method"]!.GetValue<string>());
        Assert.Equal(id, cancel["params"]!["id"]!.GetValue<int>());
        // Answers the cancel the way a gateway would, with error code -32800, so the pending
        // request completes as failed.
        _gatewayEnd.SendMessage($$$"""{"jsonrpc":"2.0","id":{{{id}}},"error":{"code":-32800,"message":"Request canceled"}}""" + "\n");
        await Wait.UntilAsync(request.ResultCollected, 10);
        Assert.Throws<IOException>(() => request.GetResult());
    }
}
