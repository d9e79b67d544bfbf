/*
 * Stands in for network monitoring: it raises none of its events and relies on the interface's
 * default no-op Initialize, ProcessAsync and ResetTimeout.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// A <see cref="IDeviceNetworkLogic"/> that does nothing.
    /// </summary>
    public class NullDeviceNetworkLogic : IDeviceNetworkLogic
    {
        public event Func<Task>? OnSuspendAsync;
        public event Resume? OnResume;
        public event IpAddressChange? OnIpAddressChange;
        public void Dispose() { }
    }
}
