using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.Text;
using System.Threading;
using System.Xml;
using TALDEZA.Common.Enums;
using TALDEZA.LanteTro.StandIn;
using Xunit;
using static TALDEZA.LanteTro.Tests.TestSupport;
using Changes = TALDEZA.LanteTro.ServiceChangeEventArgs.Changes;

namespace TALDEZA.LanteTro.Tests
{
    /// <summary>
    /// Hard links to a device stand-in, and WS-Discovery replies through
    /// FakeDiscoveryClient.
    /// </summary>
    public class HardLinkAndCameraTests
    {
        [Fact]
        public void HardLinkedCoreComesOnlyThroughTheLinkAndTheListPersists()
        {
            // The handler that Watch attaches to ServiceBrowser.Singleton is returned through
            // onService and removed in finally.
            var services = Watch("LinkCore5", out var onService);
            var cache = new ControlServerCache(new ConsoleLogger());
            var servers = new BlockingCollection<ControlServerCacheChangedEvent>();
            // A cache server id is the design code followed by "|", so "link5|" selects this
            // core's server.
            cache.Changed += (s, e) => { if (e.Server.Id == "link5|") servers.Add(e); };
            cache.Start();
            // The link is added before the core starts, so the browser treats the address as
            // hard-linked from the first advertisement.
            HardLinkManager.Links.Add(new HardLink { IpAddress = "10.77.0.2", IsEnabled = true });
            try
            {
                using (var core = new QdpDevice { Name = "LinkCore5", DesignCode = "link5" })
                {
                    core.Start();
                    var added = Next(services, e => e.Change == Changes.Added, 10);
                    Assert.Equal("10.77.0.2", added.Service.TextRecord["lan_a_ip"]);
                    var server = Next(servers, e => e.Change == ControlServerCacheChangedEvent.Changes.Added, 5).Server;
                    Assert.Equal(CoreType.HardLink, server.CoreType);
                    Assert.Equal("Hard Link: 10.77.0.2", server.Path);
                    // Sleeping keeps the core running about three more one-second multicast
                    // rounds, so any LAN copy of it would show up before the check below.
                    Thread.Sleep(3000);
                }
                // Every event for this name must come from the hard link; none may arrive as a
                // plain multicast service.
                Assert.All(services, e => Assert.True(e.Service.IsHardLink));

                HardLinkManager.Save();
                HardLinkManager.Links.Clear();
                // Clearing the in-memory list and loading it again shows that the enabled link was
                // written by Save and read back.
                HardLinkManager.Load();
                Assert.Equal("10.77.0.2", HardLinkManager.Links.Single(l => l.IsEnabled).IpAddress);
            }
            finally
            {
                // Clearing and saving leaves no saved links for later tests or runs.
                HardLinkManager.Links.Clear();
                HardLinkManager.Save();
                cache.Stop();
                ServiceBrowser.Singleton.ServiceChanged -= onService;
            }
        }

        [Fact]
        public void EnabledHardLinksFilterMulticastAndTypeTheCachedCore()
        {
            var added = new List<QdpBrowser.ServiceAddedEventArgs>();
            // The browser is the shared singleton, so only names starting with "Filter" are kept.
            EventHandler<QdpBrowser.ServiceAddedEventArgs> onAdded = (s, e) => { if (e.Name.StartsWith("Filter")) added.Add(e); };
            QdpBrowser.Singleton.ServiceAdded += onAdded;
            // Made first: a cache starts the shared browser, which reloads the saved links.
            var cache = new ControlServerCache(new ConsoleLogger());
            var link = new HardLink { IpAddress = "10.77.0.9", IsEnabled = true };
            HardLinkManager.Links.Add(link);
            // Packet calls ParseResponse directly with a core advertisement from 10.77.0.9. A null
            // hardLinkIp stands for a multicast arrival; the IP stands for a reply over the link.
            void Packet(string name, string hardLinkIp) => Call(QdpBrowser.Singleton, "ParseResponse",
                Encoding.UTF8.GetBytes($"<QDP><device><type>core</type><name>{name}</name><lan_a_ip>10.77.0.9</lan_a_ip></device></QDP>"), hardLinkIp);
            try
            {
                Packet("FilterLan", null);
                Packet("FilterLink", "10.77.0.9");
                Assert.Equal("true", added.Single().Keys["is_hardlink"]);
                link.IsEnabled = false;
                // With the link disabled, the same multicast packet is added.
                Packet("FilterLan", null);
                Assert.Equal("FilterLan", added.Last().Name);

                link.IsEnabled = true;
                var changes = new List<ControlServerCacheChangedEvent>();
                cache.Changed += (s, e) => changes.Add(e);
                // With the link enabled again, a LAN service whose lan_a_ip matches the link makes
                // no cache change.
                Call(cache, "_Browser_ServiceChanged", null, new ServiceChangeEventArgs(new Service("FilterLan", AdvertisementType.Qdp, DeviceType.Core)
                {
                    TextRecord = Keys("design_code", "filter1", "primary", "1", "lan_a_ip", "10.77.0.9")
                }, Changes.Added));
                Assert.Empty(changes);
                Call(cache, "_Browser_ServiceChanged", null, new ServiceChangeEventArgs(new Service("FilterLink", AdvertisementType.Qdp, DeviceType.Core)
                {
                    TextRecord = Keys("design_code", "filter1", "primary", "1", "lan_a_ip", "10.77.0.9", "is_hardlink", "true")
                }, Changes.Added));
                // The same design marked is_hardlink makes one change, and that server's CoreType
                // is HardLink.
                Assert.Equal(CoreType.HardLink, changes.Single().Server.CoreType);
            }
            finally
            {
                HardLinkManager.Links.Remove(link);
                QdpBrowser.Singleton.ServiceAdded -= onAdded;
            }
        }

