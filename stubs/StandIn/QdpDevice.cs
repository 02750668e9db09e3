// Stand-in for a device on the QDP network (a core or a peripheral); devices are not rebuilt here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TALDEZA.LanteTro.StandIn
{
    /// <summary>
    /// Multicasts the device's QDP advertisement every second (a core only) and answers the QDP
    /// queries for its type by unicast to the sender.
    /// </summary>
    public class QdpDevice : IDisposable
    {
        private static readonly IPAddress _Group = IPAddress.Parse("224.0.23.175");
        private readonly List<UdpClient> _Receivers = new List<UdpClient>();
        private UdpClient _Sender;
        private Timer _Timer;

        public IPAddress Address { get; set; } = IPAddress.Parse("10.77.0.2");
        public string Name { get; set; } = "Core1";
        public string Type { get; set; } = "core";
        public string PartNumber { get; set; }
        public string DesignCode { get; set; }
        public string DesignName { get; set; }
        public string State { get; set; }

        public byte[] Advertisement
        {
            get
            {
                var xml = new StringBuilder("<QDP><device>");
                Element(xml, "type", Type);
                Element(xml, "name", Name);
                Element(xml, "part_number", PartNumber);
                Element(xml, "lan_a_ip", Address.ToString());
                Element(xml, "state", State);
                xml.Append("</device>");
                if (!string.IsNullOrEmpty(DesignCode))
                {
                    xml.Append("<control>");
                    Element(xml, "design_code", DesignCode);
                    Element(xml, "design_pretty", DesignName);
                    Element(xml, "primary", "1");
                    xml.Append("</control>");
                }
                return Encoding.UTF8.GetBytes(xml.Append("</QDP>").ToString());
            }
        }

        private static void Element(StringBuilder xml, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                xml.Append($"<{name}>{SecurityElement.Escape(value)}</{name}>");
        }

        public void Start()
        {
            _Sender = new UdpClient(new IPEndPoint(Address, 0));
            foreach (var port in new[] { 2467, 2468 })
            {
                Listen(new IPEndPoint(IPAddress.Any, port)).JoinMulticastGroup(_Group, Address);
            }
            if (Type == "core")
            {
                // Hard links query cores by unicast to 2467, which reaches only a socket bound to
                // this address; one bound by a peripheral on the same address would take them.
                Listen(new IPEndPoint(Address, 2467));
                _Timer = new Timer(_ => Send(new IPEndPoint(_Group, 2467)), null, 0, 1000);
            }
        }

        private UdpClient Listen(IPEndPoint endPoint)
        {
            var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(endPoint);
            client.BeginReceive(OnReceive, client);
            _Receivers.Add(client);
            return client;
        }

        private void OnReceive(IAsyncResult iar)
        {
            var client = (UdpClient)iar.AsyncState;
            var sender = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                var query = Regex.Match(Encoding.UTF8.GetString(client.EndReceive(iar, ref sender)), "<query_ref>([^<]*)</query_ref>");
                var target = query.Groups[1].Value;
                if (query.Success && (target == "device.*" || target.StartsWith($"device.{Type}.")))
                {
                    Send(sender);
                }
                client.BeginReceive(OnReceive, client);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
                client.BeginReceive(OnReceive, client);
            }
        }

        private void Send(IPEndPoint endPoint)
        {
            var data = Advertisement;
            try
            {
                _Sender?.Send(data, data.Length, endPoint);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _Timer?.Dispose();
            foreach (var client in _Receivers)
                client.Close();
            _Sender?.Close();
        }
    }
}
