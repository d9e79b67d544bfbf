/*
 * Builds gateway logic for a named site and gateway by looking both up in the current
 * authorization data, and reports how many gateways a site has. The dependencies given at
 * construction are shared by every control channel factory and gateway logic it creates. The
 * control channel factory and the retry timers are new on each call.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly LogPackageHandler _logPackageHandler;

        public GatewayLogicFactory(
            ITextMessageCommunicationFactory vpnCommunicationFactory,
            ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,
            ISiteStatusProvider siteStatusProvider,
            IRemedyConsumer remedyConsumer,
            LogPackageHandler logPackageHandler)
        {
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _tokenProvider = tokenProvider;
            _deviceTokenConsumer = deviceTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _logPackageHandler = logPackageHandler;
        }

        /// <summary>
        /// Returns null, without logging, when there is no authorization data, no token whose site
        /// name equals siteId, or no gateway with that name in the site.
        /// </summary>
        public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
        {
            // Find returns the first matching token, so if two tokens carry the same site name,
            // only the first one's gateways are searched.
            var token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
            var gatewayInfo = token?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            if (gatewayInfo == null)
            {
                return null;
            }

            // The site's API version comes from the matched token, so the control channel is built
            // for that site's version.
            var controlChannelFactory = new ControlChannelFactory(token!.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);

            // Both timers are fresh instances, so retry state is never shared between gateways
            // created by this factory.
            var reconnectRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
            var unreachableSiteTimer = new RetryTimerIncreasing(3, 10, RetryTimer.Behavior.Inactive);

            Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

            return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceTokenConsumer, reconnectRetryTimer, unreachableSiteTimer);
        }

        /// <summary>
        /// Gives 0 when there is no authorization data or no token for the site, the same as a site
        /// with an empty gateway list.
        /// </summary>
        public int GetNumberOfGateways(string siteId)
        {
            var token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
            return token?.SiteInfo.Gateways.Count ?? 0;
        }
    }
}
