using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TALDEZA.Common.Enums;
using TALDEZA.LanteTro.StandIn;
using Xunit;
using static TALDEZA.LanteTro.Tests.TestSupport;

namespace TALDEZA.LanteTro.Tests
{
    /// <summary>
    /// Cloud sign-in and discovery against the cloud stand-in on loopback.
    /// </summary>
    public class CloudTests : IDisposable
    {
        private static readonly Uri Cloud = new Uri("http://127.0.0.1:18083/");
        private readonly CloudApi _Cloud = new CloudApi { User = "demo", Password = "pw", CoresFile = Path.GetTempFileName() };

        public CloudTests()
        {
            File.WriteAllText(_Cloud.CoresFile, "[]");
            _Cloud.Start(Cloud.ToString());
        }

        public void Dispose()
        {
            _Cloud.Dispose();
        }

        /// <summary>
        /// Core("701", "Reflect7", "d701") gives
        /// {"id":"701","name":"Reflect7","offline":false,"design":{"code":"d701","name":"D-d701"},"site":{"id":1,"name":"HQ"},"organization":{"id":7,"name":"Acme"}}.
        /// bool.ToString gives "False", which is lowercased into a JSON literal. The redundancy
        /// text goes in raw before the closing brace, so it must begin with a comma, as Pair's
        /// output does. A null design gives an empty code and the name "D-".
        /// </summary>
        private static string Core(string id, string name, string design = null, string redundancy = null, bool offline = false) =>
            $"{{\"id\":\"{id}\",\"name\":\"{name}\",\"offline\":{offline.ToString().ToLower()},\"design\":{{\"code\":\"{design}\",\"name\":\"D-{design}\"}}," +
            $"\"site\":{{\"id\":1,\"name\":\"HQ\"}},\"organization\":{{\"id\":7,\"name\":\"Acme\"}}{redundancy}}}";

        /// <summary>
        /// pairId holds the id of the other core in the pair; the redundancy test shows that core's
        /// name coming back as backup_name.
        /// </summary>
        private static string Pair(string role, string state, string pairId) =>
            $",\"redundancy\":{{\"role\":\"{role}\",\"state\":\"{state}\",\"pairId\":\"{pairId}\"}}";

        /// <summary>
        /// The handler is attached only for the one awaited load, so the list holds only the adds
        /// from this poll. A core that is unchanged since the last poll raises nothing.
        /// </summary>
        private async Task<List<QdpBrowser.ServiceAddedEventArgs>> Poll(params string[] cores)
        {
            File.WriteAllText(_Cloud.CoresFile, "[" + string.Join(",", cores) + "]");
            var added = new List<QdpBrowser.ServiceAddedEventArgs>();
            EventHandler<QdpBrowser.ServiceAddedEventArgs> handler = (s, e) => added.Add(e);
            ReflectDiscoveryBrowser.Singleton.ServiceAdded += handler;
            await ReflectDiscoveryBrowser.Singleton.LoadRemoteCoresAsync();
            ReflectDiscoveryBrowser.Singleton.ServiceAdded -= handler;
            return added;
        }

