/*
 * Supplies two helper types for WS-Discovery probing. The first records a discovered endpoint's
 * id, address and contract names. The second is a UDP discovery endpoint pinned to one network
 * adapter, so that each client's probes leave through a chosen NIC.
 */
using System.ServiceModel.Discovery;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace TALDEZA.LanteTro
{
    public partial class WSDiscoveryBrowser
    {
        #region discovery helpers
        public class WSDiscoveredObject
        {
            public string uuid { get; set; }
            public string IPAddress { get; set; }
            public System.Collections.Generic.List<string> ContractTypes { get; set; }

            public WSDiscoveredObject(string id, string ip, System.Collections.Generic.List<string> contracttypes)
            {
                this.uuid = id;
                this.IPAddress = ip;
                this.ContractTypes = contracttypes;
            }
        }

        public class UdpDiscoveryEndpointByNIC : UdpDiscoveryEndpoint
        {
            public UdpDiscoveryEndpointByNIC(DiscoveryVersion version, string interfaceId) : base(version)
            {
                // specify interface for multicast on host so that multicast packets get bound to a particular network interface adapter (NIC).
                this.TransportSettings.MulticastInterfaceId = interfaceId;
                // Multicast probe packets may cross at most 10 router hops.
                this.TransportSettings.TimeToLive = 10;
            }
        }

        #endregion
    }
}
