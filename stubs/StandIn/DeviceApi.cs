// Stand-in for a core's management API (/api/v0 and /api-qsd/v0); devices are not rebuilt here.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TALDEZA.LanteTro.StandIn
{
    public class DeviceApi : HttpStandIn
    {
        private readonly DateTime _Updated = DateTime.UtcNow;

        public string Name { get; set; } = "Core1";
        public string SystemName { get; set; } = "Core1";
        public string PartNumber { get; set; }

        /// <summary>
        /// The user's role: admin, technician or viewer.
        /// </summary>
        public string Role { get; set; } = "admin";

        /// <summary>
        /// The installed firmware, as GET /api-qsd/v0/firmware gives it (hash, name, build, manifest).
        /// </summary>
        public JObject Firmware { get; set; } = new JObject();

        protected override void Handle(HttpListenerContext context, string route, byte[] body)
        {
            if (route == "GET /api/v0/systems/1")
            {
                Send(context, 200, new { id = 1, name = SystemName, revision = new { updated = _Updated } });
            }
            else if (route == "POST /api/v0/logon")
            {
                var logon = JObject.Parse(Encoding.UTF8.GetString(body));
                if ((string)logon["username"] == User && (string)logon["password"] == Password)
                    Send(context, 200, new { token = NewToken() });
                else
                    Send(context, 401);
            }
            else if (HandleDesigns(context, "/api-qsd/v0", route, body))
            {
            }
            else if (!IsAuthorized(context))
            {
                Send(context, 401);
            }
            else if (route == "GET /api/v0/cores/self")
            {
                Send(context, 200, new { name = Name, model = PartNumber, firmware = (string)Firmware["name"] });
            }
            else if (route == "GET /api/v0/cores/self/users/self")
            {
                Send(context, 200, new { id = 1, username = User, role = Role });
            }
            else if (route == "GET /api-qsd/v0/firmware")
            {
                Send(context, 200, Firmware);
            }
            else if (route == "PUT /api-qsd/v0/firmware")
            {
                var hash = context.Request.QueryString["hash"] ?? "";
                string actual;
                using (var sha = SHA256.Create())
                    actual = string.Concat(sha.ComputeHash(body).Select(b => b.ToString("x2")));
                if (!actual.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    Send(context, 400, new { code = 400, errorDetails = $"Firmware hash {actual} does not match {hash}" });
                    return;
                }
                Firmware["hash"] = hash;
                Send(context, 200, new { code = 0, reboot = context.Request.QueryString["reboot"] });
            }
            else
            {
                Send(context, 404);
            }
        }
    }
}
