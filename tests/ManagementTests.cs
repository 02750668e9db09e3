/*
 * Exercises APISession end to end against DeviceApi and CloudApi servers on fixed loopback ports,
 * plus a canned HttpMessageHandler for reply parsing. xUnit builds a new instance per test, so the
 * constructor writes fresh cores and firmware JSON into a unique temp folder and starts both
 * servers, and Dispose stops them before the next test reuses the ports. Device tokens come from a
 * local login and cloud tokens from the shared Session singleton. Both are then passed to
 * APISession's static calls. The fixed ports and the singleton rely on the assembly-wide setting
 * that runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TALDEZA.LanteTro.StandIn;
using Xunit;

namespace TALDEZA.LanteTro.Tests
{
    /// <summary>
    /// Core management, designs and firmware: APISession against the device and cloud stand-ins
    /// on loopback.
    /// </summary>
    public class ManagementTests : IDisposable
    {
        private static readonly Uri Device = new Uri("http://127.0.0.1:18081/");
        private static readonly Uri Cloud = new Uri("http://127.0.0.1:18082/");
        /// <summary>
        /// A new GUID per test instance keeps each test's cores, firmware and design files apart.
        /// The constructor creates the folder before any file is written into it.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// LoginAsync must match these credentials. Role is changed later to test deploy rights.
        /// </summary>
        private readonly DeviceApi _Device = new DeviceApi { User = "tech", Password = "secret", SystemName = "Mgmt System" };
        private readonly CloudApi _Cloud = new CloudApi { User = "demo", Password = "pw" };

        public ManagementTests()
        {
            Directory.CreateDirectory(_Folder);
            // The cloud server reads its core list and firmware catalogue from these files, so
            // they are written before Start. The list holds one core with id 101 named Cloud-Core
            // on 9.10.0. The catalogue holds one firmware fw1 named 9.11.0, with a core package of
            // the same hash. The cloud tests below use exactly these ids.
            _Cloud.CoresFile = Path.Combine(_Folder, "cores.json");
            _Cloud.FirmwareFile = Path.Combine(_Folder, "firmware.json");
            File.WriteAllText(_Cloud.CoresFile, "[{\"id\":\"101\",\"name\":\"Cloud-Core\",\"firmware\":\"9.10.0\"}]");
            File.WriteAllText(_Cloud.FirmwareFile, "[{\"hash\":\"fw1\",\"name\":\"9.11.0\",\"manifest\":[{\"package\":\"core\",\"hash\":\"fw1\"}]}]");
            _Device.Start(Device.ToString());
            _Cloud.Start(Cloud.ToString());
        }

        public void Dispose()
        {
            // Stopping both servers frees the fixed ports for the next test's instance.
            _Device.Dispose();
            _Cloud.Dispose();
        }

        /// <summary>
        /// Logs in through a throwaway session and returns its token. The static calls below go on
        /// using that token after the session is disposed, so disposing must not invalidate it.
        /// </summary>
        private async Task<string> DeviceToken()
        {
            using (var session = new APISession(Device, false))
            {
                await session.LoginAsync("tech", "secret");
                return session.AuthToken.Token;
            }
        }

        private async Task<string> CloudToken()
        {
            // Signs in through the process-wide Session singleton, so its token state is shared by
            // every test that calls this.
            await Session.Singleton.SignInAsync(Cloud, "demo", "pw");
            return Session.Singleton.Token.AccessToken;
        }

        /// <summary>
        /// Builds a gzip tarball of a folder holding one design.json by running the system tar.
        /// WaitForExit makes sure the archive is complete before a caller reads or uploads it.
        /// </summary>
        private string Tarball()
        {
            var content = Path.Combine(_Folder, "design");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "design.json"), "{\"name\":\"Demo\"}");
            var tarball = Path.Combine(_Folder, "design.tar.gz");
            Process.Start("tar", $"czf {tarball} -C {content} .").WaitForExit();
            return tarball;
        }

        [Fact]
        public async Task CoreManagementSession()
        {
            using (var session = new APISession(Device, false))
            {
                // A wrong password yields false rather than an exception, and the same session
                // then accepts the correct login.
                Assert.False(await session.LoginAsync("tech", "wrong"));
                Assert.True(await session.LoginAsync("tech", "secret"));
                Assert.True(await session.IsAuthenticated());
                Assert.Equal("tech", (await session.GetCurrentUserInformationAsync()).username);
                Assert.True(await session.CanDeployAsync());
                Assert.Contains("\"name\":\"Core1\"", await session.GetStringResultAsync("/api/v0/cores/self"));
                // An unknown path gives the HTTP status name as the string result instead of
                // throwing.
                Assert.Equal("NotFound", await session.GetStringResultAsync("/api/v0/nothing"));

                var tarball = Tarball();
                // Uploading to the device passes null as the core id and uses the api-qsd base.
                // The bytes read back under compile id set8 must equal the tarball byte for byte.
                await APISession.SendDesignToCore(tarball, "Demo", Device, "/api-qsd/v0", null, "set8", session.AuthToken.Token, CancellationToken.None);
                Assert.Equal(File.ReadAllBytes(tarball), await session.GetSettingsRawBytesAsync("set8"));

                // After Logout the session reports itself unauthenticated, and authenticated calls
                // throw NotAuthorizedException rather than returning a status name.
                session.Logout();
                Assert.False(await session.IsAuthenticated());
                await Assert.ThrowsAsync<NotAuthorizedException>(() => session.GetStringResultAsync("/api/v0/cores/self"));
            }

            // The role change affects later logins: a viewer still logs in but may not deploy.
            _Device.Role = "viewer";
            using (var viewer = new APISession(Device, false))
            {
                await viewer.LoginAsync("tech", "secret");
                Assert.False(await viewer.CanDeployAsync());
            }
            // Reading the system name takes no token.
            Assert.Equal("Mgmt System", (await APISession.GetLocalSystemAsync(Device)).name);
        }

        [Fact]
        public async Task DesignsOnACoreAndThroughTheCloud()
        {
            var token = await DeviceToken();
            var tarball = Tarball();
            // The device accepts an empty core id here, as well as the null used in the first
            // test.
            Assert.True((await APISession.SendDesignToCore(tarball, "Demo", Device, "/api-qsd/v0", "", "des9", token, CancellationToken.None)).IsSuccessStatusCode);
            Assert.True((await APISession.StartDesign(Device, "/api-qsd/v0", "des9", "", token)).IsSuccessStatusCode);
            Assert.Contains("\"code\":\"running\"", await APISession.GetEngineStatusStringAsync(Device, "/api-qsd/v0", "des9", token));
            // Start then stop moves the engine status from running to idle. The second StopDesign,
            // on an idle design, is not asserted and only has to complete. Starting an unknown
            // compile id returns 404 rather than throwing.
            await APISession.StopDesign(Device, "/api-qsd/v0", "des9", "", token);
            Assert.Contains("\"code\":\"idle\"", await APISession.GetEngineStatusStringAsync(Device, "/api-qsd/v0", "des9", token));
            await APISession.StopDesign(Device, "/api-qsd/v0", "des9", "", token);
            Assert.Equal(HttpStatusCode.NotFound, (await APISession.StartDesign(Device, "/api-qsd/v0", "unknown", "", token)).StatusCode);

            var cloudToken = await CloudToken();
            // Through the cloud, the same upload uses the api/qsd base and names core 101 from
            // cores.json. Status reads then take the core id as an extra argument.
            await APISession.SendDesignToCore(tarball, "Demo", Cloud, "/api/qsd/v0", "101", "des9c", cloudToken, CancellationToken.None);
            Assert.True(await APISession.DoesCompileIdExist(Cloud, "des9c", cloudToken));
            Assert.False(await APISession.DoesCompileIdExist(Cloud, "unknown", cloudToken));
            await APISession.StartDesign(Cloud, "/api/qsd/v0", "des9c", "101", cloudToken);
            Assert.Contains("\"code\":\"running\"", await APISession.GetEngineStatusStringAsync(Cloud, "/api/qsd/v0", "des9c", "101", cloudToken));

            Assert.Equal("Cloud-Core", (await APISession.GetCoreAsync(Cloud, "101", cloudToken)).name);
            Assert.Equal("101", (await APISession.GetCoresAsync(Cloud, cloudToken)).Single().id);
            // The control URI keeps the cloud's host and port but switches to the wss scheme and
            // the core's control path.
            Assert.Equal("wss://127.0.0.1:18082/api/qsd/v0/cores/101/control", await APISession.GetControlConnectionUri(Cloud, "101", cloudToken));
        }

        [Fact]
        public async Task FirmwareOnACoreAndThroughTheCloud()
        {
            var token = await DeviceToken();
            // The device reports whatever firmware JObject is set here, and the manifest's
            // fileName comes back as FileName.
            _Device.Firmware = JObject.Parse("{\"hash\":\"aa\",\"name\":\"9.10.0\",\"build\":\"9.10.0-1\",\"manifest\":[{\"package\":\"core\",\"hash\":\"aa\",\"fileName\":\"core.img\"}]}");
            Assert.Equal("core.img", (await APISession.GetLocalCoreFirmwareInfo(Device, token, CancellationToken.None)).Manifest.Single().FileName);

            var file = Path.Combine(_Folder, "core.img");
            // 50000 bytes of the repeating sequence 0 to 255. The progress callback receives bytes
            // done and total; only the last done value is checked, and it must equal the file
            // length.
            File.WriteAllBytes(file, Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray());
            string hash;
            using (var sha = SHA256.Create())
                hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
            var sent = new List<long>();
            var package = new FirmwarePackage { Hash = hash, Signature = "a+b/c=", ContentType = "application/octet-stream", Reboot = true };
            var installed = await APISession.InstallLocalSignedFirmware(Device, package, file, token, CancellationToken.None, (done, total) => sent.Add(done));
            Assert.True(installed.Success);
            Assert.Equal(50000, sent.Last());
            package.Hash = new string('0', 64);
            var refused = await APISession.InstallLocalSignedFirmware(Device, package, file, token, CancellationToken.None, null);
            Assert.False(refused.Success);
            Assert.Contains("does not match", refused.Error);

            var cloudToken = await CloudToken();
            Assert.Equal("9.11.0", (await APISession.GetAllFirmwareInfo(Cloud, cloudToken)).Single().Name);
            // fw1 is listed in firmware.json, so the check passes. An unknown hash throws
            // NotFoundException instead of returning false.
            Assert.True(await APISession.CanFirmwareUpdate(Cloud, "101", "fw1", cloudToken));
            await Assert.ThrowsAsync<NotFoundException>(() => APISession.CanFirmwareUpdate(Cloud, "101", "fw9", cloudToken));
            // Starting a cloud install puts core 101 into the downloading state, and the core
            // reads as not purchased. Cancelling succeeds once; a second cancel, with nothing
            // downloading, returns false.
            Assert.True((await APISession.InstallSignedFirmware(Cloud, "101", "fw1", cloudToken, "sig", false, CancellationToken.None)).Status);
            var status = await APISession.GetCoreFirmwareInfo(Cloud, "101", cloudToken, CancellationToken.None);
            Assert.Equal("downloading", status.CoreStatus.Status.State);
            Assert.False(status.Purchased);
            Assert.True(await APISession.CancelFirmwareDownload(Cloud, "101", cloudToken));
            Assert.False(await APISession.CancelFirmwareDownload(Cloud, "101", cloudToken));
            await Assert.ThrowsAsync<NotAuthorizedException>(() => APISession.GetAllFirmwareInfo(Cloud, "expired"));
        }

        /// <summary>
        /// Answers every request with the same status and string body without any network traffic,
        /// so the reply parsing below runs without a server.
        /// </summary>
        private class Reply : HttpMessageHandler
        {
            private readonly HttpStatusCode _Status;
            private readonly string _Body;

            public Reply(HttpStatusCode status, string body)
            {
                _Status = status;
                _Body = body;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(_Status) { Content = new StringContent(_Body) });
            }
        }

        /// <summary>
        /// Both helpers use the overloads that take an HttpClient, so the handler decides the
        /// reply. The handler ignores the request, so the token and ids here have no effect.
        /// </summary>
        private static Task<FirmwareInfoReflect> CoreFirmware(HttpStatusCode status, string body) =>
            APISession.GetCoreFirmwareInfo(Cloud, "101", "t", CancellationToken.None, new HttpClient(new Reply(status, body)));

        private static Task<FirmwareInfo> LocalFirmware(HttpStatusCode status, string body) =>
            APISession.GetLocalCoreFirmwareInfo(Device, "t", CancellationToken.None, new HttpClient(new Reply(status, body)));

        [Fact]
        public async Task FirmwareStatusReadingMapsErrorsAndUnparsableBodies()
        {
            // A 200 reply that isn't JSON becomes an InstallStatus rather than an exception. It
            // carries code 422, the library's parse-error message, and the raw body as the error
            // message.
            var unparsable = (await CoreFirmware(HttpStatusCode.OK, "<html>")).InstallStatus;
            Assert.Equal(422, unparsable.Code);
            Assert.Equal(APISession.ERROR_PARSING_RESPONSE, unparsable.Message);
            Assert.Equal("<html>", unparsable.Error.Message);

            // A 500 with a JSON body reads as a failed status whose detail becomes the error
            // message. A 500 whose body isn't JSON falls back to 422.
            var failed = (await CoreFirmware(HttpStatusCode.InternalServerError, "{\"code\":3,\"detail\":\"disk full\"}")).InstallStatus;
            Assert.False(failed.Status);
            Assert.Equal("disk full", failed.Error.Message);
            Assert.Equal(422, (await CoreFirmware(HttpStatusCode.InternalServerError, "oops")).InstallStatus.Code);
            // 403 and 404 are raised as exceptions instead of becoming statuses.
            await Assert.ThrowsAsync<NotAuthorizedException>(() => CoreFirmware(HttpStatusCode.Forbidden, ""));
            await Assert.ThrowsAsync<NotFoundException>(() => CoreFirmware(HttpStatusCode.NotFound, ""));

            // The local read maps replies differently. 401 throws NotAuthorizedException, a 200
            // with an unparsable body throws NotFoundException, and a 502 with an unparsable body
            // gives code 422.
            await Assert.ThrowsAsync<NotAuthorizedException>(() => LocalFirmware(HttpStatusCode.Unauthorized, ""));
            await Assert.ThrowsAsync<NotFoundException>(() => LocalFirmware(HttpStatusCode.OK, "<html>"));
            Assert.Equal(422, (await LocalFirmware(HttpStatusCode.BadGateway, "<html>")).InstallStatus.Code);
        }

        [Fact]
        public async Task StringResultsGiveStatusNamesAndMapAuthFailures()
        {
            var token = await DeviceToken();
            // With false as the last argument, a 404 comes back as its status name.
            Assert.Equal("NotFound", await APISession.GetStringResultAsync(Device, "/api/v0/nothing", token, false));
            // An expired token gives an empty string, unless the extra final argument is true;
            // then NotAuthorizedException is thrown.
            Assert.Equal("", await APISession.GetStringResultAsync(Device, "/api/v0/cores/self", "expired", false));
            await Assert.ThrowsAsync<NotAuthorizedException>(() => APISession.GetStringResultAsync(Device, "/api/v0/cores/self", "expired", false, true));
            // The constructor taking a token skips login, and with a bad token the user
            // information comes back null.
            Assert.Null(await new APISession(Device, "expired", false).GetCurrentUserInformationAsync());
            // A bad token throws NotAuthorizedException, while a valid token with the unknown core
            // id 999 throws NotFoundException.
            await Assert.ThrowsAsync<NotAuthorizedException>(() => APISession.InstallSignedFirmware(Cloud, "101", "fw1", "expired", "sig", false, CancellationToken.None));
            var cloudToken = await CloudToken();
            await Assert.ThrowsAsync<NotFoundException>(() => APISession.InstallSignedFirmware(Cloud, "999", "fw1", cloudToken, "sig", false, CancellationToken.None));
        }
    }
}
