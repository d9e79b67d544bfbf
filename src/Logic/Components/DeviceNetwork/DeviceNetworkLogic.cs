using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork
{

    public delegate void Resume();
    public delegate void IpAddressChange();

    /// <summary>
    /// A logic component that periodicaly checks if the device changed network.
    /// </summary>
    public class DeviceNetworkLogic : IDeviceNetworkLogic
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly RetryTimer _checkDeviceNetworkRetryTimer;
        private bool _suspended = false;
        /// <summary>
        /// Null until Initialize runs; ProcessAsync dereferences it, so Initialize must be called
        /// first.
        /// </summary>
        private HashSet<(string concreteNetworkName, string ipAddress)>? _adapterIps;
        /// <summary>
        /// Static, so repeated identical errors are logged at warning level once across all
        /// instances and then at debug level.
        /// </summary>
        private static string _loggedErrorMessage = "";

        /// <summary>
        /// How often we check for device network changes.
        /// </summary>
        private const int NetworkCheckFrequency = 30;
        private NetworkChangeSubscription? _networkChangeSubscription;

        public DeviceNetworkLogic(
            ITokenProvider tokenProvider,
            SiteStatusProvider siteStatusProvider,
            ISystemInformationProvider systemInformationProvider)
        {
            _tokenProvider = tokenProvider;
            _siteStatusProvider = siteStatusProvider;
            _systemInformationProvider = systemInformationProvider;
            _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
        }

        /// <summary>
        /// Called when the device is on a trusted network.
        /// </summary>
        public event Func<Task>? OnSuspendAsync;

        /// <summary>
        /// Called when the device has left a trusted network.
        /// </summary>
        public event Resume? OnResume;

        /// <summary>
        /// Called when the IP address of the device changes.
        /// </summary>
        public event IpAddressChange? OnIpAddressChange;

        public void Initialize()
        {
            Log.Debug("Getting initial network info.");
            _adapterIps = GetValidAdapterIps();
            Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
            // The subscription only resets the timer; the actual comparison still happens on the
            // next ProcessAsync call.
            _networkChangeSubscription = new NetworkChangeSubscription(() => ResetTimeout());
        }

        // Simplified getter of network interface information.
        private HashSet<(string concreteNetworkName, string ipAddress)> GetValidAdapterIps()
        {
            try
            {
                var validNetworks = new HashSet<(string concreteNetworkName, string ipAddress)>();

                var networkInterfaces = _systemInformationProvider.GetFilteredNetworkInterfaces();

                foreach (var networkInterface in networkInterfaces)
                {
                    Log.Debug($"Checking adapter {networkInterface.Name}.");

                    // The lowercased description, not the adapter name, is paired with each
                    // address, so two adapters sharing a description and address collapse into one
                    // entry.
                    string description = networkInterface.Description.ToLower();

                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                        continue;
                    }

                    var ipProperties = networkInterface.GetIPProperties();

                    foreach (var ip in ipProperties.UnicastAddresses) // For each IP address in the network adapter.
                    {
                        Log.Debug($"Processing address {ip.Address} for adapter {networkInterface.Name}.");

                        byte[] ipBytes = ip.Address.GetAddressBytes();
                        string ipString = ip.Address.ToString();

                        // Only IPv4 and IPv6 addresses are kept; every other address family is
                        // skipped.
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // IPv4 address.
                        {
                            // Ignore if:
                            // - unspecified 0.*
                            // - loopback 127.0.0.1
                            // - link-local 169.254.0.0/16
                            // - broadcast 255.255.255.255
                            // - multicast 224.0.0.0/4 (Top 4 bits: 1110)
                            if (ipString.StartsWith("0.") ||
                                ipString.StartsWith("127.") ||
                                ipString.StartsWith("169.254.") ||
                                ipString == "255.255.255.255" ||
                                ((ipBytes[0] & 0b11110000) == 0b11100000)) continue;
                        }
                        else if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) // IPv6 address.
                        {
                            // Ignore if:
                            // - unspecified :: (all 0-bytes)
                            // - loopback ::1
                            // - link-local fe80::/10
                            // - addresses starting with 2001::
                            if (ipBytes.All(x => x == 0) ||
                                ipString == "::1" ||
                                (ipBytes[0] == 0xfe && (ipBytes[1] & 0b11000000) == 0b10000000) ||
                                ipString.StartsWith("2001::")) continue;
                        }
                        else
                        {
                            continue; // Ignore irregular unsupported address.
                        }

                        // Used to identify changes.
                        validNetworks.Add((description, ipString));
                    }
                }

                return validNetworks;
            }
            catch (Exception e)
            {
                Log.Warn($"GetValidAdapterIps exception: {e}");
            }

            return new HashSet<(string concreteNetworkName, string ipAddress)>();
        }

        /// <summary>
        /// Check if the network interfaces have changed.
        /// Raising <see cref="IDeviceNetworkLogic.OnIpAddressChange"/> upon changes, raising
        /// <see cref="IDeviceNetworkLogic.OnSuspendAsync"/> when switching to a trusted network
        /// and <see cref="IDeviceNetworkLogic.OnResume"/> when switching to untrusted network.
        /// </summary>
        public async Task ProcessAsync(Time currentTime)
        {
            // When the site is suspended while we are not, then do nothing.
            if (_siteStatusProvider.Suspended && !_suspended)
                return;

            // When not timed out, then do nothing.
            if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
                return;

            // An empty result is ignored below, so a failed or momentarily empty read never
            // replaces the stored set or raises a change.
            var newAdapterIps = GetValidAdapterIps(); // This is used only for comparisons for changes - not for state saving.

            // SetEquals compares regardless of order, so only a real addition or removal of an
            // adapter/address pair counts as a change.
            if (newAdapterIps.Any() && !_adapterIps!.SetEquals(newAdapterIps))
            {
                Log.Info($"Device IP address has changed.\n" +
                                  $"Before: {string.Join(", ", _adapterIps!)}\n" +
                                  $"After: {string.Join(", ", newAdapterIps)}");

                _adapterIps = newAdapterIps;

                // Detected IP changed. Informs that something changed on a certain network.
                OnIpAddressChange?.Invoke();
            }

            // Rearm timer for next network configuration check.
            _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

            // The suffix may be null when there is no authorization data; the match result for
            // null is decided by ContainsMatchingDnsSuffix.
            string? trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;

            Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
            // Findings are logged only while not suspended, which keeps the log quiet during
            // repeated checks on a trusted network.
            bool logWhatYouFind = !_suspended;

            // Loops through adapters and check if DNS suffix string contains the trusted domain.
            if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
            {
                if (_suspended) // We are already suspended, so exit.
                {
                    return;
                }

                Log.Info($"Running on a trusted network. Suspending.");

                // The Dns suffix has been detected
                await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);

                _suspended = true;
                return;
            }

            if (_suspended)
            {
                Log.Info($"Running on an untrusted network. Resuming.");
                // Resume is raised at most once per suspension because the flag is cleared right
                // after.
                OnResume?.Invoke();
                _suspended = false;
            }
        }

        /// <summary>
        /// Loops through adapters and check if dns suffix string contains the specified trusted domain.
        /// </summary>
        private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
        {
            try
            {
                var dnsSuffixes = _systemInformationProvider.GetFilteredDnsSuffixes();

                // Any exception is treated as an untrusted network, so a failed lookup resumes a
                // suspended client.
                return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
            }
            catch (Exception exception)
            {
                var message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {exception.Message}";

                if (message != _loggedErrorMessage)
                {
                    _loggedErrorMessage = message;
                    Log.Warn(message);
                } else
                {
                    Log.Debug(message);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs on the NetworkChange event thread, not the processing loop, so it only touches the
        /// timer.
        /// </summary>
        public void ResetTimeout(int? addSeconds = null)
        {
            _checkDeviceNetworkRetryTimer.Reset();
            // The 3-second buffer delays the next check so adapters can settle after an address
            // change.
            _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds ?? 3); // Give some time for network interface to be ready before we try to access the network interface info.
        }

        /// <summary>
        /// Disposes the network change subscription.
        /// </summary>
        public void Dispose()
        {
            _networkChangeSubscription?.Dispose();
        }
    }
}
