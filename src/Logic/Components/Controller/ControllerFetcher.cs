/*
 * Wraps an injected REST fetcher to call a controller's authentication, authorization,
 * certificate-authority, identity-provider, device-script and log endpoints. Most calls build an
 * optional bearer header from a claims token, add a verb prefix such as "POST:" or "GET:" to a
 * relative path, and send through Request, which turns a 406 response into an API-version
 * exception. Authentication replies go through RequestAuthenticationResponse, which strips
 * script-running claims unless a signed JWT lists the controller hostname or its SHA-256 hash. The
 * only mutable state is _oldController, which, once set, sends every later OTP seed initialization
 * on this instance to the GET form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.Http.Exceptions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        /// <summary>
        /// Transport for every request and upload; Dispose disposes it, so this instance treats it
        /// as owned.
        /// </summary>
        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Controller hostname, matched as given or by its SHA-256 hash against the verified DNS
        /// names in signed JWTs.
        /// </summary>
        private readonly string _hostname;

        /// <summary>
        /// Paths are relative and get a "VERB:" prefix at each call site; the ones holding {0} or
        /// {1} are filled with string.Format.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// The id and hostname are inserted by string.Format with no URL escaping.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// Set on the first HTTP 405 from the POST form of OTP initialization and never cleared
        /// afterwards.
        /// </summary>
        private bool _oldController;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// Dereferences claimsToken, so it must be non-null; when device claims are given they
        /// travel in the same contract as UntrustedClaimsToken, built by TokenParser.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;
            if (deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract {ClaimsToken = claimsToken.Token, UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)};
            }
            else
            {
                claimsTokenContract = new AuthTokenContract {ClaimsToken = claimsToken.Token};
            }
            var header = new AuthorizationHeader {Authorization = CreateAuthorizationBearer(claimsTokenContract)};
            // Only the header length is logged, so the token content does not reach the log.
            Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
            return header;
        }

        /// <summary>
        /// The bearer value is the Base64 of the contract's UTF-8 JSON; for example, 30 bytes of
        /// JSON become 40 Base64 characters after "Bearer ".
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var contractJsonBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(contractJsonBytes);
        }

        /// <summary>
        /// location carries the verb prefix, such as "GET:/authorization/", and extraTimeout is
        /// passed to the fetcher as is; only HttpNotAcceptableException is translated, and every
        /// other failure propagates unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException cause)
            {
                // The 406 body is parsed into a contract and attached to the new exception, so
                // callers can read the server's error details.
                NotAcceptableRestErrorContract contract = NotAcceptableRestErrorContract.FromBody(cause.Body);
                throw new ControllerApiVersionIncompatibleException(cause.Message, cause, contract);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Returns the parsed contract plus a flag saying whether the second, fallback key verified
        /// it; any verification or format failure gives (null, false) instead of throwing.
        /// </summary>
        private static (VerifiedDnsNamesContract VerifiedDnsNamesContract
            , bool SignedWithTestKey) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, "-----BEGIN PUBLIC KEY-----\n" +
                                                                               "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
                                                                               "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
                                                                               "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
                                                                               "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
                                                                               "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
                                                                               "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
                                                                               "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
                                                                               "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
                                                                               "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
                                                                               "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
                                                                               "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
                                                                               "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
                                                                               "-----END PUBLIC KEY-----"), false);
                }
                catch (System.Security.Cryptography.CryptographicException cause)
                {
                    // The second key is tried only after the first throws CryptographicException;
                    // a success here returns the flag set to true, which the caller uses to limit
                    // how long such a token may still be valid.
                    try
                    {
                        Log.Warn("Failed to verify Verified DNS Names JWT. " + cause.Message + ". Will try with the test key.");

                        return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, "-----BEGIN PUBLIC KEY-----\n" +
                                                                                   "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
                                                                                   "e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
                                                                                   "9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
                                                                                   "jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
                                                                                   "vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
                                                                                   "UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
                                                                                   "4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
                                                                                   "I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
                                                                                   "vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
                                                                                   "+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
                                                                                   "uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
                                                                                   "MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
                                                                                   "-----END PUBLIC KEY-----"), true);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // The message logged here is the first key's failure, because this catch
                        // does not capture its own exception.
                        Log.Warn("Failed to verify Verified DNS Names JWT with the test key as well. " + cause.Message + ". Ignoring it.");
                    }
                }
            }
            catch (FormatException cause)
            {
                // Because the fallback attempt sits inside the outer try, a FormatException from
                // either key attempt ends up here.
                Log.Warn("Format error on Verified DNS Names JWT. " + cause.Message + ". Ignoring it.");
            }

            // Reached after both keys fail or after a format error, which callers treat as "no
            // usable contract".
            return (null, false);
        }

        /// <summary>
        /// One acceptable JWT is enough. Each JWT is verified, then rejected if expired or if it
        /// came from the fallback key with more than 7 days left, then matched by name and then by
        /// hash. For example, a fallback-key token expiring in 10 days is skipped, while one
        /// expiring in 3 days that lists the hostname returns true. An empty list returns false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // The hash is computed once, before the loop, and reused for every JWT.
            var hash = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {hash}");
            foreach (var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNamesContract, signedWithTestKey) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if (verifiedDnsNamesContract == null) continue;
                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNamesContract.Expiration}, " +
                          $"Names: {verifiedDnsNamesContract.Names.ToArrayString()}, Hashes: {verifiedDnsNamesContract.Hashes.ToArrayString()}");

                // Expiration is compared with DateTime.UtcNow.
                if (verifiedDnsNamesContract.Expiration < DateTime.UtcNow)
                {
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                if (signedWithTestKey && (verifiedDnsNamesContract.Expiration - DateTime.UtcNow).TotalDays > 7)
                {
                    Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }

                // An exact string match under the collection's default equality; the hash check
                // below is the fallback for tokens that list only hashes.
                if (verifiedDnsNamesContract.Names.Contains(_hostname)) return true;

                if (verifiedDnsNamesContract.Hashes.Contains(hash)) return true;
            }

            return false;
        }

        /// <summary>
        /// Always POSTs the given contract and parses the returned claims token. Script data is
        /// kept only when the response carries at least one verified DNS names JWT that validates
        /// for this controller's hostname.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            var authenticationResponse = Request<AuthenticationResponseContract, TContract>("POST:" + location, authenticationContract, authorizationHeader, extraTimeout);

            var claimsToken = TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);
            var onDemandClaims = authenticationResponse.OnDemandClaims;
            var deviceScriptChecksums = authenticationResponse.DeviceScriptChecksums;

            // Verification runs only when script checksums arrived; without them the JWTs are not
            // examined.
            if (deviceScriptChecksums.Count > 0)
            {
                if (authenticationResponse.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");

                    // Both the "runScript" claims and the checksums are dropped together, so no
                    // script reference reaches the result.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponse.VerifiedDnsNamesJwts))
                {
                    // Covers JWTs that all fail verification, are expired, fail the 7-day limit,
                    // or name neither the hostname nor its hash.
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");

                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            // All remaining response fields pass through unchanged.
            return new AuthenticationData(claimsToken, onDemandClaims, deviceScriptChecksums, authenticationResponse.OnBoardingCookie, authenticationResponse.DnsServers, authenticationResponse.DnsSearchDomains
                                        , authenticationResponse.BlockLocalDnsRequests, authenticationResponse.EnforceWindowsNetworkProfileAsDomain, authenticationResponse.PasswordWarning
                                        , authenticationResponse.InactivityTimeoutMinutes, authenticationResponse.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// Tries the POST form, which sends the password in the body. An HTTP 405 reply sets
        /// _oldController and falls back to GET, which sends no password.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController) return OldInitializeOtpSeed(claimsToken, providerId);

            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);

            try
            {
                OtpInitializationResponseContract otpResponseContract = Request<OtpInitializationResponseContract, object>(
                    "POST:" + UriInitializeOtpSeedPost, new OtpInitializeRequestContract {UserPassword = password, ProviderId = providerId.ToString()}, header);
                return otpResponseContract.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // Set before the fallback so later calls on this instance skip the POST attempt.
                _oldController = true;

                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// GET form of OTP seed initialization: the provider id goes in the query string, and there
        /// is no request body and no password.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);

            var response = Request<OtpInitializationResponseContract, object>(
                "GET:" + string.Format(UriInitializeOtpSeedGet, providerId), null, header);
            return response.ToSeed();
        }

        /// <summary>
        /// An authorization header is added only when an earlier claims token exists; the
        /// onboarding cookie is copied onto the login contract before it is sent.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.OnBoardingCookie = onBoardingCookie;
            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            // Script filtering and DNS-name verification apply here through
            // RequestAuthenticationResponse.
            return RequestAuthenticationResponse(contract, header, UriAuthentication);
        }

        /// <summary>
        /// GET with no body; only the claims token is read from the response, and no script
        /// filtering is done.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var header = CreateAuthorizationHeader(claimsToken);

            var response = Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh, null, header);
            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            // Passed to Request as extraTimeout; the fetcher decides how the extra time is used.
            const int timeToWaitForServiceUnavailableSeconds = 5;
            
            try
            {
                var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var response = Request<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization, null, header, timeToWaitForServiceUnavailableSeconds);
                return TokenParser.ParseAuthorizationData(response);
            }
            catch (ArgumentNullException)
            {
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// Sent without an authorization header, because only the login contract built from the
        /// provider identifies the device.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            var result = Request<OtpInitializationResponseContract, LoginContract>(
                "POST:" + UriInitializeOnBoardingOtpSeed, loginContract, null);
            return result.ToSeed();
        }

        /// <summary>
        /// Adds the OTP and the RADIUS state to the login contract; the header is optional, as in
        /// GetClaimsToken, and the caller's extraTimeout is passed through.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.Otp = new OnBoardingOtp {Otp = otp, State = onBoardingRadiusState};
            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(contract, header, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// An empty or null State selects the plain OtpContract, and any other value selects
        /// RadiusOtpContract carrying that state. Only the claims token is returned, but the script
        /// filtering still runs inside RequestAuthenticationResponse.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            var header = CreateAuthorizationHeader(claimsToken);
            var contract = string.IsNullOrEmpty(info.State)
                ? new OtpContract {ClaimSuffix = info.RemedyProperties.ClaimSuffix, Otp = info.Otp, ProviderId = info.RemedyProperties.ProviderId}
                : new RadiusOtpContract {ClaimSuffix = info.RemedyProperties.ClaimSuffix, Otp = info.Otp, ProviderId = info.RemedyProperties.ProviderId, State = info.State};
            // The rest of the AuthenticationData, including DNS settings and on-demand claims, is
            // discarded here.
            return RequestAuthenticationResponse(contract, header, UriOtpAuthentication, info.Timeout).ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            var header = CreateAuthorizationHeader(claimsToken);
            var contract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix, SamlResponse = info.SamlToken, IdToken = info.IdToken, SignedData = info.SignedData, Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };
            // As with the OTP call, only the claims token is kept from the authentication reply.
            return RequestAuthenticationResponse(contract, header, UriEnterPassword).ClaimsToken;
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
            var body = new PublicKeyContract {PublicKey = publicKey};
            CertificateContract response = Request<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate, body, header);
            // The null-conditional returns null if the fetcher yields no response object.
            return response?.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // Requested with no authorization header, unlike GetNextCaCertificate.
            var response = Request<CertificateContract, object>("GET:" + UriCaCertificate, null, null);
            return response?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            var header = CreateAuthorizationHeader(claimsToken);
            var response = Request<CertificateContract, object>("GET:" + UriNextCaCertificate, null, header);
            return response?.Certificate;
        }

        public ProviderNameObject GetProviderByName(string name)
        {
            // The name is escaped with Uri.EscapeDataString, so "My IdP" becomes "My%20IdP".
            try
            {
                return Request<ProviderNameObject, object>("GET:" + UriProviderNames + Uri.EscapeDataString(name), null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                return Request<ProviderNameObject, object>("GET:" + UriProviderNamesId + Uri.EscapeDataString(id.ToString()), null);
            }
            catch (Exception cause) when (cause is HttpNotFoundException || cause is IOException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            var header = CreateAuthorizationHeader(claimsToken);
            // Each name is URL-encoded and repeated as its own query key. For example, ["a b",
            // "c"] becomes "?name=a+b&name=c", and an empty sequence gives "?name=".
            var response = Request<DeviceScriptFilesContract, object>("GET:" + UriDeviceScriptsDownload + "?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)), null, header);
            return response.Data;
        }

        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var uri = string.Format(UriUploadLogs, id, controllerHostname);
            // Goes straight to the fetcher rather than through Request, so a 406 here does not
            // become ControllerApiVersionIncompatibleException.
            await _fetcher.UploadAsync(uri, filePath, authorizationHeader).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            // The response body is ignored; only failures surface, as exceptions from Request.
            Request<object, object>("POST:" + UriLogout, null, header);
        }
    }
}
