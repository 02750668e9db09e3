/*
 * Sends UDP datagrams out of every local interface by keeping one UdpClient per address from
 * IpHelper.CurrentIps, each joined to the multicast group. Start rebuilds the whole socket set
 * under a lock, and network address or availability changes rebuild it again while started. When
 * Callback is set, each socket starts an asynchronous receive whose state is a CallbackInfo,
 * leaving EndReceive and re-arming to the callback's owner.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TALDEZA.LanteTro
{
    internal class MultiInterfaceUdp
    {
        private readonly List<UdpClient> _UdpClients = new List<UdpClient>();
        private readonly object _Lock = new object();
        private bool _IsStarted;

        /// <summary>
        /// These handlers run on system notification threads; _IsStarted keeps a stopped instance
        /// from reopening sockets.
        /// </summary>
        public MultiInterfaceUdp()
        {
            NetworkChange.NetworkAddressChanged += (s, e) => { if (_IsStarted) Start(); };
            NetworkChange.NetworkAvailabilityChanged += (s, e) => { if (_IsStarted) Start(); };
        }

        public AsyncCallback Callback { get; set; }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Must be set before Start, since JoinMulticastGroup uses it for every socket.
        /// </summary>
        public IPAddress MulticastAddress { get; set; }

        public void Start()
        {
            lock (_Lock)
            {
                // Stop is called while _Lock is already held; C# lock is reentrant on the same
                // thread, so this does not deadlock, and old sockets are closed before new ones
                // open.
                Stop();
                _IsStarted = true;
                foreach (var ip in IpHelper.CurrentIps)
                {
                    UdpClient udpClient = null;
                    try
                    {
                        // Port 0 lets the system pick a free port on that interface's address, so
                        // sends leave with that interface as the source.
                        udpClient = new UdpClient(new IPEndPoint(ip, 0))
                        {
                            MulticastLoopback = false,
                        };
                        udpClient.Ttl = 10;
                        udpClient.JoinMulticastGroup(MulticastAddress, 10);

                        if (Callback != null)
                        {
                            udpClient.Client.ReceiveBufferSize = 80960;
                            udpClient.BeginReceive(Callback, new
                            CallbackInfo
                            {
                                Client = udpClient,
                                Retrigger = true,
                            });
                        }
                        _UdpClients.Add(udpClient);
                    }
                    catch (Exception e)
                    {
                        // A socket that fails partway is closed and skipped; setup continues on
                        // the other interfaces.
                        udpClient?.Close();
                        if (Logger != null)
                        {
                            Logger.Error("QDP : Error joining multicast {0} : {1}", ip, e.Message);
                        }
                    }
                }
            }
        }

        public void Send(byte[] data, IPEndPoint address)
        {
            lock (_Lock)
            {
                foreach (var udpClient in _UdpClients)
                {
                    try
                    {
                        udpClient.Send(data, data.Length, address);
                    }
                    catch (Exception)
                    {
                        // Suppress errors, and go on with the other interfaces
                    }
                }
            }
        }

        public void Stop()
        {
            lock (_Lock)
            {
                _IsStarted = false;
                foreach (var udpClient in _UdpClients)
                {
                    try
                    {
                        udpClient.Close();
                    }
                    catch (Exception e)
                    {
                        if (Logger != null)
                        {
                            Logger.Error("QDP : Error closing multicast socket : {0}", e.Message);
                        }
                    }
                }

                _UdpClients.Clear();
            }
        }
    }
}
