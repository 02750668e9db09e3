using System.Collections.Generic;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// The control servers the host keeps for dispatch; ReflectDiscoveryBrowser drops the
    /// enterprise ones when it stops.
    /// </summary>
    public class DispatchControlCache
    {
        public static DispatchControlCache Singleton { get; } = new DispatchControlCache();

        public List<ControlServer> Servers { get; } = new List<ControlServer>();
    }
}
