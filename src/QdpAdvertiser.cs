/*
 * Announces this machine as an emulator device over multicast. Start builds one XML advertisement
 * from the device, control, UCI and viewer data. It multicasts that advertisement every two
 * seconds through _MultiTx and unicasts it back to any sender whose datagram on _Port contains a
 * uci query, received through _MultiUdp. Properties must be set before Start because their values
 * are copied into the advertisement bytes once; later changes need Stop and Start again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using System.Xml;
using Timer = System.Timers.Timer;

namespace TALDEZA.LanteTro
{
    public class QdpAdvertiser : IDisposable
    {
        private static readonly IPAddress _MulticastAddress = IPAddress.Parse("224.0.23.175");
        /// <summary>
        /// Element names for the first four local addresses, in order; Start writes no more
        /// addresses than this array holds.
        /// </summary>
        private static readonly string[] _IpNames = { "lan_a_ip", "lan_b_ip", "aux_a_ip", "aux_b_ip" };
        private static readonly int _Port = 2467;
        /// <summary>
        /// Built once by Start and then read by both the timer and the reply path; null until Start
        /// runs.
        /// </summary>
        private byte[] _AdvertismentData;
        private Timer _Timer;

        public string Name { get; set; }

        public string DesignCode { get; set; }

        public string DesignPretty { get; set; }

        public int HttpPort { get; set; }

        public int ControlPort { get; set; }

        private readonly MultiInterfaceUdpRx _MultiUdp = new MultiInterfaceUdpRx
        {
            MulticastAddress = _MulticastAddress,
            Port = _Port,
        };

        private readonly MultiInterfaceUdp _MultiTx = new MultiInterfaceUdp();

        public QdpAdvertiser()
        {
            _MultiTx.MulticastAddress = _MulticastAddress;
            _Timer = new Timer();
            _Timer.Elapsed += _Timer_Elapsed;
            _Timer.Interval = 2000;
        }

        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _MultiTx.Send(_AdvertismentData, new IPEndPoint(_MulticastAddress, _Port));
        }

        /// <summary>
        /// Emits one uci element per UCI entry in designRoot/UCIs.xml, tying it to this machine's
        /// device ref, the design's control ref and ControlPort. A failure to load the file is
        /// swallowed, leaving the advertisement without UCIs.
        /// </summary>
        public void WriteUcis(XmlWriter writer, string designRoot)
        {
            try
            {
                var dev = string.Format("device.emulator.{0}", Environment.MachineName);
                var uciDoc = new XmlDocument();
                uciDoc.Load(designRoot + "/UCIs.xml");

                foreach (var uci in uciDoc.SelectNodes("UCIs/UCI").OfType<XmlElement>())
                {
                    writer.WriteStartElement("uci");
                    // Only the exact attribute text True marks a UCI private; any other value
                    // writes 0.
                    writer.WriteElementString("private", uci.GetAttribute("IsPrivate").Equals("True") ? "1" : "0");
                    writer.WriteElementString("name", uci.GetAttribute("Name"));
                    writer.WriteElementString("port", ControlPort.ToString());
                    writer.WriteElementString("path",
                        string.Format("/designs/{0}/UCIs/{1}", DesignCode, uci.GetAttribute("FileName")));
                    writer.WriteElementString("device_ref", dev);
                    writer.WriteElementString("control_ref",
                        string.Format("control.{0}.emulator.primary", DesignCode));
                    writer.WriteElementString("ref",
                        string.Format("uci.{0}.{1}", DesignCode, uci.GetAttribute("FileName")));
                    writer.WriteEndElement();
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Emits name, assignment and UCI path for each viewer in designRoot/Viewers.xml; as in
        /// WriteUcis, a failure to load the file is swallowed.
        /// </summary>
        public void WriteNamedViewers(XmlWriter writer, string designRoot)
        {
            try
            {
                var viewerDoc = new XmlDocument();
                viewerDoc.Load(designRoot + "/Viewers.xml");

                foreach (var viewer in viewerDoc.SelectNodes("Viewers/Viewer").OfType<XmlElement>())
                {
                    writer.WriteStartElement("viewer");
                    writer.WriteElementString("name", viewer.GetAttribute("Name"));
                    writer.WriteElementString("assignment", viewer.GetAttribute("Assignment"));
                    writer.WriteElementString("path", viewer.GetAttribute("Uci"));
                    writer.WriteEndElement();
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void Start(string designRoot)
        {
            var dev = string.Format("device.emulator.{0}", Environment.MachineName);

            using (var iow = new StringWriter())
            {
                using (var writer = new XmlTextWriter(iow))
                {
                    writer.WriteStartElement("QDP");
                    writer.WriteStartElement("device");
                    writer.WriteElementString("type", "emulator");
                    writer.WriteElementString("ref", dev);
                    writer.WriteElementString("name", Environment.MachineName);
                    writer.WriteElementString("http_port", HttpPort.ToString());

                    // Example: with five qualifying addresses, the first four become lan_a_ip,
                    // lan_b_ip, aux_a_ip and aux_b_ip and the fifth is dropped; with none, the
                    // device element carries no address.
                    var index = 0;
                    foreach (var ip in IpHelper.CurrentIps)
                    {
                        writer.WriteElementString(_IpNames[index], ip.ToString());
                        index++;
                        if (index >= _IpNames.Length)
                        {
                            break;
                        }
                    }

                    writer.WriteEndElement();

                    writer.WriteStartElement("control");
                    writer.WriteElementString("ref", string.Format("control.{0}.emulator.primary", DesignCode));
                    writer.WriteElementString("device_ref", dev);
                    writer.WriteElementString("design_code", DesignCode);
                    writer.WriteElementString("design_pretty", DesignPretty);
                    writer.WriteElementString("primary", "1");
                    writer.WriteEndElement();

                    WriteUcis(writer, designRoot);
                    WriteNamedViewers(writer, designRoot);

                    writer.WriteEndElement();
                }

                // The data is set before the receiver and sender start, so the first reply and the
                // first timer tick already have an advertisement to send.
                _AdvertismentData = Encoding.UTF8.GetBytes(iow.ToString());
                _MultiUdp.OnRx = OnRx;
                _MultiUdp.Start();
            }

            _MultiTx.Start();
            _Timer.Start();
        }

        private void OnRx(object sender, IPEndPoint endPoint, byte[] data)
        {
            // This is a plain substring test on the decoded text, not an XML parse. A match sends
            // the advertisement straight back to the querying endpoint from the receiving socket,
            // which is bound to _Port.
            if (Encoding.UTF8.GetString(data).Contains("<query_ref>uci"))
            {
                _MultiUdp.Send(_AdvertismentData, endPoint);
            }
        }

        public void Stop()
        {
            _MultiTx.Stop();
            _MultiUdp.Stop();
            _Timer.Stop();
        }

        /// <summary>
        /// Stops the sockets and the timer first, then releases the timer.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _Timer.Dispose();
        }
    }
}
