/*
 * Receives datagrams on one UDP socket bound to Port on all addresses and joined to the multicast
 * group once per local interface address. Start replaces any previous socket, then starts an
 * asynchronous receive. UdpAsyncCallback ends each receive, hands the data and sender to OnRx, and
 * re-arms itself while the CallbackInfo says to retrigger. Send replies through the same socket,
 * so Start must have run first. Network changes restart the socket while started.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TALDEZA.LanteTro
{
    internal class MultiInterfaceUdpRx
    {
        public delegate void OnRxCallback(object sender, IPEndPoint endPoint, byte[] data);

        private UdpClient _Client;
        private readonly object _Lock = new object();
        private bool _IsStarted;

        public MultiInterfaceUdpRx()
        {
            Port = 0;
            NetworkChange.NetworkAddressChanged += (s, e) => { if (_IsStarted) Start(); };
            NetworkChange.NetworkAvailabilityChanged += (s, e) => { if (_IsStarted) Start(); };
        }

        public OnRxCallback OnRx { get; set; }

        public ILogger Logger { get; set; }

        public IPAddress MulticastAddress { get; set; }

        public int Port { get; set; }

        public void Start()
        {
            lock (_Lock)
            {
                Stop();
                _IsStarted = true;
                _Client = new UdpClient();
                // ReuseAddress is set before Bind so other sockets on this machine can bind the
                // same port and also receive the group traffic.
                _Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _Client.Client.Bind(new IPEndPoint(IPAddress.Any, Port));

                foreach (var ip in IpHelper.CurrentIps)
                {
                    try
                    {
                        // Joining once per interface address lets a single socket receive the
                        // group on every interface; a failed join is logged and the others
                        // continue.
                        _Client.JoinMulticastGroup(MulticastAddress, ip);
                    }
                    catch (Exception e)
                    {
                        if (Logger != null)
                        {
                            Logger.Error("QDP : Error joining multicast {0} : {1}", ip, e.Message);
                        }
                    }
                }

                _Client.BeginReceive(UdpAsyncCallback, new CallbackInfo
                {
                    Client = _Client,
                    Retrigger = true,
                });
            }
        }

        private void UdpAsyncCallback(IAsyncResult iar)
        {
            var info = iar.AsyncState as CallbackInfo;
            if (info != null)
            {
                var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // remoteEp is filled with the sender's address, which a handler can use to
                    // reply directly.
                    var data = info.Client.EndReceive(iar, ref remoteEp);
                    if (OnRx != null)
                    {
                        OnRx(this, remoteEp, data);
                    }
                }
                catch
                {
                }
                // Errors from EndReceive or from OnRx are swallowed so the loop is re-armed
                // regardless; only a failure to re-arm is logged.
                try
                {
                    if (info.Retrigger)
                    {
                        info.Client.BeginReceive(UdpAsyncCallback, info);
                    }
                }
                catch (Exception e)
                {
                    if (Logger != null)
                    {
                        Logger.Error("QDP:Async:BeginReceive {0}", e.Message);
                    }
                }
            }
        }

        private void OnTx(IAsyncResult iar)
        {
            try
            {
                ((UdpClient)iar.AsyncState).EndSend(iar);
            }
            catch (Exception)
            {
            }
        }

        public void Send(byte[] data, IPEndPoint address)
        {
            // Fire-and-forget: OnTx completes the send on a pool thread and drops any error, so
            // callers never see a send failure.
            _Client.BeginSend(data, data.Length, address, OnTx, _Client);
        }

        public void Stop()
        {
            lock (_Lock)
            {
                _IsStarted = false;
                try
                {
                    if (_Client != null)
                    {
                        _Client.Close();
                        _Client = null;
                    }
                }
                catch (Exception e)
                {
                    if (Logger != null)
                    {
                        Logger.Error("QDP : Error closing multicast socket : {0}", e.Message);
                    }
                }
            }
        }
    }
}
