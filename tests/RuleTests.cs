/*
 * Pins down the offline rules that discovery and firmware handling rest on. It covers which
 * text-record differences count as a change and how a QDP packet becomes flat keys. It also covers
 * how services and control servers are keyed, compared and rated, and how the firmware, core and
 * connection models read JSON. Private QdpBrowser methods are reached by reflection on its
 * singleton, with out parameters read back from the argument array.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using TALDEZA.Common.Enums;
using TALDEZA.LanteTro;
using TALDEZA.LanteTro.APIModel;
using Xunit;
using static TALDEZA.LanteTro.Tests.TestSupport;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALDEZA.LanteTro.Tests
{
    /// <summary>
    /// The rules the jobs rest on that need no network.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CompareDictionariesIgnoresHardLinkMarkAndLldpValues()
        {
            var a = Keys("name", "Core1", "port_lldp", "x");
            // Two nulls compare equal; a null against a dictionary does not.
            Assert.True(QdpBrowser.CompareDictionaries(null, null));
            Assert.False(QdpBrowser.CompareDictionaries(a, null));
            // An extra is_hardlink key and a different port_lldp value still count as equal. A
            // changed name or a missing key does not.
            Assert.True(QdpBrowser.CompareDictionaries(a, Keys("name", "Core1", "port_lldp", "y", "is_hardlink", "true")));
            Assert.False(QdpBrowser.CompareDictionaries(a, Keys("name", "Core2", "port_lldp", "x")));
            Assert.False(QdpBrowser.CompareDictionaries(a, Keys("name", "Core1")));
        }

        [Fact]
        public void PacketKeysSurviveEmptyAndNestedElements()
        {
            // The first argument is the packet bytes and the other three are out parameters that
            // Invoke fills in. Empty elements such as lan_b_ip and design_pretty must produce no
            // key, and the lldp and control wrappers add only their children.
            var args = new object[] { Encoding.UTF8.GetBytes("<QDP><device><name>Core1</name><lan_b_ip/><type>core</type>" +
                "<lldp><port_lldp>3</port_lldp></lldp></device><control><design_pretty/><primary>1</primary></control></QDP>"), null, null, null };
            typeof(QdpBrowser).GetMethod("ParsePacket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(QdpBrowser.Singleton, args);
            // args[1] holds the flattened keys and args[3] the unique key, here the lowercased
            // name with an empty suffix after the bar. args[2] is not checked.
            Assert.Equal(Keys("name", "Core1", "type", "core", "port_lldp", "3", "primary", "1"), args[1]);
            Assert.Equal("core1|", args[3]);
        }

        [Theory]
        [InlineData(AdvertisementType.Qdp, "10.0.0.1,10.0.0.3,10.0.0.4")]
        [InlineData(AdvertisementType.Mdns, "10.0.0.5,10.0.0.6")]
        [InlineData(AdvertisementType.WSD, "10.0.0.7")]
        [InlineData(AdvertisementType.Reflect, "")]
        [InlineData(AdvertisementType.QdpShadow, "")]
        public void ServiceIpsComeFromTheRecordsOfItsAdvertisementType(AdvertisementType adType, string expected)
        {
            // The record mixes every key family, and lan_b_ip is only whitespace, so it is
            // dropped. Qdp takes the lan and aux addresses in that order, Mdns takes IP_A and
            // IP_B, and WSD takes ip. Reflect and QdpShadow take none.
            var service = new Service("Core1", adType, DeviceType.Core)
            {
                TextRecord = Keys("lan_a_ip", "10.0.0.1", "lan_b_ip", " ", "aux_a_ip", "10.0.0.3", "aux_b_ip", "10.0.0.4",
                    "IP_A", "10.0.0.5", "IP_B", "10.0.0.6", "ip", "10.0.0.7")
            };
            Assert.Equal(expected, string.Join(",", service.Ips));
            // Without a text record Ips is an empty collection, not null, since Assert.Empty
            // rejects null.
            Assert.Empty(new Service("Core1", adType, DeviceType.Core).Ips);
        }

        [Fact]
        public void ServiceKeyAndEquality()
        {
            // UniqueKey lowercases the name but keeps the fourth argument's case, yet equality
            // ignores case in both. A different text-record value or a different State makes two
            // services unequal.
            var service = new Service("Core1", AdvertisementType.Reflect, DeviceType.Core, "Ab") { TextRecord = Keys("a", "1") };
            Assert.Equal("core1|Ab", service.UniqueKey);
            Assert.Equal(service, new Service("CORE1", AdvertisementType.Reflect, DeviceType.Core, "ab") { TextRecord = Keys("a", "1") });
            Assert.NotEqual(service, new Service("Core1", AdvertisementType.Reflect, DeviceType.Core, "Ab") { TextRecord = Keys("a", "2") });
            Assert.NotEqual(service, new Service("Core1", AdvertisementType.Reflect, DeviceType.Core, "Ab")
            {
                TextRecord = Keys("a", "1"),
                State = ControlServer.ServerState.Offline
            });
        }

        [Fact]
        public void ControlServerIdsDependOnCoreType()
        {
            // No core type and HardLink both leave an empty suffix after the bar. Reflect, true,
            // and the Reflect advertisement all give reflect.
            Assert.Equal("X|", ControlServer.CreateUniqueId("X"));
            Assert.Equal("X|", ControlServer.CreateUniqueId("X", CoreType.HardLink));
            Assert.Equal("X|reflect", ControlServer.CreateUniqueId("X", CoreType.Reflect));
            Assert.Equal("X|reflect", ControlServer.CreateUniqueId("X", true));
            Assert.Equal("X|", ControlServer.CreateUniqueId("X", AdvertisementType.Qdp));
            Assert.Equal("X|reflect", ControlServer.CreateUniqueId("X", AdvertisementType.Reflect));
            // Names differing only in case collapse to one entry, so both Equals and GetHashCode
            // ignore name case.
            Assert.Single(new HashSet<ControlServer> { new ControlServer("x", CoreType.LAN), new ControlServer("X", CoreType.LAN) });
        }

        [Fact]
        public void ControlServerIsEmptyOnlyWithoutAddressesAndBackupName()
        {
            // IsEmpty turns true once PrimaryIps is cleared. Setting a BackupName makes it false
            // again, even with no addresses.
            var server = new ControlServer("X", CoreType.LAN) { PrimaryIps = new List<string> { "10.0.0.1" } };
            Assert.False(server.IsEmpty);
            server.PrimaryIps.Clear();
            Assert.True(server.IsEmpty);
            server.BackupName = "Backup";
            Assert.False(server.IsEmpty);
        }

        [Theory]
        [InlineData(ControlServer.ServerState.OK, true, ControlServer.ServerAvailabilityLevel.Ok)]
        [InlineData(ControlServer.ServerState.Contacting, true, ControlServer.ServerAvailabilityLevel.Ok)]
        [InlineData(ControlServer.ServerState.Warning, true, ControlServer.ServerAvailabilityLevel.Warning)]
        [InlineData(ControlServer.ServerState.Offline, true, ControlServer.ServerAvailabilityLevel.Error)]
        [InlineData(ControlServer.ServerState.OK, false, ControlServer.ServerAvailabilityLevel.Error)]
        public void ControlServerAvailability(ControlServer.ServerState state, bool purchased, ControlServer.ServerAvailabilityLevel expected)
        {
            // OK and Contacting rate Ok, Warning stays Warning and Offline is Error. A server that
            // isn't purchased is Error even when its state is OK.
            var server = new ControlServer("X", CoreType.LAN) { State = state, IsPurchased = purchased };
            Assert.Equal(expected, server.AvailabilityLevel);
        }

        [Theory]
        [InlineData(CoreType.LAN, "LAN: 10.0.0.1,10.0.0.2")]
        [InlineData(CoreType.HardLink, "Hard Link: 10.0.0.1,10.0.0.2")]
        [InlineData(CoreType.Reflect, "Reflect: Org/Site")]
        [InlineData(CoreType.Enterprise, "N/A")]
        public void ControlServerPath(CoreType coreType, string expected)
        {
            var server = new ControlServer("X", coreType)
            {
                PrimaryIps = new List<string> { "10.0.0.1", "10.0.0.2" },
                BackupIps = new List<string> { "10.0.0.3" },
                Organization = "Org",
                Site = "Site"
            };
            Assert.Equal(expected, server.Path);
        }

        [Fact]
        public void FirmwareInstallStatusReadsDetailAsError()
        {
            // detail becomes Error.Message with an empty Error.Code, and the unknown field is
            // skipped. ToString then writes code 5 with "- Error", then the trace, then the
            // detail, each followed by a newline.
            var status = JsonConvert.DeserializeObject<FirmwareInstallStatus>("{\"status\":true,\"code\":5,\"trace\":\"t\",\"detail\":\"disk full\",\"unknown\":1}");
            Assert.True(status.Status);
            Assert.Equal("", status.Error.Code);
            Assert.Equal("disk full", status.Error.Message);
            Assert.Equal("5- Error" + Environment.NewLine + "t" + Environment.NewLine + "disk full" + Environment.NewLine, status.ToString());

            // With a message and a coded error, ToString writes the message line and then code,
            // dash and error message.
            var coded = new FirmwareInstallStatus { Message = "m", Error = new FirmwareInstallError { Code = "E1", Message = "bad" } };
            Assert.Equal("m" + Environment.NewLine + "E1- bad" + Environment.NewLine, coded.ToString());
        }

        [Fact]
        public void FirmwarePackagesAreEqualByNameAndHashIgnoringCase()
        {
            // Equality compares PackageName and Hash ignoring case and ignores FileName. Two
            // packages without a PackageName are unequal even with the same hash, and the HashSet
            // shows the hash code ignores case too.
            var package = new FirmwarePackage { PackageName = "core", Hash = "AB", FileName = "a" };
            Assert.True(package.Equals(new FirmwarePackage { PackageName = "CORE", Hash = "ab", FileName = "b" }));
            Assert.False(package.Equals(new FirmwarePackage { PackageName = "core", Hash = "cd" }));
            Assert.False(new FirmwarePackage { Hash = "AB" }.Equals(new FirmwarePackage { Hash = "AB" }));
            Assert.Single(new HashSet<FirmwarePackage> { package, new FirmwarePackage { PackageName = "CORE", Hash = "ab" } });
        }

        [Fact]
        public void EnterpriseCoreReadsNestedAndFlatReplies()
        {
            // A reply wrapped in data and a flat reply fill the same fields. offline defaults to
            // true and is false only when the JSON says so.
            Assert.Equal("Nested", JsonConvert.DeserializeObject<EnterpriseCore>("{\"data\":{\"id\":\"5\",\"name\":\"Nested\"}}").name);
            var flat = JsonConvert.DeserializeObject<EnterpriseCore>("{\"id\":\"6\",\"name\":\"Flat\",\"offline\":false}");
            Assert.Equal(new[] { "6", "Flat" }, new[] { flat.id, flat.name });
            Assert.False(flat.offline);
            Assert.True(new EnterpriseCore().offline);
        }

        [Fact]
        public void CommunicationMethodNeedsIpProtocolAndPort()
        {
            // IsValid needs IP, Protocol and Port together. MakeUri without a protocol throws the
            // base Exception type, which Assert.Throws matches exactly. Port 80 is the http
            // default, so the URI leaves it out.
            Assert.False(new CommunicationMethod().IsValid);
            Assert.False(new CommunicationMethod { IP = "10.0.0.1", Protocol = "http" }.IsValid);
            Assert.Throws<Exception>(() => new CommunicationMethod { IP = "10.0.0.1", Port = 80 }.MakeUri("/x"));
            Assert.Equal("http://10.0.0.1/api", new CommunicationMethod { IP = "10.0.0.1", Protocol = "http", Port = 80 }.MakeUri("/api").ToString());
        }

        /// <summary>
        /// A platform of core wins over the type, while an empty platform falls back to the type.
        /// tsc7 is split by the part number's T or W suffix, and tsc_g3 with TSC-10-G3 maps to the
        /// 10-inch G3. tsc_g2 with TSC-99-G2, and an unknown type, give None.
        /// </summary>
        [Theory]
        [InlineData("core", "ioframe", null, DeviceType.Core)]
        [InlineData("", "ioframe", null, DeviceType.IoFrame)]
        [InlineData(null, "tsc7", "TSC-7-T", DeviceType.TSC7t)]
        [InlineData(null, "tsc7", "TSC-7-W", DeviceType.TSC7w)]
        [InlineData(null, "tsc_g3", "TSC-10-G3", DeviceType.TSCG310)]
        [InlineData(null, "tsc_g2", "TSC-99-G2", DeviceType.None)]
        [InlineData(null, "toaster", null, DeviceType.None)]
        public void DeviceTypeComesFromPlatformOrTypeAndPartNumber(string platform, string type, string partNumber, DeviceType expected)
        {
            // Only supplied values become keys, so null cases test a missing key while the empty
            // platform tests an empty value.
            var keys = new Dictionary<string, string>();
            if (platform != null) keys["platform"] = platform;
            if (type != null) keys["type"] = type;
            if (partNumber != null) keys["part_number"] = partNumber;
            // GetDeviceType is a private instance method, so it is invoked on the shared browser
            // with the dictionary as its only argument.
            var getDeviceType = typeof(QdpBrowser).GetMethod("GetDeviceType", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(expected, getDeviceType.Invoke(QdpBrowser.Singleton, new object[] { keys }));
        }
    }
}
