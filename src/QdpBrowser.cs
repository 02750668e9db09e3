/*
 * Discovers devices that announce themselves in XML packets, keeps a table of live devices, and
 * raises ServiceAdded and ServiceRemoved as devices appear, change or go quiet. Packets from four
 * multicast-joined UDP sockets and from hard-link responses all go to ParseResponse, which parses
 * the XML, maps it to a device type and updates _Services under _Lock. Start opens the sockets and
 * starts a three-second TTL sweep that drops silent devices. A network change sets a flag that a
 * five-second timer polls in order to rebuild the sockets. Stop tears this down and reports every
 * known device as removed.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using TALDEZA.Common;

#endregion

namespace TALDEZA.LanteTro
{
    public class QdpBrowser : IBrowser
    {
        /// <summary>
        /// Fires every 5000 ms from construction onward, but does nothing until
        /// _needsNetworkChangeFired is set by a network event or by a failed ResetNetwork.
        /// </summary>
        private readonly Timer _networkChangeTimer;

        #region Class Variables

        private readonly HardLinkDiscover _HardLink = new HardLinkDiscover();

        private readonly object _LoggerLock = new object();
        private ILogger _Logger = new NullLogger();

        /// <summary>
        /// Base of four consecutive ports: ResetNetwork binds 2467, 2468, 2469 and 2470.
        /// </summary>
        private readonly int _Port1 = 2467;
        /// <summary>
        /// Replaced only through SetUdpClients, which closes the previous set; null after Stop.
        /// </summary>
        private List<UdpClient> _UdpClients = new List<UdpClient>();

        /// <summary>
        /// Guards _Services and _UdpClients; ServiceAdded and ServiceRemoved are raised while it is
        /// held, so a handler that blocks also stalls packet handling and the TTL sweep.
        /// </summary>
        private readonly object _Lock = new object();

        /// <summary>
        /// Keyed by the unique key built in ParsePacket, the lower-cased device name followed by
        /// "|", e.g. "core-1|".
        /// </summary>
        private readonly Dictionary<string, ServiceInfo> _Services = new Dictionary<string, ServiceInfo>();

        private class ServiceInfo
        {
            /// <summary>
            /// Parsed key/value pairs of the last accepted packet, compared with
            /// CompareDictionaries to detect a changed advertisement.
            /// </summary>
            public Dictionary<string, string> Keys;
            /// <summary>
            /// Refreshed by every matching packet; the TTL sweep removes the entry once this is
            /// older than twice the broadcast interval.
            /// </summary>
            public DateTime LastPacket;
        }

        #region Network Change
        /// <summary>
        /// Starts true; while false, address-change events do not request a socket rebuild.
        /// </summary>
        bool _networkAvailable = true;
        #endregion

        #endregion

        #region Singleton

        private static readonly QdpBrowser _singleton;
        private static readonly IPAddress _MulticastAddress;

        /// <summary>
        /// The instance is built before _MulticastAddress is set; this works because only
        /// ResetNetwork reads the address, and the constructor never calls it.
        /// </summary>
        static QdpBrowser()
        {
            _singleton = new QdpBrowser();
            _MulticastAddress = IPAddress.Parse("224.0.23.175");
        }

        private QdpBrowser()
        {
            _networkChangeTimer = new Timer(OnNetworkSettingsChange, new object(), 0, 5000);

            // UdpAsyncCallback is shared with PeripheralDiscover, so any CallbackInfo-tagged
            // receive it starts also ends in ParseResponse.
            _PeripheralDiscover = new PeripheralDiscover
            {
                Callback = UdpAsyncCallback,
                Logger = Logger
            };

            // Hard-link responses carry the link's IP, which ParseResponse writes over the
            // advertised addresses.
            _HardLink.OnResponse += (s, e) => { ParseResponse(e.Data, e.Ip); };
        }

        public static QdpBrowser Singleton => _singleton;

        #endregion

        #region BrowserInterface

        public ILogger Logger
        {
            get
            {
                lock (_LoggerLock)
                {
                    return _Logger;
                }
            }
            set
            {
                lock (_LoggerLock)
                {
                    _Logger = value;
                }
            }
        }

        /// <summary>
        /// Closes every client of the old set before storing the new one, so their pending receives
        /// end and their callbacks stop re-arming; a null value is accepted and leaves no set.
        /// </summary>
        private void SetUdpClients(List<UdpClient> value)
        {
            lock (_Lock)
            {
                if (_UdpClients != null)
                {
                    foreach (var client in _UdpClients)
                    {
                        client.Close();
                    }
                }

                _UdpClients = value;
            }
        }

        public event EventHandler<ServiceAddedEventArgs> ServiceAdded;
        public event EventHandler<ServiceRemovedEventArgs> ServiceRemoved;

        #endregion

        #region PeripheralDiscover

        private bool _IsPeripheralDiscoverEnabled;
        private readonly PeripheralDiscover _PeripheralDiscover;

        /// <summary>
        /// Setting stops the discoverer first, so assigning true again restarts it, and assigning
        /// true before Start already starts it.
        /// </summary>
        public bool IsPeripheralDiscoverEnabled
        {
            get => _IsPeripheralDiscoverEnabled;
            set
            {
                _PeripheralDiscover.Stop();
                _IsPeripheralDiscoverEnabled = value;
                if (_IsPeripheralDiscoverEnabled) _PeripheralDiscover.Start();
            }
        }

        #endregion

        #region Timer

        /// <summary>
        /// Created by Start and set to null by Stop.
        /// </summary>
        private System.Timers.Timer _TtlTimer;

        #endregion

        #region Network Settings Change

        /// <summary>
        /// Written by the network-change handlers and ResetNetwork, and polled and cleared by
        /// OnNetworkSettingsChange.
        /// </summary>
        bool _needsNetworkChangeFired = false;

        /// <summary>
        /// The flag is cleared before ResetNetwork runs, so a failing reset can set it again and is
        /// retried on the next tick, about five seconds later.
        /// </summary>
        private void OnNetworkSettingsChange(object o)
        {
            if (_needsNetworkChangeFired)
            {
                _needsNetworkChangeFired = false;
                ResetNetwork();
            }
        }

        #endregion

        /// <summary>
        /// Builds a full new socket set before swapping it in, then clears the device table so
        /// devices are re-announced through the new sockets. Any exception leaves the flag set for
        /// a retry.
        /// </summary>
        private void ResetNetwork()
        {
            var clients = new List<UdpClient>();
            try
            {
                for (var i = 0; i < 4; i++)
                {
                    var client = new UdpClient();
                    clients.Add(client);
                    // 262144 bytes, a 256 KiB receive buffer per socket.
                    client.Client.ReceiveBufferSize = 262144;

                    // Address reuse lets the four ports stay bindable when a rebuild runs or other
                    // sockets on the host use them.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.Client.Bind(new IPEndPoint(IPAddress.Any, _Port1 + i));
                    // Joins the group once per local address; a failure on one address is logged
                    // and the others are still tried.
                    foreach (var ip in IpHelper.CurrentIps)
                    {
                        try
                        {
                            client.JoinMulticastGroup(_MulticastAddress, ip);
                        }
                        catch (Exception ex)
                        {
                            Logger?.Error("QDP : Error joining multicast {0} : {1}", ip, ex.Message);
                        }
                    }

                    // Retrigger makes UdpAsyncCallback re-arm the receive after each packet,
                    // forming a loop that ends when the client is closed.
                    client.BeginReceive(UdpAsyncCallback, new CallbackInfo { Client = client, Retrigger = true });
                }

                SetUdpClients(clients);

                // just in case anything was missed, fire off ServiceRemoved events
                lock (_Lock)
                {
                    // Every device known before the rebuild is reported gone; each reappears with
                    // ServiceAdded when its next packet arrives.
                    foreach (var key in _Services.Keys)
                    {
                        var args = new ServiceRemovedEventArgs(key);
                        ServiceRemoved?.Invoke(this, args);
                    }

                    _Services.Clear();
                }

                _HardLink.LoadHardLinkConfig();
            }
            catch (Exception ex)
            {
                Logger?.Error("QDP : ResetNetwork : {0}", ex.Message);

                // Clients of this pass that were not handed on are closed before the retry.
                if (clients != _UdpClients) clients.ForEach(c => c.Close());

                // need to retry
                _needsNetworkChangeFired = true;
            }
        }

        /// <summary>
        /// Does nothing when local discovery is disabled in the feature set, so no sockets, timers
        /// or network handlers are set up.
        /// </summary>
        public void Start()
        {
            if (TALDEZA.Common.Features.CurrentFeatureSet.DisableLocalDiscovery) return;

            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

            ResetNetwork();

            #region TTL timer

            // Runs the TTL sweep every 3000 ms; the handler stops and restarts the timer itself,
            // so sweeps never overlap.
            _TtlTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = 3000
            };
            _TtlTimer.Elapsed += _TtlTimer_Elapsed;
            _TtlTimer.Start();

            #endregion

            #region Peripheral Discover

            if (IsPeripheralDiscoverEnabled) _PeripheralDiscover.Start();

            #endregion

            #region HardLink Discovery

            _HardLink.Start();

            #endregion
        }

        /// <summary>
        /// Only a change to available asks for a rebuild; losing the network just blocks
        /// address-change rebuilds until it returns.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            _networkAvailable = e.IsAvailable;
            if(_networkAvailable)
            {
                _needsNetworkChangeFired = true;
            }
        }

        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if(_networkAvailable)
            {
                _needsNetworkChangeFired = true;
            }
        }

        /// <summary>
        /// Drops devices whose last packet is older than twice the current broadcast interval, then
        /// resizes that interval from the number of devices left.
        /// </summary>
        private void _TtlTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _TtlTimer.Stop();
            var now = DateTime.Now;
            var expired = new List<string>();
            List<KeyValuePair<string, ServiceInfo>> kvps;
            lock (_Lock)
            {
                // Works on a snapshot so the age checks run without holding the lock.
                kvps = _Services.ToList(); 
            }
            // With the base interval of 2000 ms this gives 4000 ms; a device silent for 4.1 s
            // expires.
            var maxDelay = TimeSpan.FromMilliseconds(_PeripheralDiscover.BroadcastInterval * 2);
            foreach (var kvp in kvps)
            {
                if (now.Subtract(kvp.Value.LastPacket).CompareTo(maxDelay) > 0)
                    expired.Add(kvp.Key);
            }

            foreach (var key in expired)
            {
                lock (_Lock)
                {
                    _Services.Remove(key);
                    // With no subscribers, the entry is still removed and only the event is
                    // skipped.
                    if (ServiceRemoved == null) continue;
                    var args = new ServiceRemovedEventArgs(key);
                    ServiceRemoved(this, args);
                }
            }

            // How many peripherals are on this network? Adjust broadcast interval accordingly
            _PeripheralDiscover.BroadcastInterval = ((_Services.Count / 50.0) + 2) * 1000;

            // The interval grows by one second per 50 devices: 0 devices give 2000 ms, 100 devices
            // give 4000 ms.
            _TtlTimer.Start();
        }

        /// <summary>
        /// Reverses Start: timers and discoverers stop, sockets are shut so pending receives fail
        /// with ObjectDisposedException and their loops end, and every known device is reported
        /// removed.
        /// </summary>
        public void Stop()
        {
            if (_TtlTimer != null)
            {
                _TtlTimer.Stop();
                _TtlTimer = null;
            }

            _HardLink?.Stop();

            _PeripheralDiscover.Stop();

            foreach (var client in _UdpClients?.ToList() ?? new List<UdpClient>())
            {
                try
                {
                    //close socket. this will cause an error when BeginReceive is called to close the connection
                    client.Client.Shutdown(SocketShutdown.Both);
                    client.Client.Close();
                    client.Client.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // The list is emptied first, so SetUdpClients closes nothing more and only stores
            // null.
            _UdpClients?.Clear();
            SetUdpClients(null);

            lock (_Lock)
            {
                foreach (var key in _Services.Keys)
                {
                    var args = new ServiceRemovedEventArgs(key);
                    ServiceRemoved?.Invoke(this, args);
                }

                _Services.Clear();
            }

            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Equal when both are null, or when both have the same number of keys other than
        /// "is_hardlink" and every key of a, apart from "is_hardlink" and keys ending in "lldp",
        /// has an equal value in b. Example: {name:x, is_hardlink:true} and {name:x} are equal.
        /// </summary>
        public static bool CompareDictionaries(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a == null && b == null) return true;

            if (a == null || b == null)
                return false;

            if (a.Keys.Where(x => x != "is_hardlink").Count() != b.Keys.Where(x => x != "is_hardlink").Count())
                return false;

            foreach (var pair in a)
            {
                // An "lldp" key in a may differ or be absent from b without making the
                // dictionaries unequal; it still counts toward the key totals.
                if (pair.Key.EndsWith("lldp")) continue;
                if (pair.Key == "is_hardlink") continue;

                string value;
                if (!b.TryGetValue(pair.Key, out value)) return false;
                if (string.Equals(pair.Value, value)) continue;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads an XML packet and collects the text of elements inside device or control as keys,
        /// with the device name taken from device/name. Example:
        /// &lt;device&gt;&lt;name&gt;Core-1&lt;/name&gt;&lt;platform&gt;core&lt;/platform&gt;&lt;/device&gt;
        /// gives keys {name:Core-1, platform:core} and unique key "core-1|".
        /// </summary>
        private void ParsePacket(byte[] data, out Dictionary<string, string> keys, out string deviceName,
            out string uniqueKey)
        {
            deviceName = null;
            keys = new Dictionary<string, string>();

            using (var ms = new System.IO.MemoryStream(data))
            {
                var isDevice = false;
                var isControl = false;

                // DTDs are skipped and no resolver is set, so external resources are not fetched
                // while parsing.
                using (var reader = new System.Xml.XmlTextReader(ms)
                       {
                           XmlResolver = null,
                           DtdProcessing = System.Xml.DtdProcessing.Ignore
                       })
                {
                    while (reader.Read())
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (reader.Name == "device")
                                isDevice = true;
                            else if (reader.Name == "control")
                            {
                                isControl = true;
                            }
                            else if (isDevice || isControl)
                            {
                                var key = reader.Name;
                                // This moves to the child node, and on into an element that
                                // starts there, which then takes the key; an empty element is not
                                // left. Only a text child stores a value, so empty elements and
                                // elements that hold other elements add no key.
                                while (!reader.IsEmptyElement && reader.Read() && reader.NodeType == System.Xml.XmlNodeType.Element) key = reader.Name;

                                // Only a name inside device sets the device name; a name under
                                // control is stored as an ordinary key.
                                if (isDevice && key == "name") deviceName = reader.Value;

                                // A repeated element name overwrites the earlier value, so the
                                // last occurrence wins.
                                if (!reader.IsEmptyElement && reader.NodeType == System.Xml.XmlNodeType.Text)
                                    keys[key] = reader.Value;
                            }
                        }
                        else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                        {
                            if (reader.Name == "device") isDevice = false;
                            if (reader.Name == "control") isControl = false;
                        }
                }
            }

            // unique key is the device name
            // all QDP devices basically have the same 'type' (QDP)
            uniqueKey = deviceName?.ToLowerInvariant() + "|";
        }

        /// <summary>
        /// Maps the advertised platform, or type when platform is missing or empty, to a DeviceType
        /// by exact, case-sensitive match. Families that need a part number return None for an
        /// unknown one, e.g. tsc_g2 with any part number other than the four listed.
        /// </summary>
        private DeviceType GetDeviceType(Dictionary<string, string> keys)
        {
            string type;
            keys.TryGetValue("platform", out type);
            string partNumber;
            keys.TryGetValue("part_number", out partNumber);

            //Some advertisements included a "platform" that is not usefull, check if they also have a "type" that can give us a more concrete device type.
            if (String.IsNullOrEmpty(type)) // if platform is empty, read the advertised 'type' value instead
            {
                keys.TryGetValue("type", out type);
            }

            if (type == "core")
                return DeviceType.Core;
            if (type == "ioframe")
                return DeviceType.IoFrame;
            if (type == "pagestation")
                return DeviceType.PageStation;
            if (type == "dxamp")
                return DeviceType.DXAmp;
            if (type == "tsc8")
                return DeviceType.TSC8;
            // Any tsc7 without a part number starting with "TSC-7-T", including one with none, is
            // a TSC7w.
            if (type == "tsc7")
            {
                if (partNumber != null && partNumber.StartsWith("TSC-7-T"))
                    return DeviceType.TSC7t;
                return DeviceType.TSC7w;
            }

            if (type == "tsc3")
                return DeviceType.TSC3;
            if (type == "tsc_g2")
            {
                if (partNumber == "TSC-47-G2")
                    return DeviceType.TSC47G2;
                if (partNumber == "TSC-55-G2")
                    return DeviceType.TSC55G2;
                if (partNumber == "TSC-80-G2")
                    return DeviceType.TSC80G2;
                if (partNumber == "TSC-116-G2")
                    return DeviceType.TSC116G2;
            }
            else if (type == "rk3399" || type == "tsc_g3")
            {
                if (partNumber == "TSC-5-G3")
                    return DeviceType.TSCG35;
                if (partNumber == "TSC-7-G3")
                    return DeviceType.TSCG37;
                if (partNumber == "TSC-10-G3")
                    return DeviceType.TSCG310;
            }
            else if (type == "io1616")
                return DeviceType.Io1616;
            else if (type == "io22")
                return DeviceType.Io22;
            else if (type == "ioframe8s")
                return DeviceType.IoFrame8S;
            else if (type == "io8flex")
                return DeviceType.Io8Flex;
            else if (type == "amp_cxq")
                return DeviceType.CXQAmp;
            else if (type == "cxqamp")
                return DeviceType.CXQAmp;
            else if (type == "dpaamp")
                return DeviceType.DPAAmp;
            else if (type == "usbbr")
                return DeviceType.IoUsbBridge;
            else if (type == "io510i")
                return DeviceType.Io510i;
            else if (type == "io110f")
                return DeviceType.Io110f;
            else if (type == "vstreamer")
            {
                if (partNumber == "NV-32-H")
                    return DeviceType.NV_32_H;
                if (partNumber == "NV1-SMB")
                    return DeviceType.NV1_SMB;
                if (partNumber == "NV1-WP")
                    return DeviceType.NV1_WP;
            }
            else if (type == "dcio")
            {
                if (partNumber == "DCIO")
                    return DeviceType.DCIO;
                if (partNumber == "DCIO-H")
                    return DeviceType.DCIOH;
            }
            else if (type == "cms")
            {
                if (partNumber == "CMS-5000")
                    return DeviceType.CMS5000;
            }
            else if (type == "lcqln")
            {
                return DeviceType.LCQLN;
            }

            return DeviceType.None;
        }

        /// <summary>
        /// Handles a parsed packet from any source: multicast packets pass a null hardLinkIp,
        /// hard-link responses pass the link's IP. A known device whose keys changed is removed
        /// with ServiceRemoved and no add follows; the next packet then takes the new-device branch
        /// and raises ServiceAdded.
        /// </summary>
        private void ParseResponse(byte[] response, string hardLinkIp)
        {
            Dictionary<string, string> keys;
            string name;
            string key;
            ParsePacket(response, out keys, out name, out key);

            // Collects the value of every key ending in "_ip", so a multicast packet is matched
            // against a hard link by any of its advertised addresses.
            var allIpAddresses = keys.Where(x => x.Key.EndsWith("_ip")).Select(x => x.Value).ToList();
            // exclude any packets from an IP that has hardlink enabled
            // the hardlink connection has the correct IP
            
            if ( String.IsNullOrEmpty(hardLinkIp) && HardLinkManager.Links.Any(x => allIpAddresses.Contains(x.IpAddress) && x.IsEnabled))
            {
                return;
            }

            if (string.IsNullOrEmpty(key)) return;
            if (keys.Count <= 0) return;

            // For a hard-link response, the four advertised addresses are replaced by the link's
            // IP, and "is_hardlink" marks the entry; CompareDictionaries ignores that marker.
            if (!String.IsNullOrEmpty(hardLinkIp))
            {
                keys.Remove("lan_a_ip");
                keys.Remove("lan_b_ip");
                keys.Remove("aux_a_ip");
                keys.Remove("aux_b_ip");

                keys["lan_a_ip"] = hardLinkIp;
                keys["is_hardlink"] = "true";
            }

            ServiceInfo foundDevice;
            bool deviceFound;
            lock (_Lock)
            {
                deviceFound = _Services.TryGetValue(key, out foundDevice);
            }

            if (deviceFound)
            {
                // Any packet for a known device keeps it alive, whether or not its keys changed.
                foundDevice.LastPacket = DateTime.Now;
                if (!CompareDictionaries(foundDevice.Keys, keys))
                {
                    foundDevice.Keys = keys;
                    lock (_Lock)
                    {
                        _Services.Remove(key);
                        if (ServiceRemoved != null)
                        {
                            var args = new ServiceRemovedEventArgs(key);
                            ServiceRemoved(this, args);
                        }
                    }
                }
                else return; // don't fire add event
            }
            else if(GetDeviceType(keys) != DeviceType.None)
            {
                lock (_Lock)
                {
                    // Devices whose type maps to None are never stored, so they raise no events
                    // and their later packets are not refreshed.
                    _Services[key] =
                        new ServiceInfo { Keys = keys, LastPacket = DateTime.Now };
                    if (ServiceAdded != null)
                    {
                        // The event carries the name in its advertised case, an empty remote ID
                        // and the parsed keys; its UniqueKey rebuilds the table key, e.g.
                        // "core-1|".
                        var args = new ServiceAddedEventArgs(name,
                            GetDeviceType(keys),
                            string.Empty,
                            AdvertisementType.Qdp) { Keys = keys };
                        ServiceAdded(this, args);
                    }
                }
            }
        }

        /// <summary>
        /// Completes one receive, passes the datagram to ParseResponse and re-arms when Retrigger
        /// is set. Socket errors are swallowed and other errors logged, and in both cases the
        /// receive is re-armed.
        /// </summary>
        private void UdpAsyncCallback(IAsyncResult iar)
        {
            // Results whose state is not a CallbackInfo are ignored and not re-armed.
            if (iar.AsyncState is CallbackInfo data)
            {
                // EndReceive fills this with the sender, so the error log below can show the
                // sender's address.
                var ep = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    if (data.Client != null) ParseResponse(data.Client.EndReceive(iar, ref ep), null);
                }
                catch (ObjectDisposedException)
                {
                    //we're breaking out of this async loop ... so return, don't retrigger below
                    return;
                }
                catch (SocketException) { }
                catch (Exception ex)
                {
                    Logger?.Error("QDP [{1}] : Error {0}", ex.Message, ep.Address);
                }

                try
                {
                    if (data.Retrigger && data.Client != null)
                        data.Client.BeginReceive(UdpAsyncCallback, data);
                }
                catch (Exception ex)
                {
                    Logger?.Error("QDP:Async:BeginReceive {0}", ex.Message);
                }
            }
        }

        #region Event Class Definitions

        /// <summary>
        /// The single-string constructor splits a unique key at "|": "core-1|" gives Name "core-1"
        /// and an empty RemoteId, and a key without "|" leaves RemoteId null.
        /// </summary>
        public class ServiceAddedEventArgs : EventArgs
        {
            public ServiceAddedEventArgs(string uniqueKey)
            {
                var parsed = uniqueKey.Split('|');
                if (parsed.Length > 0) Name = parsed[0];
                if (parsed.Length > 1) RemoteId = parsed[1];
            }

            public ServiceAddedEventArgs(string name,
                DeviceType deviceType, string remoteId,
                AdvertisementType advertisementType)
            {
                this.Name = name;
                this.DeviceType = deviceType;
                this.RemoteId = remoteId;
                this.AdvertisementType = advertisementType;
            }

            public string UniqueKey => $"{Name?.ToLowerInvariant()}|{RemoteId}";

            public string Name { get; set; }

            public DeviceType DeviceType { get; set; }

            public string RemoteId { get; set; }

            public Dictionary<string, string> Keys { get; set; }

            public AdvertisementType AdvertisementType { get; set; }
        }

        /// <summary>
        /// Built by this class from a table key alone, so only Name and RemoteId are set and
        /// DeviceType keeps its default.
        /// </summary>
        public class ServiceRemovedEventArgs : EventArgs
        {
            public ServiceRemovedEventArgs(string uniqueKey)
            {
                var parsed = uniqueKey.Split('|');
                if (parsed.Length > 0) Name = parsed[0];
                if (parsed.Length > 1) RemoteId = parsed[1];
            }

            public ServiceRemovedEventArgs(string name,
                DeviceType deviceType, string remoteId,
                AdvertisementType advertisementType)
            {
                this.Name = name;
                this.DeviceType = deviceType;
                this.RemoteId = remoteId;
                this.AdvertisementType = advertisementType;
            }

            public string Name { get; set; }

            public DeviceType DeviceType { get; set; }

            public string RemoteId { get; set; }

            public AdvertisementType AdvertisementType { get; set; }

            public string UniqueKey => $"{Name?.ToLowerInvariant()}|{RemoteId}";
        }

        #endregion
    }
}