        private static EndpointDiscoveryMetadata Camera(string contract, params string[] scopes)
        {
            // Each call gets a fresh urn:uuid address. The contract name is placed in the ONVIF
            // network WSDL namespace, and the listen URI fixes the host at 10.77.0.50.
            var metadata = new EndpointDiscoveryMetadata { Address = new EndpointAddress("urn:uuid:" + Guid.NewGuid()) };
            metadata.ContractTypeNames.Add(new XmlQualifiedName(contract, "http://www.onvif.org/ver10/network/wsdl"));
            metadata.ListenUris.Add(new Uri("http://10.77.0.50/onvif/device_service"));
            foreach (var scope in scopes)
                metadata.Scopes.Add(new Uri(scope));
            return metadata;
        }

        /// <summary>
        /// Puts a fake client with these replies into the browser's clients, in place of the real
        /// ones, and starts a probe round.
        /// </summary>
        private static void Round(params EndpointDiscoveryMetadata[] replies)
        {
            var browser = WSDiscoveryBrowser.Singleton;
            // This waits up to 100 × 100 ms = 10 s while the browser's _needsNetworkChangeFired
            // flag is set, so the fake is not swapped in during that state.
            for (var i = 0; i < 100 && (bool)Field(browser, "_needsNetworkChangeFired"); i++)
                Thread.Sleep(100);
            var fake = new FakeDiscoveryClient(replies);
            // The private handler is bound to the singleton instance with CreateDelegate, so the
            // fake's progress events reach the browser's own handler.
            var handler = browser.GetType().GetMethod("_fake_FindProgressChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            fake.FindProgressChanged += (EventHandler<FakeDiscoveryClient.FakeFindProgressChangedEventArgs>)
                Delegate.CreateDelegate(typeof(EventHandler<FakeDiscoveryClient.FakeFindProgressChangedEventArgs>), browser, handler);
            // The browser's clients are cleared and the fake is added under its own _discoLocker
            // lock, so the table is not changed while other code holds that lock.
            lock (Field(browser, "_discoLocker"))
            {
                Call(browser, "ClearDiscoveryClients");
                ((Dictionary<object, bool>)Field(browser, "_wsDiscoveryClients")).Add(fake, false);
            }
            ServiceBrowser.Singleton.StartWSDiscovery();
        }

        [Fact]
        public void CameraRepliesBecomeNetworkCameraServices()
        {
            var events = new BlockingCollection<ServiceChangeEventArgs>();
            // Only NetworkCamera events are queued, because the shared browser also reports other
            // device types.
            ServiceBrowser.ServiceChangedHandler onService = (s, e) => { if (e.Service.DeviceType == DeviceType.NetworkCamera) events.Add(e); };
            var removed = new BlockingCollection<QdpBrowser.ServiceRemovedEventArgs>();
            EventHandler<QdpBrowser.ServiceRemovedEventArgs> onRemoved = (s, e) => removed.Add(e);
            ServiceBrowser.Singleton.ServiceChanged += onService;
            WSDiscoveryBrowser.Singleton.ServiceRemoved += onRemoved;
            var timeoutField = typeof(WSDiscoveryBrowser).GetField("_Timeout", BindingFlags.NonPublic | BindingFlags.Instance);
            // The original timeout is read here and written back in finally, because the test
            // shortens it on the singleton.
            var timeout = timeoutField.GetValue(WSDiscoveryBrowser.Singleton);
            try
            {
                // Only the first reply has both the TALDEZAVideoDevice contract and a taldeza name
                // scope. The second has another contract, and the third has only an ONVIF name
                // scope.
                Round(Camera("TALDEZAVideoDevice", "taldeza://taldeza.com/name/Cam6", "taldeza://taldeza.com/hardware/CAM-1"),
                    Camera("OtherDevice", "taldeza://taldeza.com/name/NoContract"),
                    Camera("TALDEZAVideoDevice", "onvif://www.onvif.org/name/NoScope"));
                var camera = Next(events, e => e.Change == Changes.Added, 5).Service;
                // The name comes from the name scope, the IP and web_cfg_url from the listen URI's
                // host, and part_number from the hardware scope.
                Assert.Equal(new[] { "Cam6", "10.77.0.50", "http://10.77.0.50", "CAM-1" },
                    new[] { camera.Name, camera.Ips.Single(), camera.TextRecord["web_cfg_url"], camera.TextRecord["part_number"] });
                // This check runs at once, so it covers only events raised by that moment: no
                // second camera event was queued from the other two replies.
                Assert.Empty(events);

                // The same camera comes back with a different hardware scope. It is expected as a
                // removal of Cam6 followed by a new Added with part CAM-2.
                Round(Camera("TALDEZAVideoDevice", "taldeza://taldeza.com/name/Cam6", "taldeza://taldeza.com/hardware/CAM-2"));
                Assert.NotNull(Next(removed, e => e.Name == "Cam6", 5));
                Assert.Equal("CAM-2", Next(events, e => e.Change == Changes.Added, 5).Service.TextRecord["part_number"]);

                // With a one-second timeout and no further rounds, Cam6 is removed within 15 s.
                timeoutField.SetValue(WSDiscoveryBrowser.Singleton, TimeSpan.FromSeconds(1));
                Assert.NotNull(Next(removed, e => e.Name == "Cam6", 15));
            }
            finally
            {
                ServiceBrowser.Singleton.StopWSDiscovery();
                timeoutField.SetValue(WSDiscoveryBrowser.Singleton, timeout);
                ServiceBrowser.Singleton.ServiceChanged -= onService;
                WSDiscoveryBrowser.Singleton.ServiceRemoved -= onRemoved;
            }
        }

        /// <summary>
        /// Order1 and Order2 put the hardware scope after or before the cameratype scope, and the
        /// part number comes from the hardware scope either way. Order3 has no hardware scope, so
        /// the cameratype "PTZ" becomes the part number, and the later ONVIF name scope does not
        /// replace the taldeza name. The last row has no name scope, so the listen URI host becomes
        /// the name and part_number is empty.
        /// </summary>
        [Theory]
        [InlineData("Order1", "NC-1", "taldeza://taldeza.com/cameratype/PTZ", "taldeza://taldeza.com/hardware/NC-1")]
        [InlineData("Order2", "NC-2", "taldeza://taldeza.com/hardware/NC-2", "taldeza://taldeza.com/cameratype/PTZ")]
        [InlineData("Order3", "PTZ", "taldeza://taldeza.com/cameratype/PTZ", "onvif://www.onvif.org/name/Order3-second")]
        [InlineData("10.77.0.50", "", "taldeza://taldeza.com/location/lobby")]
        public void ScopesGiveNameAndPartNumberInOrder(string name, string partNumber, params string[] scopes)
        {
            var added = new List<QdpBrowser.ServiceAddedEventArgs>();
            EventHandler<QdpBrowser.ServiceAddedEventArgs> onAdded = (s, e) => added.Add(e);
            WSDiscoveryBrowser.Singleton.ServiceAdded += onAdded;
            try
            {
                // The handler is invoked directly with a null sender, so the add has happened
                // before the handler is detached. The taldeza name scope is put first only for the
                // rows whose name starts with "Order".
                Call(WSDiscoveryBrowser.Singleton, "_wsDiscovery_FindProgressChanged", null, new FakeDiscoveryClient.FakeFindProgressChangedEventArgs
                {
                    EndpointDiscoveryMetadata = Camera("TALDEZAVideoDevice", new[] { $"taldeza://taldeza.com/name/{name}" }.Where(s => name.StartsWith("Order")).Concat(scopes).ToArray())
                });
            }
            finally
            {
                WSDiscoveryBrowser.Singleton.ServiceAdded -= onAdded;
            }
            Assert.Equal(new[] { name, partNumber }, new[] { added.Single().Name, added.Single().Keys["part_number"] });
        }
    }
}
