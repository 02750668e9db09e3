/*
 * Merges the services reported by three discovery browsers into one table, keyed
 * case-insensitively by unique key, and raises ServiceChanged when entries are added, removed or
 * change state. Removals are delayed: a removal report stamps the key with the time, and a
 * one-second removal timer drops entries whose stamp is over eight seconds old, so a service
 * announced again within that window is kept. A status timer, restarted after each add, probes QDP
 * services in Error or Incompatible state over the network and keeps polling every three seconds
 * while any QDP service stays in Error. _Lock guards both dictionaries, and a separate lock guards
 * the count that switches peripheral discovery on the QDP browser.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System;
using System.Timers;
using TALDEZA.LanteTro.APIModel;

namespace TALDEZA.LanteTro
{
    public class ServiceBrowser
    {
        public ServiceBrowser()
        {
        }

        public delegate void ServiceChangedHandler (object sender, ServiceChangeEventArgs e);
        public event ServiceChangedHandler ServiceChanged;
        private List<IBrowser> _browsers = new List<IBrowser>();

        private object _Lock = new object();

        /// <summary>
        /// Keys compare ignoring case under the current culture, so two reports whose keys differ
        /// only in case share one entry.
        /// </summary>
        private Dictionary<string, Service> _ResolvedServices = new Dictionary<string, Service>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Maps a unique key to the time its removal was first reported; RemoveService compares
        /// that time against _RemovalTimeout.
        /// </summary>
        private Dictionary<string, DateTime> _delayRemoveServices = new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);
        private TimeSpan _RemovalTimeout = TimeSpan.FromMilliseconds(8000);
        private Timer _StatusTimer;
        private Timer _RemovalTimer;

        private object _PeripheralDiscoveryCountLock = new object();
        private int _PeripheralDiscoveryCount = 0;

        /// <summary>
        /// Before Start the browser list is empty, so only the count changes; Start later reads it
        /// to set each browser's initial peripheral-discovery flag.
        /// </summary>
        public void PeripheralDiscoveryCountIncrement()
        {
            lock (_PeripheralDiscoveryCountLock)
            {
                this._PeripheralDiscoveryCount++;

                var qdpBrowser = this._browsers.Where(x=>x is QdpBrowser).FirstOrDefault();
                if(qdpBrowser != null)
                    qdpBrowser.IsPeripheralDiscoverEnabled = true;
            }

        }
        /// <summary>
        /// Peripheral discovery is switched off only when the count lands exactly on zero; any
        /// other value leaves it on.
        /// </summary>
        public void PeripheralDiscoveryCountDecrement()
        {
            lock (_PeripheralDiscoveryCountLock) 
            {
                this._PeripheralDiscoveryCount--;
                
                var qdpBrowser = this._browsers.Where(x=>x is QdpBrowser).FirstOrDefault();
                if(qdpBrowser != null)
                    qdpBrowser.IsPeripheralDiscoverEnabled = true;

                if (this._PeripheralDiscoveryCount == 0 && qdpBrowser!=null)
                    qdpBrowser.IsPeripheralDiscoverEnabled = false;
            }
            
        }

        public IEnumerable<Service> CurrentServices
        {
            get
            {
                lock (_Lock)
                {
                    // Returns an array copy taken under the lock, so callers can enumerate it
                    // while browsers keep changing the table.
                    return _ResolvedServices.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// The first access creates the instance and starts it; later accesses return the same
        /// instance.
        /// </summary>
        public static ServiceBrowser Singleton
        {
            get
            {
                if (_Browser == null)
                {
                    _Browser = new ServiceBrowser();
                    _Browser.Start();
                }
                return _Browser;
            }
        }
        private static ServiceBrowser _Browser;

        /// <summary>
        /// Applies to browsers already in the list; Start also hands the stored logger to browsers
        /// it adds later.
        /// </summary>
        public ILogger Logger
        {
            set
            {
                _Logger = value;
                foreach (var b in _browsers)
                {
                    b.Logger = value;
                }
            }
        }
        private ILogger _Logger;
        private bool _isStarted;

        public void Start()
        {
            // Repeat calls do nothing until Stop clears the flag.
            if (_isStarted)
                return;

            _isStarted = true;

            // No choice but to start here for access to the singleton
            _browsers.Add(QdpBrowser.Singleton);
            _browsers.Add(WSDiscoveryBrowser.Singleton);
            _browsers.Add(ReflectDiscoveryBrowser.Singleton);

            foreach (var b in _browsers)
            {
               if (_Logger != null)
                    b.Logger = _Logger;
                
                // Each browser starts with peripheral discovery on if any increments are still
                // outstanding.
                b.IsPeripheralDiscoverEnabled = this._PeripheralDiscoveryCount != 0;
                b.ServiceAdded += browser_ServiceAdded;
                b.ServiceRemoved += browser_ServiceRemoved;
                b.Start();
            }

            // Created but not started here; the first browser_ServiceAdded starts it.
            _StatusTimer = new Timer() { AutoReset = true, Interval = 3000 };
            _StatusTimer.Elapsed += _StatusTimer_Elapsed;

            // Starts at once; its handler restarts it only while delayed removals remain, and
            // browser_ServiceRemoved starts it again when a new one arrives.
            _RemovalTimer = new Timer() { AutoReset = true, Interval = 1000 };
            _RemovalTimer.Elapsed += _RemovalTimer_Elapsed;
            _RemovalTimer.Start();
        }

        void _StatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps status passes from overlapping; UpdateServices restarts the
            // timer in its finally block when needed.
            _StatusTimer.Stop();
            Task.Factory.StartNew(() => UpdateServices());
        }

        void _RemovalTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _RemovalTimer.Stop();
            RemoveService();
            lock (_Lock)
            {
                if (_delayRemoveServices.Count > 0)
                    _RemovalTimer.Start();
            }
        }

        /// <summary>
        /// Copies the pending list under the lock, checks ages outside it, then removes each
        /// expired key under the lock. Example: removal reported at t; the one-second ticks find it
        /// expired only once more than eight seconds have passed, so it goes at about t+9s.
        /// ServiceChanged is raised while _Lock is held.
        /// </summary>
        private void RemoveService()
        {
            var removalsKey = new List<string>();
            List<KeyValuePair<string, DateTime>> removeToList;
            lock (_Lock)
            {
                removeToList = _delayRemoveServices.ToList();
            }
            var now = DateTime.Now;
            foreach (var remove in removeToList)
            {
                if (now.Subtract(remove.Value).CompareTo(_RemovalTimeout) > 0)
                {
                    removalsKey.Add(remove.Key);
                }
            }

            foreach (var r in removalsKey)
            {
                Service foundService = null;
                lock (_Lock)
                {
                    if (_ResolvedServices.TryGetValue(r, out foundService))
                    {
                        _ResolvedServices.Remove(r);
                        _delayRemoveServices.Remove(r);
                        if(foundService != null)
                            ServiceChanged?.Invoke(this, new ServiceChangeEventArgs(foundService, ServiceChangeEventArgs.Changes.Removed));
                    }
                }
            }
        }

        /// <summary>
        /// Probes each QDP service that is in Error or Incompatible state and not pending removal,
        /// one at a time, and raises Added for any service whose state changed and is still in the
        /// table.
        /// </summary>
        async Task UpdateServices()
        {
            try
            {
                List<KeyValuePair<string, Service>> toGetState;
                lock (_Lock)
                {
                    //Get state for non resolved QDP services
                    toGetState = _ResolvedServices
                               .Where(s => (s.Value.State == ControlServer.ServerState.Error || s.Value.State == ControlServer.ServerState.Incompatible)
                                               && s.Value.AdType == AdvertisementType.Qdp && !_delayRemoveServices.ContainsKey(s.Key)).ToList();  
                }

                foreach (var service in toGetState)
                {
                    try
                    {
                        var originalState = service.Value.State;
                        // GetState runs outside the lock because it awaits network probes of up to
                        // about 1s per port. The service may be removed meanwhile, so membership
                        // is checked under the lock.
                        await GetState(service.Value);
                        // GetState updates the Service object in place, so comparing with the
                        // saved state shows whether the probe changed anything.
                        if (service.Value.State != originalState)
                        {
                            lock (_Lock) 
                            {
                                if (_ResolvedServices.ContainsKey(service.Key))
                                {
                                    ServiceChanged?.Invoke(this, new ServiceChangeEventArgs(service.Value, ServiceChangeEventArgs.Changes.Added));
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignored, keep trucking; the failed probe no longer blocks later ones
                        service.Value.IsUpdating = false;
                    }
                }
           }
            finally
            {
                // Polling continues only while some QDP service not pending removal is in Error;
                // services that are only Incompatible do not restart the timer.
                lock (_Lock)
                {
                    var hasAnyQDPEtherDevicesInError = _ResolvedServices.Where(s => s.Value.State == ControlServer.ServerState.Error
                                               && s.Value.AdType == AdvertisementType.Qdp && !_delayRemoveServices.ContainsKey(s.Key)).ToList().Count > 0;  
                    if (hasAnyQDPEtherDevicesInError)
                        _StatusTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Stops the monitoring of new services and removal of existing services.
        /// </summary>
        public void Stop()
        {
            // Walks a copy because the loop removes browsers from _browsers; the empty list lets a
            // later Start add the singletons again.
            foreach (var b in _browsers.ToList())
            {
                if (b != null)
                {
                    b.ServiceAdded -= browser_ServiceAdded;
                    b.ServiceRemoved -= browser_ServiceRemoved;
                    b.Stop();
                    _browsers.Remove(b);
                }
            }
            lock (_Lock)
            {
                // Entries are cleared without raising Removed events.
                _ResolvedServices.Clear();
                _delayRemoveServices.Clear();
            }

            if (_StatusTimer != null)
                _StatusTimer.Stop();
            if (_RemovalTimer != null)
                _RemovalTimer.Stop();

            _isStarted = false;
        }

        /// <summary>
        /// Only known keys that are not already pending get stamped, so repeated removal reports
        /// keep the first timestamp.
        /// </summary>
        void browser_ServiceRemoved(object sender, QdpBrowser.ServiceRemovedEventArgs e)
        {
            lock (_Lock)
            {
                if (_ResolvedServices.ContainsKey(e.UniqueKey) && !_delayRemoveServices.ContainsKey(e.UniqueKey))
                {
                    _delayRemoveServices.Add(e.UniqueKey, DateTime.Now);
                    _RemovalTimer?.Start();
                }
            }
        }

        void browser_ServiceAdded(object sender, QdpBrowser.ServiceAddedEventArgs e)
        {
            Service found = null;
            try
            {
                found =
                new Service(e.Name, e.AdvertisementType, e.DeviceType, e.RemoteId) {
                    TextRecord = new Dictionary<string, string>(e.Keys)                
                };
                // A "state" text record value that parses as a ServerState sets the service state;
                // any other value leaves the Service default.
                if (found.TextRecord.ContainsKey("state"))
                {
                    if (Enum.TryParse(found.TextRecord["state"], out ControlServer.ServerState state))
                        found.State = state;
                }

                lock (_Lock)
                {
                    // A new Service object replaces any existing entry for the key, so values set
                    // earlier, such as SystemName, are not carried over.
                    _ResolvedServices[e.UniqueKey] = found;

                    // Announcing again cancels a pending removal, and the removal timer stops once
                    // nothing is pending.
                    if (_delayRemoveServices.ContainsKey(e.UniqueKey))
                    {
                        _delayRemoveServices.Remove(e.UniqueKey);
                        if (_delayRemoveServices.Count == 0)
                            _RemovalTimer?.Stop();
                    }

                    if (ServiceChanged != null && found != null)
                    {
                        ServiceChanged(this, new ServiceChangeEventArgs(found, ServiceChangeEventArgs.Changes.Added));
                    }
                }
            }
            finally
            {
                // Stop then Start restarts the three-second countdown, so a burst of adds runs a
                // single status pass three seconds after the last one.
                _StatusTimer?.Stop();
                _StatusTimer?.Start();
            }

        }
        /// <summary>
        /// IsUpdating keeps two probes of the same service from running at once; services that are
        /// not QDP are never probed.
        /// </summary>
        async Task GetState(Service service)
        {
            if (service.IsUpdating || service.AdType != AdvertisementType.Qdp)
                return;

            service.IsUpdating = true;
            var state = service.State;
            // Passing true lets the probe try port 443 before port 80, depending on
            // Util.ConnectionMode.
            var bestMethod = await Util.BestCommunicationMethodAsync(service.Ips, true);
            // Any valid method sets OK and anything else sets Error, so Incompatible always
            // becomes one of the two.
            service.State = bestMethod != null && bestMethod.IsValid ? ControlServer.ServerState.OK : ControlServer.ServerState.Error;
            if (bestMethod != null && bestMethod.IsValid && string.IsNullOrEmpty(service.SystemName))
            {
                try
                {
                    // Fetched only once, while SystemName is empty. Failures are swallowed, and
                    // only a service still in Error or Incompatible is polled again.
                    var systemobj = await APISession.GetLocalSystemAsync(bestMethod.UriBuilder("").Uri);
                    service.SystemName = systemobj.name;
                    service.LastUpdated = systemobj?.revision?.updated;
                }
                catch (Exception)
                {
                    
                  
                }
                
            }
            // Not in a finally block; UpdateServices clears IsUpdating when the probe throws.
            service.IsUpdating = false;
        }


        /// <summary>
        /// Only affects browsers in the list, so it has no effect before Start or after Stop.
        /// </summary>
        public void StopWSDiscovery()
        {
            foreach (var x in _browsers)
            {
                if (x is WSDiscoveryBrowser)
                {
                    ((WSDiscoveryBrowser)x).IsRunning = false;
                }
            }
        }

        public void StartWSDiscovery()
        {
            foreach (var x in _browsers)
            {
                if (x is WSDiscoveryBrowser)
                {
                    ((WSDiscoveryBrowser)x).IsRunning = true;
                }
            }
        }
    }

    /// <summary>
    /// Carries a service and the kind of change as read-only values.
    /// </summary>
    public class ServiceChangeEventArgs : EventArgs
    {
        public ServiceChangeEventArgs(Service service, Changes change)
        {
            _Service = service;
            _Change = change;
        }

        private Service _Service;
        public Service Service
        {
            get
            {
                return _Service;
            }
        }

        private Changes _Change;
        public Changes Change
        {
            get
            {
                return _Change;
            }
        }

        /// <summary>
        /// There is no separate value for a state change; UpdateServices reports it as Added.
        /// </summary>
        public enum Changes
        {
            Added,
            Removed
        }
    }
}
