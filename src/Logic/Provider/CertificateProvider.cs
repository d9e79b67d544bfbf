/*
 * Holds the CA and VPN client certificates for a controller connection and raises an update event
 * whenever either property is assigned. RetrieveCaCertificate prefers a copy in storage, keyed by
 * the controller host, and falls back to the controller's fetcher unless the caller demands a
 * stored copy. RetrieveVpnCertificate reuses a stored client certificate unless a VPN force-update
 * is pending. Otherwise it generates a key pair, has the controller sign the public key, combines
 * the two and stores the result. The token provider supplies the user's distinguished name, which
 * is used for logging and for locating the stored certificate to remove.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;

        private string _caCertificate;
        private string? _vpnCertificate;

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new SslProvider())
        {
        }
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;

        public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

        /// <summary>
        /// Every assignment raises OnCaCertificateUpdated, even when the new value equals the old
        /// one, and unlike VpnCertificate the setter is public.
        /// </summary>
        public string CaCertificate
        {
            get => _caCertificate;

            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Read by RetrieveVpnCertificate: VpnCert forces a new certificate even when one is
        /// stored, and a successful signing resets it to NoUpdate.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// Set only inside this class, and each assignment, including clearing it to null, raises
        /// OnVpnCertificateUpdated.
        /// </summary>
        public string? VpnCertificate
        {
            get => _vpnCertificate;
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Returns null when the certificate came from storage and returns the fetched certificate
        /// when it came from the controller, so a non-null result marks a certificate that was not
        /// found in storage. The lookup uses the storage parameter, not the injected
        /// _secureStorage.
        /// </summary>
        public string? RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
        {
            var certificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
            if (!string.IsNullOrEmpty(certificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = certificate;
                return null;
            }

            // With throwIfNotStoredInSystem set, a missing stored certificate ends the attempt
            // with an exception instead of fetching one from the controller.
            if(throwIfNotStoredInSystem)
            {
                Log.Warn($"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
                throw new CertificateInvalidException(invalidatedStoredCertificate:false);
            }

            Log.Info($"No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        /// <summary>
        /// Stores the upcoming CA certificate in _secureStorage under the controller host. A
        /// not-found response means none exists and is only logged, while any other exception
        /// propagates to the caller.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
        {
            try
            {
                Log.Info($"Checking next CA certificate.");
                var nextCertificate = fetcher.GetNextCaCertificate();
                Log.Info($"Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCertificate);
            }
            catch ( HttpNotFoundException )
            {
                Log.Info($"No next CA certificate in the system.");
            }
        }

        /// <summary>
        /// Clears only the in-memory VPN certificate, which raises OnVpnCertificateUpdated; the
        /// stored copy is left alone, see RemoveClientCertificate.
        /// </summary>
        public void CleanLoginTokens()
        {
            VpnCertificate = null;
        }

        /// <summary>
        /// Returns an empty SpaConfig when the site has no SPA key; otherwise the name falls back
        /// to the site id when SpaKeyName is null.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            SpaConfig spaConfig = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }
            return spaConfig;
        }

        /// <summary>
        /// Returns true when VpnCertificate ends up holding a certificate from storage or a newly
        /// signed one, and false when the controller did not sign. ClaimsToken must be set, because
        /// its distinguished name is read first.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
        {
            var authenticatedUser = _tokenProvider.ClaimsToken.Info.DistinguishedName;

            // Check for VPN certificate:
            var storageVpnCertificate = storage.FetchClientCertificate(storageName);
            // A stored certificate is reused only if no VPN force-update is pending; with
            // CertificationForceUpdate equal to VpnCert the stored one is replaced even though it
            // exists.
            if (!string.IsNullOrEmpty(storageVpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                VpnCertificate = storageVpnCertificate;
                Log.Info($"VPN certificate found in secure storage for '{authenticatedUser}'.");
                return true;
            }

            string? logMessage = null;
            
            // Whether a certificate is already loaded only selects the log wording for a first
            // retrieval versus a replacement.
            if (VpnCertificate == null)
            {
                logMessage = $"No VPN certificate found in secure storage for '{authenticatedUser}'. Generating a new key pair.";
            }
            else
            {
                logMessage = $"VPN certificate needs to be updated for '{authenticatedUser}'. Generating a new key pair.";
            }
            
            if (logMessage != null)
            {
                Log.Info(logMessage);
            }

            // Generate new VPN certificate
            var keyPair = _sslProvider.GenerateKeyPair();
            Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");
            if (!SignVpnCertificate(keyPair.PublicKey, out var newVpnCertificate, fetcher))
            {
                Log.Error($"VPN certificate signing for '{authenticatedUser}' has failed.");
                // On failure VpnCertificate is set to whatever storage held, which may be null or
                // empty, and the force-update flag stays set, so the next call tries again.
                VpnCertificate = storageVpnCertificate;
                return false;
            }
            Log.Info($"New VPN certificate for '{authenticatedUser}' is retrieved from controller.");
            Log.Debug(newVpnCertificate);
            // The flag is cleared only after signing succeeds.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info($"VPN certificate retrieved for {authenticatedUser}.");
            // The SSL provider combines the signed certificate with the generated key pair before
            // the result is published and written to storage under storageName.
            VpnCertificate = _sslProvider.CreateCertificate(keyPair, newVpnCertificate);
            storage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        /// <summary>
        /// Success means the fetcher returned a non-null signed certificate; on failure the out
        /// value is null.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
        {
            vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
            return vpnCertificate != null;
        }

        /// <summary>
        /// Does nothing without a claims token, because the storage name is built from the
        /// controller URL and the user's distinguished name.
        /// </summary>
        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            if (_tokenProvider.ClaimsToken == null)
                return;
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
