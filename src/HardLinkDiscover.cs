/*
 * Queries core devices by UDP unicast. It sends a fixed QDP query to port 2467 of each enabled
 * address in HardLinkManager.Links, once at Start and then every 2000 ms. Each datagram received
 * is raised as OnResponse with the sender's address. Start replaces the single UdpClient, binds it
 * to an OS-chosen port and arms a receive that re-arms itself after each datagram. _Lock keeps the
 * timer's sends apart from Start and Stop replacing or closing that client. Stop halts the timer
 * and closes the socket, which ends the receive loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// Queries every enabled hard link directly, by unicast, as PeripheralDiscover queries the
    /// multicast group.
    /// </summary>
    internal class HardLinkDiscover
    {
        private readonly int _Port1 = 2467;
        private readonly object _Lock = new object();
        private UdpClient _Client;
        /// <summary>
        /// Elapsed is raised on a thread-pool thread and repeats, because AutoReset keeps its
        /// default of true. This is why the sends take _Lock.
        /// </summary>
        private readonly System.Timers.Timer _Timer = new System.Timers.Timer
        {
            Interval = 2000,
        };

        private readonly byte[] _DiscoveryData = Encoding.UTF8.GetBytes("<QDP><query_ref>device.core.*</query_ref></QDP>");

        public class ResponseEventArgs : EventArgs
        {
            public byte[] Data { get; set; }

            /// <summary>
            /// The address of the hard link that answered.
            /// </summary>
            public string Ip { get; set; }
        }

        public event EventHandler<ResponseEventArgs> OnResponse;

        public HardLinkDiscover()
        {
            _Timer.Elapsed += _Timer_Elapsed;
        }

        /// <summary>
        /// This refills the shared HardLinkManager.Links in place. The next tick sends to the
        /// reloaded list without a restart.
        /// </summary>
        public void LoadHardLinkConfig()
        {
            HardLinkManager.Load();
        }

        public void Start()
        {
            // Stop comes first so that a second Start closes the earlier socket. Without it, the
            // earlier socket would stay open.
            Stop();
            lock (_Lock)
            {
                _Client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                // The socket is passed as AsyncState, so the callback re-arms the socket it was
                // armed on, even after _Client has been replaced or cleared.
                _Client.BeginReceive(UdpAsyncCallback, _Client);
            }
            // The first query goes out at once rather than 2 s later. The handler ignores its null
            // arguments.
            _Timer_Elapsed(null, null);
            _Timer.Start();
        }

        public void Stop()
        {
            _Timer.Stop();
            lock (_Lock)
            {
                _Client?.Close();
                _Client = null;
            }
        }

        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_Lock)
            {
                // IsEnabled is read on every tick, so turning a link on or off takes effect within
                // 2 s.
                foreach (var link in HardLinkManager.Links.Where(x => x.IsEnabled).ToList())
                {
                    try
                    {
                        // _Client is null after Stop, so a tick that runs late sends nothing. An
                        // address that is not a literal IP makes IPAddress.Parse throw, and the
                        // catch skips only that link.
                        _Client?.Send(_DiscoveryData, _DiscoveryData.Length, new IPEndPoint(IPAddress.Parse(link.IpAddress), _Port1));
                    }
                    catch (Exception)
                    {
                        // An address that cannot be reached or parsed is tried again on the next tick.
                    }
                }
            }
        }

        private void UdpAsyncCallback(IAsyncResult iar)
        {
            var client = (UdpClient)iar.AsyncState;
            var ep = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                var data = client.EndReceive(iar, ref ep);
                // An exception thrown by an OnResponse handler lands in the general catch below.
                // The receive is then armed again.
                OnResponse?.Invoke(this, new ResponseEventArgs { Data = data, Ip = ep.Address.ToString() });
            }
            catch (ObjectDisposedException)
            {
                // Stop or Start closed this socket, so the loop ends here without re-arming.
                return;
            }
            catch (Exception)
            {
                // A bad reply is dropped and the receive is armed again.
            }

            try
            {
                client.BeginReceive(UdpAsyncCallback, client);
            }
            catch (Exception)
            {
                // The socket was closed by Stop.
            }
        }
    }
}
