using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public interface IControlChannelRequestHandler
{
    bool ResultCollected();

    /// <summary>The success flag; rethrows the error the request ended with.</summary>
    bool GetResult();
}

/// <summary>Collects the result of one gateway request, set on a thread-pool continuation and read by the main loop.</summary>
public class ControlChannelRequestHandler(string debugName) : IControlChannelRequestHandler
{
    private AsyncRequestResult<bool> _result;

    public Action<AsyncRequestResult<bool>, string> CreateRequest() => (result, method) =>
    {
        Log.Debug(debugName.CreateCallerLog($"Result of '{method}' collected."));
        Volatile.Write(ref _result, result);
    };

    public bool ResultCollected() => Volatile.Read(ref _result) != null;

    public bool GetResult()
    {
        var result = Volatile.Read(ref _result);
        if (result?.Error != null)
        {
            throw result.Error;
        }
        return result?.Result ?? false;
    }
}
