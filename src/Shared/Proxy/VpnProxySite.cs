/*
 * Represents one VPN site on a proxy device. It copies the site's settings, chooses a gateway,
 * opens and closes a tunnel through SslWrapper, and exchanges control messages over that tunnel.
 * Connect picks a gateway with PickGateway, resolves its host with Lookup, and reports the outcome
 * to the owning ProxyVpnDevice through SetSiteStatus; CloseTunnel reverses this.
 * HandleControlPacket dispatches incoming control messages on their subtype byte: it answers
 * pings, forwards JSON-RPC text, turns route lists into device route updates, reassembles
 * fragments by calling itself, and asks the device to reconnect on poor app health. SendTo works
 * the other way, packing a JSON-RPC string into one control message or, above 65535 bytes, into a
 * run of fragments. Gateway health fields (DeadAt, AppsUnhealthy, AppsHealthTime) are state shared
 * by PickGateway, Connect, CheckAppHealth and the app-health handler.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Generic;

using System.Net;
using System.Net.Sockets;

using Shared.Debug;
using Shared.Client.Spa;
using Shared.Extensions;
using Shared.Vpn;
using Shared.Ssl;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        const string _debugName = "VPN Proxy Site";
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ProxyVpnDevice _vpnDevice;
        /// <summary>
        /// A control message starts with a 4-byte header: type byte, subtype byte, then a
        /// big-endian 16-bit length of the data that follows.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// JSON-RPC, route and app-health data start with one compression byte at packet index 4.
        /// </summary>
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// A fragment's data starts with the inner subtype, the compression byte and a big-endian
        /// 32-bit count of bytes still to come after this fragment, so its payload begins at index
        /// 10.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// Used by SendTo as the size limit (header included) for a single message over DTLS.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16 * 1024;
        /// <summary>
        /// 65535 minus the 6-byte fragment header, so a fragment's length field (payload + 6)
        /// always fits in 16 bits.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// 4-byte header plus 6-byte fragment header plus the largest fragment payload: 4 + 6 +
        /// 65529.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;
        /// <summary>
        /// Value of byte 0 of every control message; the subtype values below go in byte 1.
        /// </summary>
        private const byte VpnTypeCtrl = 0xfa;
        private const byte VpnSubTypeReady = 0x00;
        private const byte VpnSubTypeStatistics = 0x01;
        private const byte VpnSubTypePing = 0x02;
        private const byte VpnSubTypePong = 0x03;
        private const byte VpnSubTypeRulesInPlace = 0x04;
        private const byte VpnSubTypeRoutes = 0x05;
        private const byte VpnSubTypeIpStates = 0x06;
        private const byte VpnSubTypeJsonRpc = 0x07;
        private const byte VpnSubTypeFragment = 0x08;
        private const byte VpnSubTypeAppHealth = 0x09;
        private const byte VpnSubTypeExcludedRoutes = 0x0a;
        /// <summary>
        /// Values of the compression byte; any other value makes HandleControlPacket drop the
        /// message.
        /// </summary>
        private const byte Uncompressed = 0x00;
        private const byte ZlibCompression = 0x02;
        /// <summary>
        /// Address family codes at the start of each entry in a ROUTES or EXCLUDED ROUTES message.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;
        /// <summary>
        /// Handle returned by shim_connect; 0 means no tunnel is open, and CloseTunnel and Logout
        /// rely on that.
        /// </summary>
        private uint _tunnel;
        /// <summary>
        /// Set by Connect and then read without a null check by the READY and app-health handlers,
        /// CheckAppHealth and SendTo, so those paths require a prior Connect.
        /// </summary>
        private VpnGateway? _currentVpnGateway;
        private string? _currentHost;
        private string? _currentIP;
        private string? _natMode;
        /// <summary>
        /// Set when the gateway reports its rules are in place and cleared by every CloseTunnel
        /// call.
        /// </summary>
        private bool _tunnelRulesReady = false;

        /// <summary>
        /// Reassembly state kept across calls to HandleControlPacket; fragmentPacketPos of 0 means
        /// no reassembly is in progress, and every error path resets it together with the buffer.
        /// </summary>
        private byte[]? fragmentPacket = null;
        private uint fragmentPacketPos = 0;
        private uint fragmentTotalLength = 0;
        private byte fragmentSubtype = 0;
        private byte fragmentCompression = 0;

        /// <summary>
        /// These return the current list objects; UpdateDynamicRoutes replaces the lists instead of
        /// changing them, so a reference taken earlier keeps showing the older routes.
        /// </summary>
        public List<string> DynamicRoutes { get { return _dynamicRoutes; } }
        public List<string> DynamicExcludedRoutes { get { return _dynamicExcludedRoutes; } }
        
        private List<string> _dynamicRoutes;
        private List<string> _dynamicExcludedRoutes;

        /// <summary>
        /// Starts with no tunnel, no pending fragments and empty dynamic route lists.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            _vpnDevice = vpn;
            _tunnel = 0;
            _tunnelRulesReady = false;

            fragmentPacketPos = 0;
            fragmentTotalLength = 0;
            fragmentSubtype = 0;
            fragmentCompression = 0;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();

            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            // The list reference is shared with the VpnSite, so health changes made here to its
            // gateways can also be seen through the site.
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ConnectionBrokers = site.ConnectionBrokers;

            // Stays -1 until a caller sets it; it is the id passed to the device's add and remove
            // route calls.
            ProxySiteId = -1;
        }

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }
        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }
        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }
        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }
        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }
        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode? SpaConfigWithMode { get; set; }
        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
        [JsonPropertyName("ConnectionBrokers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? ConnectionBrokers { get; set; }
        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// 0 whenever no tunnel is open, including right after a failed Connect or any CloseTunnel.
        /// </summary>
        public uint Tunnel
        {
            get { return _tunnel; }
        }

        /// <summary>
        /// Returns the host unchanged when it is already an IP literal. Otherwise it returns one
        /// address, chosen at random, from a DNS resolution. On socket, IO or socket-only aggregate
        /// failures it logs and returns an empty string, which Connect then passes as the IP.
        /// </summary>
        private string? Lookup(string host)
        {

            if (IPAddress.TryParse(host, out _))
            {
                return host;
            }
            try
            {
                IPHostEntry entry;
                Shared.Utility.Url.DNSLookup.Resolve(host, 10, out entry);
                return entry.AddressList[new Random().Next(0, entry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException ae)
            {
                // Handle marks inner SocketExceptions as handled and rethrows the aggregate if any
                // other inner exception type is present.
                ae.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                });
            }
            catch (IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Chooses a gateway by weighted random selection. Gateways marked dead within the last 30
        /// seconds, or with more unhealthy apps than the healthiest gateway, are left out. If none
        /// qualify, a fallback choice is returned instead. Gateways must not be empty, since Min
        /// throws on an empty sequence.
        /// </summary>
        private VpnGateway? PickGateway()
        {
            var minUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
            var weightSum = 0;
            foreach (var candidate in Gateways)
            {
                // DeadAt of DateTime.MinValue gives a huge elapsed time, so gateways that were
                // never marked dead always pass this check.
                if (DateTime.Now.Subtract(candidate.DeadAt).TotalSeconds < 30)
                    continue;
                if (candidate.AppsUnhealthy > minUnhealthy)
                    continue;
                weightSum += candidate.Weight;
            }
            if (weightSum > 0)
            {
                // Each gateway owns a slice of [0, weightSum) as wide as its weight. For weights 1
                // and 3, weightSum is 4: a target of 0 selects the first gateway (limit 1 > 0),
                // and targets 1 to 3 select the second (limit 4).
                var target = new Random().Next(0, weightSum);
                var weightLimit = 0;
                foreach (var candidate in Gateways)
                {
                    if (DateTime.Now.Subtract(candidate.DeadAt).TotalSeconds < 30)
                        continue;
                    if (candidate.AppsUnhealthy > minUnhealthy)
                        continue;
                    weightLimit += candidate.Weight;
                    if (weightLimit > target)
                        return candidate;
                }
            }
            // No non-dead servers remained, pick the closest dead server.
            foreach (var candidate in Gateways)
            {
                // A gateway with DeadAt still at MinValue reaches this point only if it was
                // skipped for excess unhealthy apps or has zero weight.
                if (candidate.DeadAt == DateTime.MinValue)
                    return candidate;
            }
            if (minUnhealthy == 0)
            {
                // Among gateways all marked dead, picks the one with the earliest DeadAt.
                return Gateways.Aggregate((VpnGateway?)null, (best, next) => (best == null || next.DeadAt < best.DeadAt) ? next : best);
            }
            else 
            {
                // When app health decides, picks the gateway reporting the fewest unhealthy apps;
                // ties keep the earlier one in the list.
                return Gateways.Aggregate((VpnGateway?)null, (best, next) => (best == null || next.AppsUnhealthy < best.AppsUnhealthy) ? next : best);
            }
        }

        /// <summary>
        /// Connects to the gateway picked by PickGateway and reports Connected or Down to the
        /// device; the site only becomes Up later, on a READY control message. Returns the driver
        /// error code, with VpnErrorCode.None on success.
        /// </summary>
        public VpnErrorCode Connect(String p12, String ca)
        {
            _currentVpnGateway = PickGateway()!;

            // Reset these timers so that we don't detect possible dead servers too early when connecting again to the same gateway
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;
            
            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // An IP-literal hostname comes back from Lookup unchanged, so no host name is passed;
            // a failed lookup leaves the IP empty but keeps the host name.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            _natMode = null;
            VpnDriverError e;
            // The DTLS and QUIC flags come from exact matches on the Protocol string; SPA settings
            // are passed as null when the site has none.
            _tunnel = SslWrapper.shim_connect(Name,
                                  _currentHost!,
                                  _currentIP!,
                                  _currentVpnGateway.Port,
                                  30,
                                  true,
                                  _currentVpnGateway.Protocol.Equals("dtls"), _currentVpnGateway.Protocol.Equals("quic"),
                                  p12,
                                  ca,
                                  SpaConfigWithMode?.Mode.ToLower(),
                                  SpaConfigWithMode?.Name,
                                  SpaConfigWithMode?.Key,
                                  null, // default for apple client is mfa, don't pass this as an option to connect
                                  Shared.Utility.Version.ApplicationVersion.Current().Version,
                                  ConnectionBrokers,
                                  out e);
            // A non-zero handle with an error still counts as a failure, and that handle is closed
            // below.
            if (_tunnel == 0 || e.VpnErrorCode != VpnErrorCode.None)
            {
                // Marks this gateway dead now, so PickGateway skips it for the next 30 seconds.
                _currentVpnGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, e.VpnErrorCode, null);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {e.ToLogString()}"));
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // The NAT mode is queried only on success and passed on with each later status
                // report.
                _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }
            return e.VpnErrorCode;
        }

        /// <summary>
        /// Writes a log line when a tunnel is open and does nothing else; the tunnel stays open
        /// until CloseTunnel runs.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
            }
        }

        /// <summary>
        /// Reports Down unless sendStatus is false, then closes the tunnel if one is open. It can
        /// be called more than once; later calls find _tunnel at 0 and return early.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _natMode = null;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
            }

            // Cleared even when no tunnel is open, so a new connection has to wait for a fresh
            // RULES message.
            _tunnelRulesReady = false;
            if (_tunnel == 0)
            {
                return; // we are already disconnected
            }

            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));

            // _tunnel is cleared before shim_disconnect runs, so Tunnel and the early-return check
            // already treat the site as disconnected during that call.
            var tunnel = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(tunnel);
            _natMode = null;
        }

        static bool IsIP4Routeable(byte[] addr)
        {
            return addr[0] != 0 &&                                      // 0.0.0.0/8
                   addr[0] != 127 &&                                    // 127.0.0.0/8  loopback
                   (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) && // 255.255.255.255 broadcast
                   (addr[0] & 0xF0) != 224 &&                           // 224.0.0.0/4  multicast
                   (addr[0] != 169 || addr[1] != 254);                  // 169.254.0.0/16 link-local, non-routeable, unless allowed by SPA script
        }

        /// <summary>
        /// Rejects multicast, link-local, 2001::/16, 2002::/16, the unspecified address and
        /// loopback; expects exactly 16 bytes.
        /// </summary>
        static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 0xff ||                                      // ff00::/8     multicast
                (addr[0] == 0xfe && ((addr[1] & 0xc0) == 0x80)) ||      // fe80::/10    link-local, non-routeable, unless allowed by SPA script
                (addr[0] == 0x20 && (addr[1]==1 || addr[1]==2)))        // 2001::/16, 2002::/16 teredo and 6to4 tunneling
            {
                return false;
            }

            // check if 'addr' is all zeros or all zeros but last bit set.
            var i = 0;
            // After the loop, i is the index of the first non-zero byte, or 16 if every byte is
            // zero.
            for (; i < 16; i++)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }
            // i == 16 means ::. i == 15 with a last byte of 1 means ::1; ::2 also gives i == 15
            // but passes.
            if (i == 16 || (i == 15 && addr[15] == 1))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dispatches one control message on its subtype at index 1. packet may be changed in place
        /// (PING) and may come from fragment reassembly, which calls this method again with the
        /// rebuilt message. Messages shorter than the 4-byte header are dropped without logging.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                // Not worth the effort to log
                return;
            }
            int dataLen;
            // With checkHeader, the big-endian length in bytes 2-3 must match len exactly.
            // Otherwise len is trusted, which lets reassembled messages longer than 65535 bytes
            // through with a zeroed length field.
            if (checkHeader)
            {
                dataLen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + dataLen != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                dataLen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // Needs _currentVpnGateway, so READY is only valid after Connect.
                    _vpnDevice.SetSiteStatus(Name, _currentVpnGateway!.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                    break;

                case VpnSubTypeIpStates:
                    break;

                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // Turns the received buffer into the reply by changing only the subtype, then
                    // echoes the same len bytes back.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0); // Send back pong message
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;

                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeJsonRpc:
                    {
                        Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                        // dataLen must cover the compression byte and at least one byte of text.
                        if (dataLen <= CTRL_COMPRESSION_HDR_SIZE)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                            break;
                        }

                        byte compression = packet[4];
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                        var buf = packet;
                        var bufPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        dataLen -= CTRL_COMPRESSION_HDR_SIZE;

                        switch (compression)
                        {
                            case Uncompressed:
                                break;

                            case ZlibCompression:
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));

                                    // The decompressed size can't be known beforehand, use a generous guess.
                                    var outBuf = new byte[dataLen * 64];
                                    // The output buffer is 64 times the packed size, so 200 packed
                                    // bytes get a 12800-byte buffer; a negative result drops the
                                    // message.
                                    var decLen = SslWrapper.shim_unpack(compression, buf, bufPos, dataLen, outBuf, outBuf.Length);
                                    if (decLen < 0)
                                    {
                                        Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                        return;
                                    }
                                    buf = outBuf;
                                    bufPos = 0;
                                    dataLen = decLen;
                                }
                                break;
                            default:
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                        }
                        // The payload is decoded as UTF-8 and handed to the device together with
                        // the site name.
                        _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(buf, bufPos, dataLen));
                    }
                    break;

                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                    Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                    // Route messages are ignored entirely unless entitlement-based routing is on.
                    if (!EntitlementBasedRouting) { break; }

                    {
                        // An empty message is treated as uncompressed with no entries, which
                        // clears every dynamic route of that kind through UpdateDynamicRoutes.
                        var compression = dataLen > 0 ? packet[4] : (byte)0;
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                        var buf = packet;
                        var bufPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        var bufLen = (dataLen > 0) ? dataLen - CTRL_COMPRESSION_HDR_SIZE : 0;

                        switch (compression)
                        {
                            case Uncompressed:
                                break;

                            case ZlibCompression:
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));

                                    // The decompressed size can't be known beforehand, use a generous guess.
                                    var outBuf = new byte[bufLen * 64];
                                    var decLen = SslWrapper.shim_unpack(compression, buf, bufPos, bufLen, outBuf, outBuf.Length);
                                    if (decLen < 0)
                                    {
                                        Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                        return;
                                    }
                                    buf = outBuf;
                                    bufPos = 0;
                                    bufLen = decLen;
                                }
                                break;
                            default:
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                        }
                        var newRoutes = new List<string>();
                        var endPos = bufLen + bufPos;
                        while (bufPos < endPos)
                        {
                            if (bufPos + 2 > endPos)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {bufPos}/{endPos}"));
                                break;
                            }
                            byte addrfamily = buf[bufPos];
                            int prefixlen = buf[bufPos + 1];
                            bufPos += 2;
                            string? newroute = null;
                            // Prefix lengths above 32 (IPv4) or 128 (IPv6) fall through to the
                            // illegal-family branch and stop parsing.
                            if (addrfamily == IpRouteInet4 && prefixlen < 33)
                            {
                                if (bufPos + 4 > endPos)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {bufPos}/{endPos}"));
                                    break;
                                }
                                var a4 = new byte[4];
                                Array.Copy(buf, bufPos, a4, 0, 4);
                                // Prefix length 0, non-routeable addresses, and sites without an
                                // Ip4 value are skipped, but their 4 bytes are still consumed so
                                // parsing stays aligned.
                                if (Ip4 != null && prefixlen > 0 && IsIP4Routeable(a4))
                                {
                                    newroute = new IPAddress(a4).ToString() + "/" + prefixlen;
                                }
                                bufPos += 4;
                            }
                            else if (addrfamily == IpRouteInet6 && prefixlen < 129)
                            {
                                if (bufPos + 16 > endPos)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {bufPos}/{endPos}"));
                                    break;
                                }
                                var a6 = new byte[16];
                                Array.Copy(buf, bufPos, a6, 0, 16);
                                if (Ip6 != null && prefixlen > 0 && IsIP6Routeable(a6))
                                {
                                    newroute = new IPAddress(a6).ToString() + "/" + prefixlen;
                                }
                                bufPos += 16;
                            }
                            else
                            {
                                Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                                break;
                            }
                            // Duplicate routes within one message are kept only once.
                            if (newroute != null && !newRoutes.Exists(x => x.Equals(newroute)))
                            {
                                newRoutes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }
                        // The subtype byte decides which list is updated; after reassembly it
                        // holds the inner subtype.
                        UpdateDynamicRoutes(newRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                    }
                    break;
                case VpnSubTypeFragment:
                    // dataLen must exceed 11 bytes. A short fragment also discards any reassembly
                    // in progress.
                    if (dataLen <= CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    else
                    {
                        // Bytes 6-9 count what still follows after this fragment, so adding this
                        // fragment's payload gives what is outstanding including it.
                        uint fragmentHdrTotalLength = GetUInt32(packet, 6);
                        uint fragmentHdrLength = (uint)(dataLen - CTRL_FRAGMENT_HDR_SIZE);
                        ulong fragmentRemaining = (ulong)fragmentHdrTotalLength + fragmentHdrLength;
                        if (fragmentPacketPos == 0)
                        {
                            // Limits the announced total so the rebuilt message, with its 5 header
                            // bytes, can still be held in one array.
                            if (fragmentRemaining > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                            {
                                Log.Debug(_debugName.CreateCallerLog("Fragmented message too large"));
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }
                            fragmentSubtype = packet[4];
                            fragmentCompression = packet[5];
                            // The first fragment fixes the total size, inner subtype and
                            // compression that later fragments must match.
                            fragmentTotalLength = (uint)fragmentRemaining;
                            // Grow the buffer as fragments arrive instead of allocating the announced size up front.
                            fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentHdrLength];
                        }
                        else
                        {
                            // A later fragment is accepted only if its outstanding count equals
                            // total minus the bytes already stored; any gap, repeat or change of
                            // type discards the whole reassembly.
                            if (packet[4] != fragmentSubtype ||
                                packet[5] != fragmentCompression ||
                                fragmentTotalLength - fragmentPacketPos != fragmentRemaining)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }
                        }
                        // Fragment data is placed after a 5-byte area kept free for the rebuilt
                        // header and compression byte.
                        int fragmentEnd = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)(fragmentPacketPos + fragmentHdrLength);
                        if (fragmentPacket!.Length < fragmentEnd)
                        {
                            // Grows by doubling, capped at the final size and at least large
                            // enough for this fragment. For a 100000-byte message the first
                            // fragment gives a 65534-byte buffer; the second needs 100005, and
                            // min(131068, 100005) resizes it to exactly 100005.
                            long grown = Math.Min((long)fragmentPacket.Length * 2, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength);
                            Array.Resize(ref fragmentPacket, (int)Math.Max(grown, fragmentEnd));
                        }
                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket!, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fragmentHdrLength);
                        fragmentPacketPos += fragmentHdrLength;
                        // When every announced byte has arrived, the rebuilt message is dispatched
                        // as if it had come in one piece.
                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            fragmentPacket![0] = VpnTypeCtrl;
                            fragmentPacket[1] = fragmentSubtype;
                            // The length bytes are zeroed because the size may not fit in 16 bits;
                            // the recursive call uses the default checkHeader of false, so they
                            // are ignored.
                            fragmentPacket[2] = fragmentPacket[3] = 0;
                            fragmentPacket[4] = fragmentCompression;
                            // The recursive call gets dataLen = total + 1, so its compression byte
                            // and payload line up with a normal message.
                            HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength);
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }
                    }
                    break;

                case VpnSubTypeStatistics:
                    break;

                case VpnSubTypeAppHealth:
                    // App health is only acted on when there is another gateway to switch to.
                    if (Gateways.Count > 1)
                    {
                        // Apphealth message was not calculated properly in earlier versions of Evsatix SDP, so we must check the length to make sure it is the "right"
                        // version of this message. If it is the wrong version, the proper same version values may not be included!
                        if (dataLen == CTRL_COMPRESSION_HDR_SIZE + 4 * 2)
                        {
                            // Byte 4 is the compression byte; the total and unhealthy app counts
                            // follow as big-endian 32-bit values at 5 and 9.
                            _currentVpnGateway!.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            // Crudely try to always keep connection to a healthy gateway, in case multiple gateways are offered.
                            if (!CheckAppHealth())
                            {
                                // The device is asked to reconnect this site; PickGateway then
                                // prefers the gateways with the fewest unhealthy apps.
                                _vpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false when some gateway not marked dead in the last 120 seconds reports fewer
        /// unhealthy apps than the current one. For example, current 3 and another at 0 gives
        /// false. Needs _currentVpnGateway to be set.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;
            foreach (var gw in Gateways)
            {
                // Reports older than 600 seconds are discarded, so stale unhealthy counts stop
                // steering the choice; this also applies to the current gateway.
                if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }
            foreach (var gw in Gateways)
            {
                // The comparison is strict, so the current gateway never triggers a switch against
                // itself, and neither do equally healthy gateways.
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway!.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads 4 bytes as a big-endian unsigned value; bytes 00 00 01 02 give 258.
        /// </summary>
        private uint GetUInt32(byte[] buffer, int pos)
        {
            return (uint)((buffer[pos] << 24) | (buffer[pos + 1] << 16) | (buffer[pos + 2] << 8) | buffer[pos + 3]);
        }

        /// <summary>
        /// Compares the new route list with the stored list of the same kind and tells the device
        /// about removals and additions, then stores the new list in place of the old one.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            var targetList = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
            // Routes present before but missing from the new list are removed from the device.
            foreach (var route in targetList)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            foreach (var route in routes)
            {
                // New routes are added to the device only if they were not already in the stored
                // list and are not in the site's static Routes.
                if (!targetList.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpnDevice.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }
            // The new list is stored even when some of its routes were not sent to the device, so
            // they count as already present next time.
            if (excluded)
            {
                _dynamicExcludedRoutes = routes;
            }
            else 
            {
                _dynamicRoutes = routes;
            }
        }
        
        /// <summary>
        /// Sends one JSON-RPC text as a control message and returns true only if every byte was
        /// written. Text over 100 bytes may be zlib-compressed. DTLS messages over 16384 bytes are
        /// refused, and over 65535 bytes the data is split into fragments that HandleControlPacket
        /// reassembles.
        /// </summary>
        public bool SendTo(string msg)
        {
            var originalClearText = Encoding.UTF8.GetBytes(msg);

            // Layout: type, subtype, two length bytes filled in later, compression byte at index
            // 4, payload from index 5.
            var encBuf = new byte[5 + originalClearText.Length];
            encBuf[0] = VpnTypeCtrl;
            encBuf[1] = VpnSubTypeJsonRpc;
            encBuf[4] = Uncompressed;

            var clearTextLen = originalClearText.Length;
            Buffer.BlockCopy(originalClearText, 0, encBuf, 5, clearTextLen);

            // Attempt to compress unless the message is short. This is to avoid adding measurable overhead on the typical short status messages.
            if (clearTextLen > 100)
            {
                // Use the same buffer as the message will be copied into to avoid more allocations.
                var ccLen = SslWrapper.shim_pack(ZlibCompression, originalClearText, clearTextLen, encBuf, 5, clearTextLen);
                // The packed output is limited to the original length, so compression is kept only
                // when it succeeds within that space; otherwise the message is sent uncompressed.
                if (ccLen > 0)
                {
                    clearTextLen = ccLen;
                    encBuf[4] = ZlibCompression;
                }
            }
            // From here clearTextLen counts the compression byte too, matching what the length
            // field covers.
            clearTextLen += CTRL_COMPRESSION_HDR_SIZE;

            // A 16380-byte payload plus the compression byte and header is 16385 bytes, one over
            // the limit, so it is refused.
            if (clearTextLen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway!.Protocol.Equals("dtls"))
            {
                
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {clearTextLen + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            bool returnStatus;
            // A length of exactly 65535 still fits the 16-bit field and is sent whole.
            if (clearTextLen > 65535)
            {
                returnStatus = true;
                var fragmentHdrPos = 0;

                // Fragments carry the compression byte in their own header, so only the payload is
                // counted here.
                clearTextLen -= CTRL_COMPRESSION_HDR_SIZE;
                var fragmentBuffer = new byte[MAX_PACKET_SIZE];
                while (fragmentHdrPos < clearTextLen)
                {
                    fragmentBuffer[0] = VpnTypeCtrl;
                    fragmentBuffer[1] = VpnSubTypeFragment;
                    // For a 100000-byte payload this gives fragments of 65529 bytes (34471 still
                    // to come) and 34471 bytes (0 still to come).
                    var len = clearTextLen - fragmentHdrPos;
                    if (len > MAX_FRAGMENT_DATA_LEN)
                        len = MAX_FRAGMENT_DATA_LEN;
                    // The length field covers the 6-byte fragment header plus the payload, at most
                    // 65535.
                    fragmentBuffer[2] = (byte)((len + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragmentBuffer[3] = (byte)((len + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragmentBuffer[4] = VpnSubTypeJsonRpc;
                    fragmentBuffer[5] = encBuf[4];
                    // The big-endian count of bytes after this fragment; the receiver uses it to
                    // check order and to find the total.
                    var remaining = clearTextLen - fragmentHdrPos - len;
                    fragmentBuffer[6] = (byte)((remaining >> 24) & 0xff);
                    fragmentBuffer[7] = (byte)((remaining >> 16) & 0xff);
                    fragmentBuffer[8] = (byte)((remaining >> 8) & 0xff);
                    fragmentBuffer[9] = (byte)(remaining & 0xff);
                    // The source skips the 5-byte header and compression area of encBuf; the
                    // destination starts after the fragment header.
                    Array.Copy(encBuf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentHdrPos, fragmentBuffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, len);
                    var ret = SslWrapper.shim_write(_tunnel, fragmentBuffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + len, 0);
                    // A short write stops the loop, so later fragments are not sent and false is
                    // returned.
                    if (ret != (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + len))
                    {
                        returnStatus = false;
                        break;
                    }
                    fragmentHdrPos += len;
                }
            }
            else
            {
                // The big-endian length covers the compression byte and payload; the write must
                // take all of them to count as success.
                encBuf[2] = (byte)(clearTextLen / 256);
                encBuf[3] = (byte)(clearTextLen % 256);
                returnStatus = (SslWrapper.shim_write(_tunnel, encBuf, CTRL_MSG_HDR_SIZE + clearTextLen, 0) == (CTRL_MSG_HDR_SIZE + clearTextLen));
            }
            return returnStatus;
        }
    }
}
