/*
 * Polls the enterprise API on a timer and turns each returned core into a Reflect-type Service,
 * whose text record carries name, design, redundancy, site and licence data. Each poll is compared
 * with the Reflect services ServiceBrowser currently lists, and the differences are raised as
 * ServiceRemoved and ServiceAdded events. Start needs an active Session and arms a 20-second
 * repeating timer; each tick calls LoadRemoteCoresAsync while running. Stop disarms it, raises a
 * removal for every named Reflect service and drops enterprise servers from the shared control
 * cache. _Lock keeps a diff and a clear from interleaving their events.
 */
using TALDEZA.Common.Auth;
using TALDEZA.LanteTro.APIModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using static TALDEZA.LanteTro.QdpBrowser;

namespace TALDEZA.LanteTro
{
    [ServiceBehavior(ValidateMustUnderstand = false)]
    public class ReflectDiscoveryBrowser : IBrowser, IDisposable
    {
        /// <summary>
        /// Shared DispatchControlCache instance; this class only ever removes Enterprise-type
        /// servers from it, in ClearEnterpriseServersCache.
        /// </summary>
        private readonly DispatchControlCache _controlCache;
        /// <summary>
        /// Held while diffing in LoadRemoteCoresAsync and while clearing, so the events from the
        /// two never interleave.
        /// </summary>
        private readonly object _Lock = new object();
        private object _loggerLock = new object();
        private ILogger _logger = new NullLogger();
        /// <summary>
        /// Gates timer ticks, and is snapshotted before each fetch so a fetch that Stop overtook
        /// can be discarded.
        /// </summary>
        private bool _isRunning;
        private Timer _proberTimer;
        /// <summary>
        /// Read once in the constructor, so the timer interval is 20 * 1000 = 20000 ms; changing
        /// this field later does not affect the timer.
        /// </summary>
        private double _timeBetweenProbesSeconds = 20;
        private static readonly ReflectDiscoveryBrowser _singleton;

        public bool IsPeripheralDiscoverEnabled { get; set; } = true;

        static ReflectDiscoveryBrowser()
        {
            _singleton = new ReflectDiscoveryBrowser();
        }

        private ReflectDiscoveryBrowser()
        {
            _controlCache = DispatchControlCache.Singleton;
            // System.Timers.Timer repeats by default (AutoReset is true), so once started it keeps
            // firing every interval until stopped.
            _proberTimer = new Timer() { Interval = TimeSpan.FromSeconds(_timeBetweenProbesSeconds).TotalMilliseconds };
            _proberTimer.Elapsed += _proberTimer_Elapsed;
            _proberTimer.Stop();
        }

        public static ReflectDiscoveryBrowser Singleton
        {
            get { return _singleton; }
        }

        private void _proberTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that arrives after Stop has cleared the flag does nothing.
            if (!_isRunning)
                return;
            // The task is not awaited, so the handler returns at once; if a fetch outlasts the
            // interval, the next tick starts another fetch, and _Lock serializes their diffs.
            LoadRemoteCoresAsync();
        }

        public ILogger Logger
        {
            get { lock (_loggerLock) { return _logger; } }
            set { lock (_loggerLock) { _logger = value; } }
        }

        #region IBrowser
        public event EventHandler<ServiceAddedEventArgs> ServiceAdded;
        public event EventHandler<ServiceRemovedEventArgs> ServiceRemoved;
        #endregion

        public void Start()
        {
            // Without an active session the call is a no-op, and Start must be called again later
            // to begin polling.
            if (!Session.Singleton.IsActive)
                return;

            // A second Start while running leaves the already armed timer untouched.
            if (_isRunning) return;
            _isRunning = true;
            _proberTimer.Enabled = true;
            _proberTimer.Start();
        }

        public void Stop()
        {
            _proberTimer.Enabled = false;
            _proberTimer.Stop();
            _isRunning = false;
            // Runs even if Start never ran, so Stop always announces removal of the Reflect
            // services ServiceBrowser currently lists.
            ClearEnterpriseServersCache();
        }

