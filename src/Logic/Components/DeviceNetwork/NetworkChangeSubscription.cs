using System;
using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// Subscription wrapper than handles the
    /// <see cref="NetworkChange.NetworkAddressChanged"/> event,
    /// automatically subscribing on creation and unsubscribing upon disposal.
    /// </summary>
    public class NetworkChangeSubscription : INetworkChangeSubscription
    {
        private readonly NetworkAddressChangedEventHandler _handler;
        private readonly bool _subscribed;

        /// <summary>
        /// Subscribes to network changes at construction and unsubscribes when disposed.
        /// </summary>
        /// <param name="onChangeReset">Optional method to call as response to the event.</param>
        public NetworkChangeSubscription(Action? onChangeReset)
        {
            // The handler is stored so that the same delegate instance can be removed in Dispose.
            _handler = (_, _) => onChangeReset?.Invoke();

            try
            {
                NetworkChange.NetworkAddressChanged += _handler;
                // Set only after a successful subscription, so Dispose skips unsubscribing when
                // adding failed.
                _subscribed = true;
            }
            catch (NetworkInformationException exception)
            {
                // A failed subscription is logged but not rethrown; the caller then relies on
                // periodic checks alone.
                Log.Warn("Failed to add network address change listener: " + exception.GetMessage());
            }
        }

        /// <summary>
        /// Disposing a subscription also removes the subscription
        /// to the <see cref="NetworkChange.NetworkAddressChanged"/> event.
        /// </summary>
        public void Dispose()
        {
            if (!_subscribed)
                return;

            try
            {
                NetworkChange.NetworkAddressChanged -= _handler;
            }
            catch (NetworkInformationException exception)
            {
                // Unsubscribe failures are logged and swallowed so disposal never throws.
                Log.Warn("Failed to remove network address change listener: " + exception.GetMessage());
            }
        }
    }
}