        [Fact]
        public async Task SignedInPollTurnsCloudCoresIntoServicesAndControlServers()
        {
            // The cache is started before sign-in and polling, so it already exists when the
            // Reflect services appear; it is stopped in finally.
            var cache = new ControlServerCache(new ConsoleLogger());
            cache.Start();
            try
            {
                await Session.Singleton.SignInAsync(Cloud, "demo", "pw");
                Assert.True(Session.Singleton.IsActive);
                // A bare object with only an id is polled alongside the full core, and the full
                // core must still come through.
                await Poll(Core("701", "Reflect7", "d701"), "{\"id\":\"702\"}");

                var service = ServiceBrowser.Singleton.CurrentServices.Single(s => s.Name == "Reflect7");
                Assert.Equal(AdvertisementType.Reflect, service.AdType);
                Assert.Equal("701", service.ReflectId);
                Assert.Equal("HQ", service.Site);
                var server = cache.Get("d701", true);
                Assert.Equal(CoreType.Reflect, server.CoreType);
                // The path is "Reflect: " followed by organization and site from the core JSON,
                // i.e. "Acme/HQ".
                Assert.Equal("Reflect: Acme/HQ", server.Path);
                Assert.Equal(ControlServer.ServerState.Error, server.State);
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public async Task VanishedCoresAreRemovedAndChangedOnesAnnouncedAgain()
        {
            await Session.Singleton.SignInAsync(Cloud, "demo", "pw");
            var removed = new List<string>();
            EventHandler<QdpBrowser.ServiceRemovedEventArgs> handler = (s, e) => removed.Add(e.Name);
            // The removal handler is attached before the first poll, so it sees removals from
            // every poll and from Stop.
            ReflectDiscoveryBrowser.Singleton.ServiceRemoved += handler;
            try
            {
                // First poll: both cores are new, so two adds. Second poll: identical data, so no
                // adds. Third poll: Keep's design changes to d711b, so Keep is announced again
                // with design_pretty "D-d711b" and Vanish is absent. Fourth poll: "{" is not valid
                // JSON, so nothing is added.
                Assert.Equal(2, (await Poll(Core("711", "Keep", "d711"), Core("712", "Vanish", "d712"))).Count);
                Assert.Empty(await Poll(Core("711", "Keep", "d711"), Core("712", "Vanish", "d712")));
                Assert.Equal("D-d711b", (await Poll(Core("711", "Keep", "d711b"))).Single().Keys["design_pretty"]);
                Assert.Empty(await Poll("{"));
                Assert.Contains("Vanish", removed);
                // After the malformed poll, Keep has still not been removed, so a reply that
                // cannot be parsed leaves the known cores in place.
                Assert.DoesNotContain("Keep", removed);

                // Stopping the browser removes the cores it still holds, so Keep is removed only
                // here.
                ReflectDiscoveryBrowser.Singleton.Stop();
                Assert.Contains("Keep", removed);
            }
            finally
            {
                ReflectDiscoveryBrowser.Singleton.ServiceRemoved -= handler;
            }
        }

        [Fact]
        public async Task RedundantPairsNameEachOtherAndAnOfflineActiveCoreTurnsStandby()
        {
            await Session.Singleton.SignInAsync(Cloud, "demo", "pw");
            var added = await Poll(
                Core("721", "PairA", "d721", Pair("Primary", "Active", "722"), offline: true),
                Core("722", "PairB", "d721", Pair("Backup", "Active", "721")));

            var a = added.Single(e => e.Name == "PairA").Keys;
            var b = added.Single(e => e.Name == "PairB").Keys;
            // PairA has the Primary role and gets primary "1". It names PairB through pairId 722.
            // It is offline, so its state is "Offline", and its redundancy state "Active" is
            // reported as "Standby". PairB has the Backup role and gets primary "0", names PairA,
            // and keeps "Active".
            Assert.Equal(new[] { "1", "PairB", "Standby", "Offline" }, new[] { a["primary"], a["backup_name"], a["redundancy_state"], a["state"] });
            Assert.Equal(new[] { "0", "PairA", "Active" }, new[] { b["primary"], b["backup_name"], b["redundancy_state"] });
        }

        [Fact]
        public async Task PurchasedPermittedAndSupportedDecideTheControlServerState()
        {
            await Session.Singleton.SignInAsync(Cloud, "demo", "pw");
            var cache = new ControlServerCache(new ConsoleLogger());
            cache.Start();
            try
            {
                await Poll(Core("731", "Billed", "d731"));
                // With Purchased unset, the same core yields an Error server whose IsPurchased is
                // false.
                Assert.Equal(ControlServer.ServerState.Error, cache.Get("d731", true).State);
                Assert.False(cache.Get("d731", true).IsPurchased);

                _Cloud.Purchased = true;
                await Poll(Core("731", "Billed", "d731"));
                Assert.Equal(ControlServer.ServerState.OK, cache.Get("d731", true).State);
            }
            finally
            {
                cache.Stop();
            }
        }

        [Fact]
        public async Task RefusedSignInAndAuthenticationEvents()
        {
            await Session.Singleton.SignInAsync(Cloud, "demo", "pw");
            var token = Session.Singleton.Token.AccessToken;
            // The token issued by sign-in passes the authentication check, and a made-up token
            // fails it.
            Assert.True(await APISession.IsReflectAuthenticatedAsync(Cloud, token));
            Assert.False(await APISession.IsReflectAuthenticatedAsync(Cloud, "expired"));

            var problems = new List<string>();
            var notAuthenticated = 0;
            EventHandler<APISession.ReflectConnectionProblemEventArgs> onProblem = (s, e) => problems.Add(e.ProblemString);
            EventHandler onNotAuthenticated = (s, e) => notAuthenticated++;
            APISession.ReflectConnectionProblem += onProblem;
            APISession.ReflectNotAuthenticated += onNotAuthenticated;
            try
            {
                // Three calls run while the handlers are attached: one with the valid token, one
                // with the "expired" token, and one against loopback port 1, where no listener is
                // expected.
                await APISession.GetCoresAsync(Cloud, token);
                await APISession.GetCoresAsync(Cloud, "expired");
                await APISession.GetStringResultAsync(new Uri("http://127.0.0.1:1/"), "/api/qsd/v0/cores", token, true);
            }
            finally
            {
                APISession.ReflectConnectionProblem -= onProblem;
                APISession.ReflectNotAuthenticated -= onNotAuthenticated;
            }
            // Exactly one not-authenticated event is counted across the three calls. At least two
            // problem events must have been raised: the first carries an empty string and the
            // second a non-empty text.
            Assert.Equal(1, notAuthenticated);
            Assert.Equal("", problems[0]);
            Assert.NotEmpty(problems[1]);

            // A wrong password leaves the session inactive, and the error text comes back in
            // Token.Error.
            await Session.Singleton.SignInAsync(Cloud, "demo", "wrong");
            Assert.False(Session.Singleton.IsActive);
            Assert.Equal("Invalid email or password.", Session.Singleton.Token.Error);
            // An unreachable host also leaves its error in Token.Error, and that text contains
            // "cannot communicate".
            await Session.Singleton.SignInAsync(new Uri("http://127.0.0.1:1/"), "demo", "pw");
            Assert.Contains("cannot communicate", Session.Singleton.Token.Error);
        }
    }
}
