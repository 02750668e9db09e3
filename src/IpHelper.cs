/*
 * Lists the local IPv4 addresses that the multicast senders and receivers bind to or join on. For
 * each network interface that is up and supports multicast, it takes the first non-loopback IPv4
 * unicast address.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TALDEZA.LanteTro
{
    internal static class IpHelper
    {
        public static List<IPAddress> CurrentIps
        {
            get
            {
                var addresses = new List<IPAddress>();
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.SupportsMulticast)
                    {
                        var ipProperties = networkInterface.GetIPProperties();
                        if (ipProperties != null)
                        {
                            var addressInfo = ipProperties.UnicastAddresses;
                            if (addressInfo != null)
                            {
                                foreach (var uni in addressInfo)
                                {
                                    if (!IPAddress.IsLoopback(uni.Address) &&
                                        uni.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        addresses.Add(uni.Address);
                                        // The break keeps at most one address per interface, so an
                                        // interface with two IPv4 addresses contributes only the
                                        // first one listed; the property builds a fresh list on
                                        // each read.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return addresses;
            }
        }
    }
}
