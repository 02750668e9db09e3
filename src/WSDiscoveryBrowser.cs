/*
 * Discovers networked video devices over WS-Discovery and reports them to listeners as services.
 * One DiscoveryClient per multicast-capable IPv4 adapter sends probes for a fixed contract type.
 * Each reply passes through _wsDiscovery_FindProgressChanged, which filters it by contract type
 * and scope, extracts address, name and part number, and hands a key dictionary to NotifyService.
 * NotifyService keeps a per-device record with its last-heard time. It raises ServiceAdded for a
 * new device, or ServiceRemoved then ServiceAdded when the keys change. Separate lock objects
 * guard the prober timer, the client map, the service map and the found-item map.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Discovery;
using System.Xml;
using System.Timers;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Management;
using TALDEZA.LanteTro.APIModel;

namespace TALDEZA.LanteTro
{
    [ServiceBehavior(ValidateMustUnderstand = false)]
    public partial class WSDiscoveryBrowser : IBrowser
    {
        /// <summary>
        /// Created once by the static constructor; the private instance constructor keeps it the
        /// only instance.
        /// </summary>
        private readonly static WSDiscoveryBrowser _singleton;

        static WSDiscoveryBrowser()
        {
            _singleton = new WSDiscoveryBrowser();
        }

        private WSDiscoveryBrowser()
        {
            // With the fields below, a service times out after 25 seconds of silence and the
            // prober waits 15 seconds between rounds.
            _Timeout = TimeSpan.FromSeconds(_notHeardFromTimeoutSeconds);

            _foundItems = new SortedDictionary<string, Dictionary<string, string>>();

            // AutoReset is false, so the prober fires once per Start; it is restarted only when a
            // probe round completes or network setup ends.
            _proberTimer = new System.Timers.Timer()
            {
                AutoReset = false,
                Interval = TimeSpan.FromSeconds(_timeBetweenProbesSeconds).TotalMilliseconds
            };

            //set up tick event
            _proberTimer.Elapsed += _proberTimer_Elapsed;
            _wsDiscoveryClients = new Dictionary<object, bool>();
            // Fires at once and then every 5 seconds for the life of the object, but acts only
            // when a flag asks for a network rebuild.
            _networkChangeTimer = new System.Threading.Timer(new TimerCallback(OnNetworkSettingsChange), new Object(), 0, 5000); // every 5 sec.
        }

        #region Members

        private readonly object _foundLocker = new object();

        /// <summary>
        /// Latest key dictionary per device, keyed by the name chosen in
        /// _wsDiscovery_FindProgressChanged: the device name if a name scope is found, else the IP.
        /// </summary>
        private SortedDictionary<string, Dictionary<string, string>> _foundItems;
        /// <summary>
        /// Length of one probe, after which each client raises FindCompleted.
        /// </summary>
        private readonly double _wsHowLongToProbeSeconds = 10;
        //number of seconds to wait with no response for a particular service 
        private readonly double _notHeardFromTimeoutSeconds = 25;

        //number of seconds to wait between probes
        private readonly double _timeBetweenProbesSeconds = 15;

        private readonly object _Lock = new object();
        /// <summary>
        /// Known services keyed by device name; LastPacket drives TTL eviction.
        /// </summary>
        private Dictionary<string, ServiceInfo> _Services = new Dictionary<string, ServiceInfo>();

        /// <summary>
        /// Maps each client, a DiscoveryClient or FakeDiscoveryClient, to a busy flag that is true
        /// from FindAsync until its FindCompleted.
        /// </summary>
        private Dictionary<object, bool> _wsDiscoveryClients;
        private FindCriteria _wsfindCriteria;

        private bool _isRunning = false;
        private System.Timers.Timer _TtlTimer;
        private System.Timers.Timer _proberTimer;

        private bool _IsPeripheralDiscoverEnabled;
        private TimeSpan _Timeout = TimeSpan.Zero;


        private class ServiceInfo
        {
            public Dictionary<string, string> Keys;
            public DateTime LastPacket;
        }

        private readonly object _LoggerLock = new object();
        private ILogger _Logger = new NullLogger();

        /// <summary>
        /// Reads and writes are serialized by _LoggerLock; the logger starts as a NullLogger
        /// instance.
        /// </summary>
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

        public event EventHandler<QdpBrowser.ServiceAddedEventArgs> ServiceAdded;
        public event EventHandler<QdpBrowser.ServiceRemovedEventArgs> ServiceRemoved;
        public bool IsPeripheralDiscoverEnabled
        {
            get { return _IsPeripheralDiscoverEnabled; }
            set
            {
                _IsPeripheralDiscoverEnabled = value;
            }
        }

        private readonly object _isSettingUpNetworkLocker = new object();
        /// <summary>
        /// _ptLocker guards the prober timer and _discoLocker guards the client map; BeginFind
        /// takes _discoLocker and then _ptLocker.
        /// </summary>
        private readonly object _ptLocker = new object();
        private readonly object _discoLocker = new object();
        #endregion Members

        #region Network
        private void SetUpNetwork()
        {
            try
            {
                lock (_isSettingUpNetworkLocker)
                {
                    lock (_ptLocker)
                    {
                        _proberTimer.Stop(); //don't listen to anything until finished with work
                    }

                    ClearDiscoveryClients(); //stop and clean up any ongoing 

                    // The criteria are built once and reused for every later rebuild and probe
                    // round.
                    if (_wsfindCriteria == null)
                    {
                        XmlQualifiedName eventTypes = new XmlQualifiedName("TALDEZAVideoDevice", "http://www.onvif.org/ver10/network/wsdl");
                        _wsfindCriteria = new FindCriteria();
                        _wsfindCriteria.Duration = TimeSpan.FromSeconds(_wsHowLongToProbeSeconds);
                        // MaxResults is unbounded, so a round ends when its 10-second duration
                        // runs out rather than after a result count.
                        _wsfindCriteria.MaxResults = Int32.MaxValue;

                        _wsfindCriteria.ContractTypeNames.Add(eventTypes);
                    }

                    //set up a client on each network interface
                    lock (_discoLocker)
                    {
                        foreach (var adapterId in getAdapterIds())
                        {
                            // Each adapter gets its own client and endpoint, so the April 2005
                            // WS-Discovery probe goes out on that NIC.
                            DiscoveryClient discoveryClient = new DiscoveryClient(new
                                UdpDiscoveryEndpointByNIC(DiscoveryVersion.WSDiscoveryApril2005, adapterId));

                            discoveryClient.FindCompleted += _wsDiscovery_FindCompleted;
                            discoveryClient.FindProgressChanged += _real_FindProgressChanged;

                            // The adapter id is recorded in the client's credentials user name.
                            discoveryClient.ClientCredentials.UserName.UserName = adapterId;
                            // Added as free, ready for the next BeginFind.
                            _wsDiscoveryClients.Add(discoveryClient, false);
                        }
                    }//end lock
                }//end lock
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
            finally
            {
                // The finally block restarts probing whenever the browser is running, even when
                // setup failed.
                lock (_ptLocker)
                {
                    if (_isRunning)
                        _proberTimer.Start();
                }
            }
        }

        private void ClearDiscoveryClients()
        {
            lock (_discoLocker)
            {
                foreach (var client in _wsDiscoveryClients.ToList())
                {
                    try
                    {
                        if (client.Key is DiscoveryClient)
                        {
                            DiscoveryClient dC =
                                client.Key as DiscoveryClient;

                            // Cancels the pending find and closes the channel with a 200 ms limit.
                            // Both handlers are then unhooked, so this browser no longer handles
                            // events from the old client.
                            dC.CancelAsync(new object());
                            dC.InnerChannel.Close(TimeSpan.FromMilliseconds(200));
                            dC.InnerChannel.Dispose();
                            dC.FindCompleted -= _wsDiscovery_FindCompleted;
                            dC.FindProgressChanged -= _real_FindProgressChanged;
                        }
                        else if (client.Key is FakeDiscoveryClient)
                        {
                            (client.Key as FakeDiscoveryClient).FindCompleted -= _wsDiscovery_FindCompleted;
                            (client.Key as FakeDiscoveryClient).FindProgressChanged -= _fake_FindProgressChanged;
                        }
                    }
                    catch (InvalidOperationException e)
                    {
                        // An InvalidOperationException for one client is logged and the loop goes
                        // on; any other exception propagates before the map is cleared.
                        _Logger.Error(e.Message);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                _wsDiscoveryClients.Clear();
            }
        }

        /// <summary>
        /// Collects the GUIDs of WMI network adapters whose NetConnectionStatus reads "2". Any WMI
        /// failure is swallowed and the ids gathered so far are returned.
        /// </summary>
        private List<string> getAdapterIdsByWMI()
        {
            var ids = new List<string>();
            try
            {
                using (var nics = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter"))
                using (var items = nics.Get())
                foreach (var nic in items)
                {
                    var id = nic["GUID"];
                    var connected = nic["NetConnectionStatus"];

                    if (id != null)
                    {
                        if (connected != null)
                        {
                            if (connected.ToString() == "2")
                            {
                                ids.Add(id.ToString());
                            }
                        }
                    }
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Returns the Id of each adapter that is not loopback, has multicast addresses, supports
        /// multicast, is Up and has IPv4 properties; UdpDiscoveryEndpointByNIC binds to these ids.
        /// </summary>
        private List<string> getAdapterIds()
        {
            var ids = new List<string>();

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        IPInterfaceProperties properties = nic.GetIPProperties();

                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        {
                            continue;
                        }
                        else if (!properties.MulticastAddresses.Any())
                        {
                            continue;
                        }
                        else if (!nic.SupportsMulticast)
                        {
                            continue;
                        }
                        else if (nic.OperationalStatus != OperationalStatus.Up)
                        {
                            continue;
                        }

                        IPv4InterfaceProperties p = properties.GetIPv4Properties();

                        if (p == null)
                        {
                            continue;
                        }

                        ids.Add(nic.Id);
                    }
                    catch (Exception e)
                    {
                        // A failure on one adapter is logged and only that adapter is skipped.
                        Logger.Error(e.Message);
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // e.g. whilst the computer is going into sleep, the nics will not be valid.
            }
            catch (Exception)
            {
                throw;
            }

            return ids;
        }
        #endregion Network

        #region Fake Helpers
        private void _fake_FindProgressChanged(object sender, FakeDiscoveryClient.FakeFindProgressChangedEventArgs e)
        {
            _wsDiscovery_FindProgressChanged(sender, e);
        }
        #endregion Fake Helpers

        #region Real Helpers
        private void _real_FindProgressChanged(object sender, FindProgressChangedEventArgs e)
        {
            _wsDiscovery_FindProgressChanged(sender, e);
        }
        #endregion Real Helpers
        /// <summary>
        /// Shared by the real and fake progress handlers, which pass their own event-args types;
        /// any other type leaves metadata null, and the resulting exception is logged by the outer
        /// catch.
        /// </summary>
        private void _wsDiscovery_FindProgressChanged(object sender, object e)
        {
            try
            {
                EndpointDiscoveryMetadata metadata = null;
                if (e is FakeDiscoveryClient.FakeFindProgressChangedEventArgs)
                {
                    metadata = (e as FakeDiscoveryClient.FakeFindProgressChangedEventArgs).EndpointDiscoveryMetadata;
                }
                else if (e is FindProgressChangedEventArgs)
                {
                    metadata = (e as FindProgressChangedEventArgs).EndpointDiscoveryMetadata;
                }

                string id = metadata.Address.Uri.AbsolutePath;
                string ipAddress = "";
                string webcfgURI = "";
                string modelName = "";
                string part_number = "";
                string CameraName = "";

                try
                {
                    var uri = metadata.ListenUris.FirstOrDefault();

                    if (uri != null)
                    {
                        webcfgURI = string.Format("http://{0}", uri.Host);
                    }

                    var contractTypes = new List<string>();


                    if (metadata.ListenUris != null)
                    {
                        var firstUri = metadata.ListenUris.FirstOrDefault();

                        if (firstUri != null)
                        {
                            ipAddress = firstUri.Host;
                            // The IP stands in as the device name until a name scope is found.
                            modelName = ipAddress;
                        }
                    }

                    foreach (var ct in metadata.ContractTypeNames)
                    {
                        contractTypes.Add(ct.Name);
                    }

                    if (!contractTypes.Any(ct => ct.Contains("TALDEZAVideoDevice"))
                       || !metadata.Scopes.Any(sc => sc.OriginalString.Contains("taldeza://taldeza.com")))
                    {
                        return;
                    }

                    // A hardware scope ends the search, while a cameratype scope is kept only
                    // until a later hardware scope replaces it; e.g. scopes ".../cameratype/X"
                    // then ".../hardware/Y" give part number "Y".
                    foreach (var scope in metadata.Scopes)
                    {
                        if (scope.OriginalString.Contains("taldeza://taldeza.com/hardware/"))
                        {
                            // Replace strips the prefix wherever it occurs and keeps the rest of
                            // the scope string.
                            part_number = scope.OriginalString.Replace("taldeza://taldeza.com/hardware/", "");
                            break;
                        }
                        else if (scope.OriginalString.Contains("onvif://www.onvif.org/hardware/"))
                        {
                            part_number = scope.OriginalString.Replace("onvif://www.onvif.org/hardware/", "");
                            break;
                        }
                        else if (scope.OriginalString.Contains("taldeza://taldeza.com/cameratype/"))
                        {
                            part_number = scope.OriginalString.Replace("taldeza://taldeza.com/cameratype/", "");
                        }
                    }

                    // The first scope carrying any of the three name forms sets both the host name
                    // and the key name.
                    foreach (var s in metadata.Scopes)
                    {
                        if (s.OriginalString.Contains("taldeza://taldeza.com/name/"))
                        {
                            CameraName = s.OriginalString.Replace("taldeza://taldeza.com/name/", "");
                            modelName = CameraName;
                            break;
                        }
                        else if (s.OriginalString.Contains("onvif://www.onvif.org/name/"))
                        {
                            CameraName = s.OriginalString.Replace("onvif://www.onvif.org/name/", "");
                            modelName = CameraName;
                            break;
                        }
                        else if (s.OriginalString.Contains("odm:name:"))
                        {
                            CameraName = s.OriginalString.Replace("odm:name:", "");
                            modelName = CameraName;
                            break;
                        }
                    }

                    var v = new WSDiscoveredObject(id, ipAddress, contractTypes);

                    var dict = new Dictionary<string, string>();

                    dict["web_cfg_url"] = webcfgURI;
                    dict["ip"] = ipAddress;
                    dict["name"] = modelName;
                    dict["HostName"] = CameraName;
                    dict["part_number"] = part_number;

                    lock (_foundLocker)
                    {
                        // Entries are keyed by name, so a later reply with the same name
                        // overwrites the earlier entry.
                        _foundItems[modelName] = dict;
                        // NotifyService runs while _foundLocker is held, so its events are raised
                        // under that lock.
                        NotifyService(modelName, _foundItems[modelName]);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger != null)
                    {
                        Logger.Error("WSD [{1}] : Error {0}", ex.Message, ipAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger != null)
                {
                    Logger.Error(ex.Message);
                }
            }
        }

        private void _wsDiscovery_FindCompleted(object sender, FindCompletedEventArgs e)
        {
            lock (_discoLocker)
            {
                // A client dropped by a rebuild is not put back into the map.
                if (_wsDiscoveryClients.ContainsKey(sender))
                    _wsDiscoveryClients[sender] = false; // set client to free.
            }

            // Cancellation and errors are only logged; the client has already been marked free
            // either way.
            if (e.Cancelled)
            {
                Logger.Error("WSD Async was cancelled.");
            }

            if (e.Error != null)
            {
                Logger.Error(e.Error.ToString());
            }

            bool allClientsFinished = false;

            lock (_discoLocker)
            {
                // The prober restarts only after the last busy client finishes, so rounds do not
                // overlap; the next round starts 15 seconds after the slowest client completes.
                if (_wsDiscoveryClients.Values.All(x => !x)) //all finished
                {
                    allClientsFinished = true;
                }
            }

            lock (_ptLocker)
            {
                if (_isRunning && (_proberTimer != null) && allClientsFinished)
                {
                    _proberTimer.Start();
                }
            }
        }

        /// <summary>
        /// Records or refreshes a device and raises events. A new device gets only ServiceAdded,
        /// and a changed one gets ServiceRemoved then ServiceAdded. When
        /// QdpBrowser.CompareDictionaries reports a match, only LastPacket is refreshed.
        /// </summary>
        private void NotifyService(string deviceName, Dictionary<string, string> deviceProperties)
        {
            string changedService = null;
            ServiceInfo info = null;

            lock (_Lock)
            {
                if (_Services.TryGetValue(deviceName, out info))
                {
                    // The timestamp is refreshed before the comparison, so even an unchanged reply
                    // keeps the service safe from TTL eviction.
                    info.LastPacket = DateTime.Now;

                    if (QdpBrowser.CompareDictionaries(info.Keys, deviceProperties))
                    {
                        return; // nothing changed
                    }

                    info.Keys = deviceProperties;
                    changedService = deviceName;
                }
                else
                {
                    _Services[deviceName] = new ServiceInfo()
                    {
                        Keys = deviceProperties,
                        LastPacket = DateTime.Now
                    };
                }
            }

            // Events are raised after _Lock is released, using the values captured inside it.
            if (!string.IsNullOrEmpty(changedService) && ServiceRemoved != null)
            {
                ServiceRemoved(this, new QdpBrowser.ServiceRemovedEventArgs(changedService));
            }

            if (ServiceAdded != null)
            {
                ServiceAdded(this, new QdpBrowser.ServiceAddedEventArgs(deviceName, DeviceType.NetworkCamera, "", AdvertisementType.WSD)
                {
                    Keys = deviceProperties
                });
            }
        }

        /// <summary>
        /// Returns the last length characters of s, treating a negative length as 0; e.g.
        /// Right("abcdef", 2) is "ef" and Right("ab", 5) is "ab".
        /// </summary>
        private string Right(string s, int length)
        {
            length = Math.Max(length, 0);

            if (s.Length > length)
            {
                return s.Substring(s.Length - length, length);
            }

            return s;
        }
    }
}