        public async Task LoadRemoteCoresAsync()
        {
            // A fetch that throws returns null and changes nothing. A fetch that Stop overtook
            // announces nothing either, since Stop has already removed every processor.
            var wasRunning = _isRunning;
            var cvrs = await LoadInitialEnterpriseData();
            lock (_Lock)
            {
                if (cvrs == null || (wasRunning && !_isRunning))
                    return;
                // ToList fixes the snapshot so both comparisons below see the same old list.
                var oldList = ServiceBrowser.Singleton.CurrentServices.Where(s => s.AdType == AdvertisementType.Reflect).ToList();
                // Removal matches on UniqueKey only: an old "core-a|42" with no fetched service
                // keyed "core-a|42" is removed.
                var removed = oldList.Where(s => cvrs.All(s2 => s2.UniqueKey != s.UniqueKey));
                // Addition uses Equals, which also compares State and TextRecord, so a core whose
                // key stays but whose state goes from OK to Offline is not removed yet is
                // announced again as added, with its new text record.
                var added = cvrs.Where(s => oldList.All(s2 => !s2.Equals(s)));

                foreach (var serviceInfo in removed)
                {
                    // Services with an empty name raise no removal.
                    if (!String.IsNullOrEmpty(serviceInfo.Name))
                        ServiceRemoved?.Invoke(this, new ServiceRemovedEventArgs(serviceInfo.Name, DeviceType.Core, serviceInfo.ReflectId, AdvertisementType.Reflect));
                }

                foreach (var serviceInfo in added)
                {
                    // The text record travels with the event as Keys.
                    ServiceAdded?.Invoke(this, new ServiceAddedEventArgs(serviceInfo.Name, DeviceType.Core, serviceInfo.ReflectId, AdvertisementType.Reflect) { Keys = serviceInfo.TextRecord });
                }
            }
        }

