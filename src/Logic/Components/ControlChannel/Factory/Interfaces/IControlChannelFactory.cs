using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

public interface IControlChannelFactory
{
    /// <summary>Throws IOException when the link can't be opened.</summary>
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

    /// <summary>Stops any pending invocations of the current client.</summary>
    void CleanUp();
}
