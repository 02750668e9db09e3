using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TALDEZA.LanteTro.StandIn;
using Xunit;
using static TALDEZA.LanteTro.Tests.TestSupport;
using Changes = TALDEZA.LanteTro.ServiceChangeEventArgs.Changes;

namespace TALDEZA.LanteTro.Tests
{
    /// <summary>
    /// LAN discovery, the cache, status re-probes, the advertiser and connection probing in the
    /// test network, with in-process device stand-ins on 10.77.0.2.
    /// </summary>
    public class LanDiscoveryTests
    {
        /// <summary>
        /// This is the same group that QdpDevice multicasts to, on port 2467.
        /// </summary>
        private static readonly IPAddress Group = IPAddress.Parse("224.0.23.175");

        [Fact]
        public void CoreIsAddedAnnouncedAgainWhenChangedAndRemovedWhenSilent()
        {
            var events = Watch("LanCore1", out var handler);
            try
            {
                using (var core = new QdpDevice { Name = "LanCore1", PartNumber = "CORE-1", DesignCode = "lan1", DesignName = "First" })
                {
                    core.Start();
                    var added = Next(events, e => e.Change == Changes.Added, 10);
                    Assert.Equal(DeviceType.Core, added.Service.DeviceType);
                    Assert.Equal(new[] { "10.77.0.2" }, added.Service.Ips);
                    Assert.Equal("CORE-1", added.Service.TextRecord["part_number"]);

                    // A changed advertisement is reported as another Added carrying the new
                    // values, not as a separate kind of change.
                    core.DesignName = "Second";
                    Assert.NotNull(Next(events, e => e.Change == Changes.Added && e.Service.DesignName == "Second", 10));
                }
                // After Dispose, the core neither multicasts nor answers, so it must be reported
                // Removed within 25 s.
                Assert.NotNull(Next(events, e => e.Change == Changes.Removed, 25));
            }
            finally
            {
                ServiceBrowser.Singleton.ServiceChanged -= handler;
            }
        }

        [Fact]
        public void PeripheralAnswersOnlyWhileThePeripheralQueryIsCounted()
        {
            var events = Watch("LanFrame1", out var handler);
            try
            {
                // A device that is not a core never multicasts. It only answers queries for
                // "device.*" or "device.ioframe.*", so it shows up only if the browser sends such
                // a query.
                using (var frame = new QdpDevice { Name = "LanFrame1", Type = "ioframe" })
                {
                    frame.Start();
                    // With the peripheral count at zero, no event arrives within 3 s.
                    Assert.Null(Next(events, e => true, 3));

                    // Two increments and one decrement leave the count at 1, which is enough to
                    // enable peripheral queries.
                    ServiceBrowser.Singleton.PeripheralDiscoveryCountIncrement();
                    ServiceBrowser.Singleton.PeripheralDiscoveryCountIncrement();
                    ServiceBrowser.Singleton.PeripheralDiscoveryCountDecrement();
                    Assert.True(QdpBrowser.Singleton.IsPeripheralDiscoverEnabled);
                    Assert.Equal(DeviceType.IoFrame, Next(events, e => e.Change == Changes.Added, 10)?.Service.DeviceType);
                }
            }
            finally
            {
                // This final decrement brings the count back to 0 on the shared browser, which
                // disables the queries again.
                ServiceBrowser.Singleton.PeripheralDiscoveryCountDecrement();
                ServiceBrowser.Singleton.ServiceChanged -= handler;
            }
            Assert.False(QdpBrowser.Singleton.IsPeripheralDiscoverEnabled);
        }