        /// <summary>
        /// Returns one Service per named core, or null if the API call or the conversion throws.
        /// </summary>
        private async Task<List<Service>> LoadInitialEnterpriseData()
        {
            List<Service> newServers = new List<Service>();

            try
            {
                // The endpoint and the access token both come from the current Session.
                var cores = await APISession.GetCoresAsync(Session.Singleton.Endpoint, Session.Singleton.Token.AccessToken);
                foreach (TALDEZA.LanteTro.APIModel.EnterpriseCore core in cores)
                {
                    if (core == null)
                        continue;

                    // Name is required, otherwise we will throw an exception and we cannot specify a disambiguator
                    if (string.IsNullOrEmpty(core?.name))
                    {
                        // The whole core object is serialized into the log line so the nameless
                        // entry can be identified.
                        string sLog = new JavaScriptSerializer().Serialize(core);
                        Logger.Info("Discovery: Q-SYS Reflect Core name is missing, not adding to Service Browser. {0}", sLog);
                        continue;
                    }

                    string backupName = string.Empty;
                    RedundancyRole? redundancyRole = null;
                    RedundancyState? redundancyState = null;
                    string primaryPairId = string.Empty;
                    if (core.redundancy != null)
                    {
                        RedundancyRole tempRole;
                        // Enum.TryParse is case-sensitive here; an unknown or missing role string
                        // leaves the role null.
                        if (Enum.TryParse<RedundancyRole>(core.redundancy.role, out tempRole))
                        {
                            redundancyRole = tempRole;
                        }
                        RedundancyState tempState;
                        if (Enum.TryParse<RedundancyState>(core.redundancy.state, out tempState))
                        {
                            redundancyState = tempState;
                        }
                        primaryPairId = core.redundancy.pairId;
                        // The paired core is the one whose id equals this core's pairId and that
                        // has redundancy data itself; its name becomes backup_name.
                        TALDEZA.LanteTro.APIModel.EnterpriseCore primaryCore = cores.Where(sc => sc.redundancy != null && sc.id == core.redundancy.pairId).FirstOrDefault();
                        if (primaryCore != null)
                            backupName = primaryCore.name;
                        // Special case of non-networked but hardlinked and running pair - report the backup in standby for Ethernet and Q-Sys Configurator
                        if (primaryCore != null && redundancyRole != null && redundancyState == RedundancyState.Active && core.offline && !primaryCore.offline)
                            redundancyState = RedundancyState.Standby;
                    }

                    // Several values may be null, for example design_code when the core has no
                    // design.
                    Dictionary<string, string> Data = new Dictionary<string, string>();
                    Data["web_cfg_url"] = Session.Singleton.Endpoint.ToString();
                    Data["name"] = core?.name ?? "";
                    Data["design_code"] = core?.design?.code;
                    Data["design_pretty"] = core?.design?.name;
                    Data["host_name"] = core?.name ?? "";
                    Data["state"] = core.offline ? ControlServer.ServerState.Offline.ToString() : ControlServer.ServerState.OK.ToString();
                    // Only a role that parsed as Backup gives "0"; a null role counts as primary.
                    Data["primary"] = (redundancyRole != RedundancyRole.Backup) ? "1" : "0";
                    // A null nullable enum turns into an empty string, which
                    // Service.RedundancyRole reads back as null.
                    Data["redundancy_role"] = redundancyRole.ToString();
                    Data["redundancy_state"] = redundancyState.ToString();
                    Data["redundancy_pairid"] = primaryPairId;
                    Data["backup_name"] = backupName;
                    Data["core_id"] = core?.id ?? "";
                    Data["site"] = core?.site?.name;
                    // Service.SiteId parses this value back and gives -1 when it is missing or not
                    // an integer.
                    Data["site_id"] = core?.site?.id.ToString();
                    Data["organization"] = core?.organization?.name;
                    Data["part_number"] = core?.model;
                    Data["system_name"] = core?.system?.name;
                    Data["purchased"] = core?.purchased.ToString();
                    Data["permitted"] = core?.permitted.ToString();
                    Data["supported"] = core?.supported.ToString();
                    Data["firmware"] = core?.firmware;
                    Data["status"] = core?.status?.message;
                    
                    // Passing the core id as ReflectId makes the UniqueKey "lower-cased name|id",
                    // which is what LoadRemoteCoresAsync diffs on.
                    Service service = new Service(core?.name, AdvertisementType.Reflect, DeviceType.Core, core?.id) { State = core.offline == true ? ControlServer.ServerState.Offline : ControlServer.ServerState.OK, TextRecord = Data };

                    newServers.Add(service);
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged. The exception is swallowed, and null tells the
                // caller that nothing was fetched.
                Logger.Error(ex.Message);
                // Null differs from an empty list: an empty list is a successful fetch with no
                // cores and removes every Reflect service, while null leaves them all in place.
                newServers = null;
            }

            return newServers;
        }
        /// <summary>
        /// Raises a removal for each named Reflect service ServiceBrowser lists, then purges
        /// Enterprise servers from the control cache, all under _Lock.
        /// </summary>
        internal void ClearEnterpriseServersCache()
        {
            lock (_Lock)
            {
                var oldList = ServiceBrowser.Singleton.CurrentServices.Where(s => s.AdType == AdvertisementType.Reflect);
                foreach (var serviceInfo in oldList)
                {
                    if (!String.IsNullOrEmpty(serviceInfo.Name))
                        ServiceRemoved?.Invoke(this, new ServiceRemovedEventArgs(serviceInfo.Name, DeviceType.Core, serviceInfo.ReflectId, AdvertisementType.Reflect));
                }

                _controlCache.Servers.RemoveAll(s => s.CoreType == TALDEZA.Common.Enums.CoreType.Enterprise);
            }
        }

        public void Dispose()
        {
            // Only the timer is released; event subscribers and the singleton stay as they are.
            _proberTimer.Dispose();
        }
    }
}
