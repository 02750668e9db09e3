/*
 * Periodically multicasts an XML discovery query out of every local interface through a
 * MultiInterfaceUdp, to the group address on two ports: _Port1 and the next one. Replies arrive
 * through Callback, which is passed to the underlying sender and must be set before Start, because
 * Start reads it when opening sockets. Start sends one query immediately, then the
 * System.Timers.Timer repeats it every BroadcastInterval milliseconds (2000 by default) on a pool
 * thread.
 */
using System;
using System.Net;
using System.Text;
using System.Timers;

namespace TALDEZA.LanteTro
{
    internal class PeripheralDiscover
    {
        private readonly int _Port1 = 2467;
        private readonly MultiInterfaceUdp _MultiUdp = new MultiInterfaceUdp();
        private readonly System.Timers.Timer _Timer = new System.Timers.Timer
        {
            Interval = 2000,
        };

        private readonly byte[] _DiscoveryData = Encoding.UTF8.GetBytes("<QDP><query_ref>device.ioframe.*</query_ref></QDP>");

        public PeripheralDiscover()
        {
            _Timer.Elapsed += _Timer_Elapsed;
            _MultiUdp.MulticastAddress = IPAddress.Parse("224.0.23.175");
        }

        public AsyncCallback Callback
        {
            private get { return _MultiUdp.Callback; }
            set { _MultiUdp.Callback = value; }
        }

        public ILogger Logger
        {
            private get { return _MultiUdp.Logger; }
            set { _MultiUdp.Logger = value; }
        }

        public double BroadcastInterval
        {
            get { return _Timer.Interval; }
            set
            {
                // Changing the interval stops and restarts the timer only if it was running, so a
                // stopped discoverer stays stopped.
                if (_Timer.Interval != value)
                {
                    var enabled = _Timer.Enabled;
                    _Timer.Stop();
                    _Timer.Interval = value;
                    if (enabled) _Timer.Start();
                }
            }
        }

        public void Start()
        {
            Stop();

            _MultiUdp.Start();
            _Timer_Elapsed(null, null);

            _Timer.Start();
        }

        public void Stop()
        {
            _Timer.Stop();
            _MultiUdp.Stop();
        }

        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _MultiUdp.Send(_DiscoveryData, new IPEndPoint(_MultiUdp.MulticastAddress, _Port1));
            _MultiUdp.Send(_DiscoveryData, new IPEndPoint(_MultiUdp.MulticastAddress, _Port1 + 1));
        }
    }
}