        [Fact]
        public void CacheKeepsOneControlServerPerCore()
        {
            var cache = new ControlServerCache(new ConsoleLogger());
            var events = new BlockingCollection<ControlServerCacheChangedEvent>();
            // "cache2|" is the design code plus "|", the id this core's server gets.
            cache.Changed += (s, e) => { if (e.Server.Id == "cache2|") events.Add(e); };
            cache.Start();
            try
            {
                using (var core = new QdpDevice { Name = "CacheCore2", DesignCode = "cache2", DesignName = "Cached" })
                {
                    core.Start();
                    var added = Next(events, e => e.Change == ControlServerCacheChangedEvent.Changes.Added, 10);
                    Assert.Equal("CacheCore2", added.Server.PrimaryName);
                    Assert.Equal("Cached", added.Server.DesignName);
                    // The path is "LAN: " plus the address the core advertises in lan_a_ip.
                    Assert.Equal("LAN: 10.77.0.2", added.Server.Path);
                    // Get returns the same instance that the Added event reported.
                    Assert.Same(added.Server, cache.Get("cache2"));
                }
                // Once the core goes silent, its server is removed and Get returns null.
                Assert.NotNull(Next(events, e => e.Change == ControlServerCacheChangedEvent.Changes.Removed, 25));
                Assert.Null(cache.Get("cache2"));
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public void CoreInErrorIsProbedAndAnnouncedAgainAsOk()
        {
            var events = Watch("ErrCore3", out var handler);
            try
            {
                using (var api = new DeviceApi { SystemName = "Probed System" })
                using (var core = new QdpDevice { Name = "ErrCore3", DesignCode = "err3", State = "Error" })
                {
                    api.Start("http://10.77.0.2:80/");
                    core.Start();
                    Assert.NotNull(Next(events, e => e.Change == Changes.Added && e.Service.State == ControlServer.ServerState.Error, 10));
                    var ok = Next(events, e => e.Change == Changes.Added && e.Service.State == ControlServer.ServerState.OK, 15);
                    Assert.Equal("Probed System", ok.Service.SystemName);
                }
            }
            finally
            {
                ServiceBrowser.Singleton.ServiceChanged -= handler;
            }
        }

        [Fact]
        public void AdvertiserMulticastsTheDesignAndAnswersUciQueries()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // IsPrivate "True" becomes <private>1</private>. The UCI path is built from the design
            // code and the file name.
            File.WriteAllText(Path.Combine(root, "UCIs.xml"), "<UCIs><UCI Name=\"Main\" FileName=\"main.uci\" IsPrivate=\"True\" /></UCIs>");
            File.WriteAllText(Path.Combine(root, "Viewers.xml"), "<Viewers><Viewer Name=\"Lobby\" Assignment=\"Panel1\" Uci=\"main.uci\" /></Viewers>");

            using (var listener = new UdpClient())
            using (var advertiser = new QdpAdvertiser { DesignCode = "emu4", DesignPretty = "Emulated", HttpPort = 8080, ControlPort = 1710 })
            {
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Client.Bind(new IPEndPoint(IPAddress.Any, 2467));
                // Joining on both test addresses receives the advertisement whichever of them it
                // is sent from.
                listener.JoinMulticastGroup(Group, IPAddress.Parse("10.77.0.1"));
                listener.JoinMulticastGroup(Group, IPAddress.Parse("10.77.0.2"));
                // With a 5000 ms timeout, Receive throws if nothing arrives, instead of blocking
                // the test forever.
                listener.Client.ReceiveTimeout = 5000;
                advertiser.Start(root);

                var sender = new IPEndPoint(IPAddress.Any, 0);
                string advertisement;
                // Advertisements from other devices on the group are skipped until one carries the
                // design code "emu4".
                do
                {
                    advertisement = Encoding.UTF8.GetString(listener.Receive(ref sender));
                } while (!advertisement.Contains("emu4"));
                Assert.Contains("<type>emulator</type>", advertisement);
                Assert.Contains("<design_pretty>Emulated</design_pretty>", advertisement);
                Assert.Contains("<uci><private>1</private><name>Main</name><port>1710</port><path>/designs/emu4/UCIs/main.uci</path>", advertisement);
                // The viewer's path is the Uci attribute as written, not the /designs path used
                // for the UCI.
                Assert.Contains("<viewer><name>Lobby</name><assignment>Panel1</assignment><path>main.uci</path></viewer>", advertisement);

                using (var query = new UdpClient(new IPEndPoint(IPAddress.Parse("10.77.0.2"), 0)))
                {
                    query.Client.ReceiveTimeout = 5000;
                    var data = Encoding.UTF8.GetBytes("<QDP><query_ref>uci.*</query_ref></QDP>");
                    // The query is multicast from 10.77.0.2. The reply comes back by unicast to
                    // this socket and must equal the multicast advertisement byte for byte.
                    query.Send(data, data.Length, new IPEndPoint(Group, 2467));
                    Assert.Equal(advertisement, Encoding.UTF8.GetString(query.Receive(ref sender)));
                }
            }
        }

        [Fact]
        public async Task BestCommunicationMethodFollowsTheConnectionMode()
        {
            // The mode is global, so it is saved here and restored in finally.
            var mode = Util.ConnectionMode;
            var ips = new[] { "10.77.0.2" };
            using (var api = new DeviceApi())
            {
                api.Start("http://10.77.0.2:80/");
                try
                {
                    Util.ConnectionMode = Util.ConnectionModes.Auto;
                    var method = await Util.BestCommunicationMethodAsync(ips, true);
                    Assert.Equal("http://10.77.0.2/api", method.MakeUri("/api").ToString());

                    Util.ConnectionMode = Util.ConnectionModes.Legacy;
                    Assert.Equal(80, Util.BestCommunicationMethod(ips, true).Port);

                    Util.ConnectionMode = Util.ConnectionModes.Secure;
                    // Secure mode finds no usable method, so the result is invalid.
                    Assert.False((await Util.BestCommunicationMethodAsync(ips, true)).IsValid);
                }
                finally
                {
                    Util.ConnectionMode = mode;
                }
            }
        }

        [Fact]
        public void RemovalWaitsOutTheGraceAndAnAddCancelsIt()
        {
            // A fresh browser keeps the pending-removal table private to this test, instead of
            // sharing the singleton's.
            var browser = new ServiceBrowser();
            var removed = new List<Service>();
            browser.ServiceChanged += (s, e) => { if (e.Change == Changes.Removed) removed.Add(e.Service); };
            // Pending removals are keyed by lowercased name, "|" and id, so Grace1 with an empty
            // id is "grace1|".
            var pending = (Dictionary<string, DateTime>)Field(browser, "_delayRemoveServices");
            var add = new QdpBrowser.ServiceAddedEventArgs("Grace1", DeviceType.Core, "", AdvertisementType.Qdp) { Keys = Keys("state", "OK") };
            var remove = new QdpBrowser.ServiceRemovedEventArgs("Grace1|");

            Call(browser, "browser_ServiceAdded", null, add);
            Assert.Equal(ControlServer.ServerState.OK, browser.CurrentServices.Single().State);
            Call(browser, "browser_ServiceRemoved", null, remove);
            // An add that arrives during the grace period cancels the queued removal.
            Call(browser, "browser_ServiceAdded", null, add);
            Assert.Empty(pending);

            Call(browser, "browser_ServiceRemoved", null, remove);
            // The entry is backdated to 7 s ago. RemoveService still removes nothing, so 7 s is
            // within the grace period.
            pending["grace1|"] = DateTime.Now.AddSeconds(-7);
            Call(browser, "browser_ServiceRemoved", null, remove);
            Call(browser, "RemoveService");
            Assert.Empty(removed);

            // At 9 s old the entry is past the grace period. RemoveService removes Grace1, raises
            // one Removed event and empties CurrentServices.
            pending["grace1|"] = DateTime.Now.AddSeconds(-9);
            Call(browser, "RemoveService");
            Assert.Equal("Grace1", removed.Single().Name);
            Assert.Empty(browser.CurrentServices);

            var reflectAdd = new QdpBrowser.ServiceAddedEventArgs("Grace2", DeviceType.Core, "ab", AdvertisementType.Reflect) { Keys = Keys() };
            Call(browser, "browser_ServiceAdded", null, reflectAdd);
            // The removal carries the id "AB" while the add carried "ab". The re-add still leaves
            // nothing pending, so the match ignores case.
            Call(browser, "browser_ServiceRemoved", null, new QdpBrowser.ServiceRemovedEventArgs("grace2|AB"));
            Call(browser, "browser_ServiceAdded", null, reflectAdd);
            Assert.Empty(pending);
        }

        [Fact]
        public void CacheMergesPrimaryAndBackupAndRemovesThemInTurn()
        {
            var cache = new ControlServerCache(new ConsoleLogger());
            var changes = new List<ControlServerCacheChangedEvent.Changes>();
            cache.Changed += (s, e) => changes.Add(e.Change);
            void Change(Service service, Changes change) =>
                Call(cache, "_Browser_ServiceChanged", null, new ServiceChangeEventArgs(service, change));
            var primary = new Service("MergeA", AdvertisementType.Qdp, DeviceType.Core)
            {
                TextRecord = Keys("design_code", "merge1", "design_pretty", "Merged", "primary", "1", "lan_a_ip", "10.0.0.1")
            };
            var backup = new Service("MergeB", AdvertisementType.Qdp, DeviceType.Core)
            {
                TextRecord = Keys("design_code", "merge1", "design_pretty", "Merged", "primary", "0", "lan_a_ip", "10.0.0.2")
            };

            // Adding the backup first makes it the server's primary name, because it is the only
            // member so far.
            Change(backup, Changes.Added);
            Assert.Equal("MergeB", cache.Get("merge1").PrimaryName);
            Change(primary, Changes.Added);
            var server = cache.Get("merge1");
            Assert.Equal(new[] { "MergeA", "MergeB" }, new[] { server.PrimaryName, server.BackupName });
            // Once the primary arrives it takes the primary name, the backup becomes BackupName,
            // and the IPs list the primary's address first.
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, server.Ips);

            // Removing the primary keeps the same server instance and promotes the backup's name.
            Change(primary, Changes.Removed);
            Assert.Equal("MergeB", server.PrimaryName);
            Assert.Same(server, cache.Get("merge1"));
            Change(backup, Changes.Removed);
            Assert.Null(cache.Get("merge1"));
            // Three updates and one final removal: both adds and the primary's removal are
            // reported as Added, and only the last removal is reported as Removed.
            Assert.Equal(new[] { ControlServerCacheChangedEvent.Changes.Added, ControlServerCacheChangedEvent.Changes.Added,
                ControlServerCacheChangedEvent.Changes.Added, ControlServerCacheChangedEvent.Changes.Removed }, changes.ToArray());
        }
    }
}
