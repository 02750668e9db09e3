// Stand-in for the cloud service (Reflect) and its sign-in service; the cloud is not rebuilt here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace TALDEZA.LanteTro.StandIn
{
    /// <summary>
    /// Signs the one given user in, and serves the cores of a JSON file (an array of the cores'
    /// data objects, read again on each request) and the firmware of another.
    /// </summary>
    public class CloudApi : HttpStandIn
    {
        private readonly Dictionary<string, JObject> _FirmwareStatus = new Dictionary<string, JObject>();

        public string CoresFile { get; set; }
        public string FirmwareFile { get; set; }

        /// <summary>
        /// The billing answer: unpaid, unless a test's own call sets it.
        /// </summary>
        public bool Purchased { get; set; }

        private JArray Read(string path) => path != null && File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();

        private JObject WithAccess(JToken data) => new JObject
        {
            ["data"] = data,
            ["meta"] = new JObject { ["access"] = new JObject { ["purchased"] = Purchased, ["permitted"] = true, ["supported"] = true } }
        };

        protected override void Handle(HttpListenerContext context, string route, byte[] body)
        {
            var core = Regex.Match(route, "^(\\w+) /api/qsd/v0/cores/([^/]+)(/firmware|/commands)?(?:/([^/]+))?$");
            var coreData = core.Success ? Read(CoresFile).FirstOrDefault(c => (string)c["id"] == core.Groups[2].Value) : null;
            if (route == "POST /api/qsd/v0/users/auth/oauth/password")
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                if (form["grant_type"] == "password" && form["username"] == User && form["password"] == Password)
                    Send(context, 200, new { access_token = NewToken(), token_type = "bearer" });
                else
                    Send(context, 400, new { error = "invalid_grant" });
            }
            else if (HandleDesigns(context, "/api/qsd/v0", route, body))
            {
            }
            else if (!IsAuthorized(context))
            {
                Send(context, 401);
            }
            else if (route == "GET /api/v0/users/self/profile")
            {
                Send(context, 200, new { username = User });
            }
            else if (route == "GET /api/qsd/v0/cores")
            {
                Send(context, 200, Read(CoresFile).Select(WithAccess));
            }
            else if (route == "GET /api/qsd/v0/firmware")
            {
                Send(context, 200, Read(FirmwareFile));
            }
            else if (coreData == null)
            {
                Send(context, 404);
            }
            else
            {
                HandleCore(context, core.Groups[1].Value + " " + core.Groups[3].Value, (string)coreData["id"], core.Groups[4].Value, coreData);
            }
        }

        /// <summary>
        /// The routes of one core; hash is the firmware named after /firmware/, if any.
        /// </summary>
        private void HandleCore(HttpListenerContext context, string route, string id, string hash, JToken coreData)
        {
            var known = Read(FirmwareFile).FirstOrDefault(f => hash != "" && (string)f["hash"] == hash);
            if (!_FirmwareStatus.TryGetValue(id, out var status))
            {
                status = _FirmwareStatus[id] = new JObject
                {
                    ["name"] = coreData["firmware"],
                    ["status"] = new JObject { ["manifest"] = new JArray(), ["status"] = new JObject { ["state"] = "idle", ["progress"] = 0, ["detail"] = "" } }
                };
            }
            var state = status["status"]["status"];

            if (route == "GET " && hash == "")
            {
                Send(context, 200, WithAccess(coreData));
            }
            else if (route == "GET /firmware")
            {
                Send(context, 200, WithAccess(status));
            }
            else if (route == "PUT /firmware" && context.Request.QueryString["action"] == "cancel")
            {
                if ((string)state["state"] != "downloading")
                {
                    Send(context, 409);
                    return;
                }
                state["state"] = "idle";
                Send(context, 200);
            }
            else if ((route == "HEAD /firmware" || route == "PUT /firmware") && known == null)
            {
                Send(context, 404);
            }
            else if (route == "HEAD /firmware")
            {
                Send(context, 200);
            }
            else if (route == "PUT /firmware")
            {
                status["hash"] = hash;
                status["status"]["manifest"] = known["manifest"];
                state["state"] = "downloading";
                Send(context, 204);
            }
            else if (route == "POST /commands")
            {
                Send(context, 200, new { url = $"wss://{context.Request.Url.Authority}/api/qsd/v0/cores/{id}/control" });
            }
            else
            {
                Send(context, 404);
            }
        }
    }
}
