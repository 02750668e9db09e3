/*
 * Controls the running life of the discovery browser: Start hooks the system network events and
 * starts the TTL and probe timers, and Stop undoes this. Network events only raise a flag. On its
 * five-second tick the network timer sees that flag, rebuilds the discovery clients, sends a probe
 * and drops all known services. Probing runs in a cycle: the one-shot prober timer calls
 * BeginFind, which stops the timer and starts every client, and the completion handler restarts
 * the timer once all clients are free. The TTL timer evicts services that have not been heard from
 * within the timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel.Channels;
using System.ServiceModel.Discovery;
using System.Threading;
using System.Timers;

namespace TALDEZA.LanteTro
{
    public partial class WSDiscoveryBrowser
    {
        #region ServicesController

        /// <summary>
        /// Last availability reported by the system; while it is false, address changes are
        /// ignored.
        /// </summary>
        private bool _networkAvailable = true;
        /// <summary>
        /// Set by Start and by network events; read and cleared by OnNetworkSettingsChange on its
        /// five-second tick.
        /// </summary>
        private bool _needsNetworkChangeFired = false;
        private System.Threading.Timer _networkChangeTimer;

        public void Start()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

            // Start does not build clients itself; this flag makes the next network timer tick,
            // within five seconds, call SetUpNetwork and BeginFind.
            _needsNetworkChangeFired = true; //will start in the event.

            // The TTL check runs every 10 seconds, so with the 25-second timeout a silent service
            // is removed between 25 and 35 seconds after its last packet.
            _TtlTimer = new System.Timers.Timer()
            {
                AutoReset = true,
                Interval = 10000
            };

            _TtlTimer.Elapsed += _TtlTimer_Elapsed;
            _TtlTimer.Start();

            lock (_ptLocker)
            {
                _proberTimer.Start();
            }
        }


        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            _networkAvailable = e.IsAvailable;

            if (_networkAvailable) //if already false, then just wait for the address to change.
                _needsNetworkChangeFired = true;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (_networkAvailable) //if false, just leave the conditions for when the networkavailabilitychanged event occurs
                _needsNetworkChangeFired = true;
        }


        private void OnNetworkSettingsChange(object o)
        {
            if (_needsNetworkChangeFired)
            {
                // Cleared before the rebuild, so a change that arrives during it is rebuilt for on
                // the next tick.
                _needsNetworkChangeFired = false;
                try
                {
                    SetUpNetwork();
                    BeginFind();
                }
                catch (Exception e)
                {
                    if (Logger != null)
                    {
                        Logger.Error("WSD : NetworkChange : {0}", e.Message);
                    }
                }

                // Every known service is reported removed and then forgotten, so listeners rebuild
                // their view from the replies to the fresh probe.
                lock (_Lock)
                {
                    foreach (var svc in _Services.Keys)
                    {
                        if (ServiceRemoved != null)
                        {
                            ServiceRemoved(this, new QdpBrowser.ServiceRemovedEventArgs(svc));
                        }
                    }
                    _Services.Clear();
                }
            }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                _isRunning = value;

                // Setting this to true starts a probe at once; Start alone does not set it, and
                // BeginFind and the TTL check do nothing while it is false.
                if (_isRunning)
                {
                    BeginFind();
                }
            }
        }

        private void _proberTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            BeginFind();
        }

        private void BeginFind()
        {
            if (IsRunning)
            {
                lock (_discoLocker)
                {
                    try
                    {
                        // Values are busy flags, so a new round starts only when no client is
                        // still searching. An empty map passes this check too: the prober timer is
                        // stopped with no probe sent, and SetUpNetwork restarts it later.
                        if (_wsDiscoveryClients.Values.All(x => !x))
                        {
                            lock (_ptLocker)
                            {
                                // The one-shot prober timer stays stopped until
                                // _wsDiscovery_FindCompleted sees every client free.
                                _proberTimer.Stop();
                            }

                            // ToList copies the entries because the loop writes busy flags into
                            // the same dictionary.
                            foreach (var client in _wsDiscoveryClients.ToList())
                            {
                                _wsDiscoveryClients[client.Key] = true; //set client busy

                                if (client.Key is DiscoveryClient)
                                {
                                    try
                                    {
                                        (client.Key as DiscoveryClient).FindAsync(_wsfindCriteria);
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine("ONVIF Discovery: " + e.Message);
                                        //nothing will be able to recover from this, just move on.
                                    }
                                }
                                else if (client.Key is FakeDiscoveryClient)
                                {
                                    (client.Key as FakeDiscoveryClient).FindAsync(_wsfindCriteria);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        private void _TtlTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (IsRunning)
            {
                var now = DateTime.Now;

                var tobeRemoved = new List<string>();

                lock (_Lock)
                {
                    foreach (var svc in _Services)
                    {
                        var span = now.Subtract(svc.Value.LastPacket);

                        // Example: with a 25-second timeout, a service whose last packet came 30
                        // seconds ago is collected here.
                        if (span.CompareTo(_Timeout) > 0)
                        {
                            tobeRemoved.Add(svc.Key);
                        }
                    }

                    foreach (var svc in tobeRemoved)
                    {
                        _Services.Remove(svc);
                    }
                }

                // Removal events are raised from the collected keys after _Lock is released.
                if (ServiceRemoved != null)
                {
                    foreach (var svc in tobeRemoved)
                    {
                        ServiceRemoved(this, new QdpBrowser.ServiceRemovedEventArgs(svc));
                    }
                }
            }
        }

        private void Tick(object userdata)
        {
        }

        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;

            _isRunning = false;

            if (_proberTimer != null)
            {
                lock (_ptLocker)
                {
                    _proberTimer.Stop();
                }
            }

            if (_TtlTimer != null)
                _TtlTimer.Stop();

            try
            {
                ClearDiscoveryClients();
            }
            catch (Exception e)
            {
                Logger?.Error(e.ToString());
            }

            // A fresh empty map replaces the old one, which also discards any entries left behind
            // when ClearDiscoveryClients threw.
            _wsDiscoveryClients = new Dictionary<object, bool>();
        }
        #endregion
    }
}
