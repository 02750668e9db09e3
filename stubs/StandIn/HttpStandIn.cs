// Stand-in plumbing: the small HTTP server that the device and cloud stand-ins share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TALDEZA.LanteTro.StandIn
{
    /// <summary>
    /// Serves one request at a time on HttpListener, keeps the tokens it issued and the designs
    /// uploaded to it, in memory.
    /// </summary>
    public abstract class HttpStandIn : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly HashSet<string> _Tokens = new HashSet<string>();
        private readonly Dictionary<string, Design> _Designs = new Dictionary<string, Design>();
        private readonly object _Lock = new object();

        private class Design
        {
            public string PrettyName;
            public string CoreId;
            public byte[] Tarball;
            public bool Running;
        }

        public string User { get; set; } = "admin";
        public string Password { get; set; } = "admin";

        /// <summary>
        /// Listens on a prefix such as http://127.0.0.1:8080/.
        /// </summary>
        public void Start(string prefix)
        {
            _Listener.Prefixes.Add(prefix);
            _Listener.Start();
            _Listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            _Listener.Close();
        }

        private void OnContext(IAsyncResult iar)
        {
            HttpListenerContext context;
            try
            {
                context = _Listener.EndGetContext(iar);
                _Listener.BeginGetContext(OnContext, null);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException)
            {
                return;
            }

            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                lock (_Lock)
                {
                    Handle(context, context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.TrimEnd('/'), body.ToArray());
                }
            }
            catch (Exception e)
            {
                Send(context, 500, new { error = e.Message });
            }
        }

        /// <summary>
        /// Answers one request; route is the method and the path without a trailing slash, such as
        /// "GET /api/v0/systems/1".
        /// </summary>
        protected abstract void Handle(HttpListenerContext context, string route, byte[] body);

        protected static void Send(HttpListenerContext context, int status, object json = null)
        {
            Send(context, status, json == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json)), "application/json");
        }

        protected static void Send(HttpListenerContext context, int status, byte[] data, string contentType)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        protected string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            _Tokens.Add(token);
            return token;
        }

        protected bool IsAuthorized(HttpListenerContext context)
        {
            var header = context.Request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") && _Tokens.Contains(header.Substring(7));
        }

        /// <summary>
        /// The design routes under prefix (/api-qsd/v0 on a core, /api/qsd/v0 in the cloud): upload,
        /// status, start and stop commands, settings. False when the route is not one of them.
        /// </summary>
        protected bool HandleDesigns(HttpListenerContext context, string prefix, string route, byte[] body)
        {
            var match = Regex.Match(route, $"^(\\w+) {Regex.Escape(prefix)}/designs/([^/]+)(/commands|/settings)?$");
            if (!match.Success)
                return false;

            var method = match.Groups[1].Value;
            var code = match.Groups[2].Value;
            var action = match.Groups[3].Value;
            _Designs.TryGetValue(code, out var design);
            if (!IsAuthorized(context))
            {
                Send(context, 401);
            }
            else if (method == "PUT" && action == "")
            {
                var parts = ReadMultipart(context.Request.ContentType, body);
                parts.TryGetValue("coreId", out var coreId);
                _Designs[code] = new Design
                {
                    PrettyName = Encoding.UTF8.GetString(parts["prettyname"]),
                    CoreId = coreId == null ? null : Encoding.UTF8.GetString(coreId),
                    Tarball = parts["designtar"]
                };
                Send(context, 200, new { result = "stored" });
            }
            else if (design == null)
            {
                Send(context, 404);
            }
            else if (method == "GET" && action == "")
            {
                var state = design.Running ? "running" : "idle";
                Send(context, 200, new { result = design.PrettyName, status = new { code = state, prettyName = state } });
            }
            else if (method == "GET" && action == "/settings")
            {
                Send(context, 200, design.Tarball, "application/gzip");
            }
            else if (method == "POST" && action == "/commands")
            {
                var command = (string)JObject.Parse(Encoding.UTF8.GetString(body))["name"];
                if (command == "stop" && !design.Running)
                {
                    Send(context, 409);
                    return true;
                }
                design.Running = command == "start";
                Send(context, 200, new { result = command });
            }
            else
            {
                Send(context, 405);
            }
            return true;
        }

        /// <summary>
        /// The parts of a multipart/form-data body by name.
        /// </summary>
        private static Dictionary<string, byte[]> ReadMultipart(string contentType, byte[] body)
        {
            var parts = new Dictionary<string, byte[]>();
            var boundary = Encoding.ASCII.GetBytes("--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                var headersStart = start + boundary.Length + 2;
                var next = IndexOf(body, boundary, headersStart);
                if (next < 0)
                    break;
                var dataStart = IndexOf(body, headerEnd, headersStart) + headerEnd.Length;
                var headers = Encoding.UTF8.GetString(body, headersStart, dataStart - headersStart);
                var name = Regex.Match(headers, "\\bname=\"?([^\";\\r\\n]+)").Groups[1].Value;
                parts[name] = body.Skip(dataStart).Take(next - 2 - dataStart).ToArray();
                start = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] value, int start)
        {
            for (var i = start; i <= data.Length - value.Length; i++)
            {
                var j = 0;
                while (j < value.Length && data[i + j] == value[j])
                    j++;
                if (j == value.Length)
                    return i;
            }
            return -1;
        }
    }
}
