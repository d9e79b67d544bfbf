using System;
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// A logic component that periodicaly checks if the device changed network.
    /// </summary>
    public interface IDeviceNetworkLogic: IDisposable
    {
        /// <summary>
        /// Called when the device is on a trusted network.
        /// </summary>
        event Func<Task>? OnSuspendAsync;

        /// <summary>
        /// Called when the device has left a trusted network.
        /// </summary>
        event Resume? OnResume;

        /// <summary>
        /// Called when the IP address of the device changes.
        /// </summary>
        event IpAddressChange? OnIpAddressChange;

        /// <summary>
        /// Initialize the logic. To be called as soon as possible after creation.
        /// </summary>
        void Initialize() { }

        /// <summary>
        /// Process the logic.
        /// </summary>
        Task ProcessAsync(Time currentTime) => Task.CompletedTask;

        /// <summary>
        /// To be called when going to sleep mode, to avoid changes that includes device switching while in sleep.
        /// </summary>
        /// <param name="addSeconds">Add time to timeout before retest on checking for network changes. (optional)</param>
        void ResetTimeout(int? addSeconds = null) { }
    }
}
