/*
 * Wraps calls to a JSON web API for sign-in, authentication checks, user and core lookups, design
 * upload and start/stop commands, and firmware queries and installs. Instance members share one
 * HttpClient, base address and AuthToken. That state is set by a constructor or LoginAsync, and
 * the Authorization header on the shared client is rewritten before a call. Static members instead
 * build a short-lived HttpClient per call from an endpoint and a bearer token. Several lookups go
 * through the static GetStringResultAsync, which turns 401/403 into NotAuthorizedException and
 * reports outcomes through two static events. Several firmware methods turn unparsable error
 * bodies into status objects with code 422, and turn timeouts into TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TALDEZA.Common.Auth;
using Newtonsoft.Json;
using TALDEZA.LanteTro.APIModel;
using System.Web;


namespace TALDEZA.LanteTro
{
    public class APISession : IDisposable
    {
        /// <summary>
        /// Sent as the "name" field of the JSON body that SendCommandToDesign posts to a design's
        /// commands path.
        /// </summary>
        private const string DESIGN_START_COMMAND = "start";
        private const string DESIGN_STOP_COMMAND = "stop";

        // time out values
        private static readonly TimeSpan ShortTimeOut = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used only by DoesCompileIdExist, through the timed GetStringResultAsync overload.
        /// </summary>
        private static readonly TimeSpan MediumTimeOut = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Applied to the shared instance client in the constructor. Static helpers create their
        /// own clients and set their own timeouts, or keep the library default.
        /// </summary>
        private static readonly TimeSpan LongTimeOut = TimeSpan.FromSeconds(240);

        /// <summary>
        /// Becomes the Message of fallback status objects built when a firmware response body
        /// cannot be deserialized. It is also the NotFoundException text when a 200 install
        /// response cannot be parsed.
        /// </summary>
        public const string ERROR_PARSING_RESPONSE = "Error Parsing Response";
        /// <summary>
        /// Message of the TimeoutException thrown when a firmware request ends in
        /// TaskCanceledException that the caller's token did not cause.
        /// </summary>
        public const string ERROR_WEB_REQUEST = "Web Request Timeout";

        /// <summary>
        /// Owned by the session: configured in the constructor, given a new Authorization header by
        /// instance requests, and disposed in Dispose.
        /// </summary>
        private HttpClient _httpClient = null;
        private Uri _baseAddress = null;

        /// <summary>
        /// Starts as AuthToken.Empty. The token constructor or a successful LoginAsync replaces it,
        /// and Logout resets it. Instance requests compare it with Empty to decide whether to send
        /// an Authorization header.
        /// </summary>
        public AuthToken AuthToken { get; private set; } = AuthToken.Empty;

        /// <summary>
        /// Chooses the validation path in IsAuthenticated and the URL prefix in
        /// GetSettingsRawBytesAsync. It also decides whether an auth failure raises
        /// ReflectNotAuthenticated.
        /// </summary>
        public bool IsReflect { get; set; }

        /// <summary>
        /// Chains to the two-argument constructor, so a new owned client is created first. Then
        /// only the Token field of a fresh AuthToken is filled from the raw string.
        /// </summary>
        public APISession(Uri baseAddress, string authToken, bool isReflect) : this(baseAddress, isReflect)
        {
            this.AuthToken = new AuthToken
            {
                Token = authToken
            };
        }

        /// <summary>
        /// Creates a client that this session then owns and disposes in Dispose.
        /// </summary>
        public APISession(Uri baseAddress, bool isReflect) : this(baseAddress, new HttpClient(), isReflect)
        {
        }

        /// <summary>
        /// Changes the given client's default headers and timeout in place. Dispose later disposes
        /// that same client, so the caller must not keep using it after the session is disposed. A
        /// null client throws at the first header access.
        /// </summary>
        public APISession(Uri baseAddress, HttpClient client, bool isReflect)
        {
            this.IsReflect = isReflect;
            _httpClient = client;
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _httpClient.Timeout = LongTimeOut;
            _baseAddress = baseAddress;
        }

        #region Authorization Methods

        /// <summary>
        /// Returns true when the profile GET completes without NotAuthorizedException. isReflect is
        /// true, so a 401/403 also raises ReflectNotAuthenticated. throwAuthException is true, so
        /// the failure reaches the catch below. A non-auth failure such as a 500 returns a status
        /// string, not an exception, so the result is still true. Exceptions of other types are not
        /// caught here and propagate.
        /// </summary>
        public static async Task<bool> IsReflectAuthenticatedAsync(Uri baseAddress, string bearerToken)
        {
            bool result = false;
            try
            {
                string apiPath = "/api/v0/users/self/profile";
                await GetStringResultAsync(baseAddress, apiPath, bearerToken, ShortTimeOut, true, true);
                result = true;
            }
            catch (NotAuthorizedException)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Starts from true and turns false only on NotAuthorizedException. The token sent is the
        /// current AuthToken.Token, and IsReflect decides both the path and whether
        /// ReflectNotAuthenticated fires.
        /// </summary>
        public async Task<bool> IsAuthenticated()
        {
            bool result = true;

            // Validate connection and current credentials
            string validationPath = "";
            // Reflect sessions check the signed-in user's profile. Other sessions check the core's
            // own record. Either GET only needs to pass authorization, and its body is discarded.
            if (IsReflect == true)
            {
                validationPath = "/api/v0/users/self/profile";
            }
            else
            {
                validationPath = "/api/v0/cores/self";
            }

            try
            {
                await GetStringResultAsync(_baseAddress, validationPath, AuthToken.Token, ShortTimeOut, IsReflect, true);
                result = true;
            }
            catch (NotAuthorizedException)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Local only: no request is sent. The header is cleared so later shared-client calls go
        /// out anonymously until the next LoginAsync or token assignment.
        /// </summary>
        public void Logout()
        {
            _httpClient.DefaultRequestHeaders.Remove("Authorization");
            AuthToken = AuthToken.Empty;
        }

        /// <summary>
        /// Removes any old Authorization header first, so the logon POST carries no stale
        /// credentials. On success the response body is deserialized into AuthToken. The header
        /// itself is added only by a later GetStringResultAsync(string) or
        /// GetSettingsRawBytesAsync. On a failure status AuthToken keeps its previous value and
        /// false is returned. Network exceptions propagate.
        /// </summary>
        public async Task<bool> LoginAsync(string username, string password)
        {
            var result = false;
            _httpClient.DefaultRequestHeaders.Remove("Authorization");
            var authPackage = new AuthPackage
            {
                Username = username,
                Password = password
            };
            var uri = new UriBuilder(_baseAddress)
            {
                Path = @"/api/v0/logon"
            };
            HttpResponseMessage response = await _httpClient.PostAsync(uri.Uri, authPackage.StringContent);
            if (response.IsSuccessStatusCode)
            {
                // Get the required Authorization header from the response stream
                AuthToken = AuthToken.Deserialize(await response.Content.ReadAsStringAsync());
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Posts a password-grant form and reports problems through Token.Error rather than by
        /// throwing. A token with an access token and no error is a success. A missing access token
        /// or a server-supplied error becomes the credential message. Any exception, including a
        /// timeout or a body that deserializes to null (then dereferenced), becomes the
        /// communication message.
        /// </summary>
        internal static async Task<Token> ReflectSignIn(string baseAddress, string username, string password)
        {
            Token token = null;
            try
            {
                using (HttpClient authClient = new HttpClient())
                {
                    // Ten seconds from ShortTimeOut bounds the whole sign-in exchange.
                    authClient.Timeout = ShortTimeOut;
                    var values = new Dictionary<string, string>()
                    {
                        {"grant_type", "password"},
                        {"username", username},
                        {"password", password}
                    };
                    token = JsonConvert.DeserializeObject<Token>(await authClient.PostAsync(baseAddress + "/api/qsd/v0/users/auth/oauth/password?provider=taldezaId", new FormUrlEncodedContent(values)).Result.Content.ReadAsStringAsync());

                    // One branch covers both an empty access token and a server error, so callers
                    // see one credential message whatever the server wrote.
                    if (string.IsNullOrEmpty(token.AccessToken) || !string.IsNullOrEmpty(token.Error))
                    {
                        token.Error = "Invalid email or password.";
                    }
                }
            }
            catch (Exception)
            {
                token = new Token()
                {
                    Error = "Q-SYS Designer cannot communicate with Q-SYS Reflect at this time."
                };
            }

            return token;
        }

        /// <summary>
        /// Uses the static helper with isReflect and throwAuthException false, so auth failures
        /// raise no event and are not rethrown. A non-success status comes back as its name, such
        /// as "NotFound". That is not JSON, so deserialization throws, and the catch turns it into
        /// null.
        /// </summary>
        public async Task<UserInfo> GetCurrentUserInformationAsync()
        {
            UserInfo info = null;
            try
            {
                info = JsonConvert.DeserializeObject<UserInfo>(await GetStringResultAsync(_baseAddress, "/api/v0/cores/self/users/self", AuthToken.Token, ShortTimeOut, false, false));
            }
            catch (Exception)
            {
                info = null;
            }
            return info;
        }

        public async Task<bool> CanDeployAsync()
        {
            bool result = false;
            try
            {
                var userInfo = await this.GetCurrentUserInformationAsync();
                // Deploy is allowed for any role except viewer. A null user (any lookup failure)
                // also means no.
                result = userInfo != null && userInfo.role != CoreManagerRoles.viewer;
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Sends no Authorization header, so it works only where the system record is readable
        /// anonymously. 401/403 throw NotAuthorizedException. Any other failure status returns an
        /// empty System instead of throwing, and success returns the deserialized body.
        /// </summary>
        public static async Task<APIModel.System> GetLocalSystemAsync(Uri baseAddress)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var uri = new UriBuilder(baseAddress)
                {
                    Path = @"/api/v0/systems/1"
                };

                using (HttpResponseMessage dataRequest = await httpClient.GetAsync(uri.Uri))
                {
                    if (!dataRequest.IsSuccessStatusCode)
                    {
                        if (dataRequest.StatusCode == HttpStatusCode.Unauthorized || dataRequest.StatusCode == HttpStatusCode.Forbidden)
                        {
                            throw new NotAuthorizedException();
                        }
                        return new APIModel.System();
                    }
                    else
                    {
                        return JsonConvert.DeserializeObject<APIModel.System>(await dataRequest.Content.ReadAsStringAsync());
                    }
                }
            }
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// Status defaults to 300 MultipleChoices when not assigned. GetStringResultAsync always
        /// assigns it, using BadRequest when no response was received.
        /// </summary>
        public class ReflectConnectionProblemEventArgs : EventArgs
        {
            public string ProblemString { get; set; }
            public HttpStatusCode Status { get; set; } = HttpStatusCode.MultipleChoices;

        }

        /// <summary>
        /// Static, so every session and static call shares the same subscribers. The sender is the
        /// request URL string or, from GetSettingsRawBytesAsync, the compile id.
        /// </summary>
        public static event EventHandler ReflectNotAuthenticated;

        /// <summary>
        /// Raised by GetStringResultAsync with the full request URL as sender. It fires on success
        /// with an empty ProblemString, and on an unexpected exception with that exception's
        /// message.
        /// </summary>
        public static event EventHandler<ReflectConnectionProblemEventArgs> ReflectConnectionProblem;

        #endregion
        #region Get String results from endpoint
        public static async Task<string> GetStringResultAsync(Uri basePath, string apiPath, string bearerToken, bool isReflect, bool throwAuthException = false)
        {
            var retVal = "";
            // Stays BadRequest if the request throws before a response arrives, and that value is
            // what the exception event then reports.
            HttpStatusCode status = HttpStatusCode.BadRequest;
            var command = $"{basePath.AbsoluteUri.TrimEnd('/')}{apiPath}";
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (!string.IsNullOrEmpty(bearerToken))
                    {
                        httpClient.DefaultRequestHeaders.Remove("Authorization");
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                    }
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // The NotAuthorizedException thrown inside this block is caught by the first
                    // catch below, which decides between raising an event, rethrowing, or
                    // returning "".
                    using (HttpResponseMessage dataRequest = await httpClient.GetAsync(command))
                    {
                        if (!dataRequest.IsSuccessStatusCode)
                        {
                            if (dataRequest.StatusCode == HttpStatusCode.Unauthorized || dataRequest.StatusCode == HttpStatusCode.Forbidden)
                            {
                                throw new NotAuthorizedException();
                            }
                            // Non-auth failures raise no event; the caller only sees the status
                            // name string in place of a body.
                            retVal = dataRequest.StatusCode.ToString();
                            status = dataRequest.StatusCode;
                        }
                        else
                        {
                            retVal = await dataRequest.Content.ReadAsStringAsync();
                            status = dataRequest.StatusCode;
                            // Success also raises ReflectConnectionProblem with an empty
                            // ProblemString and the success status. Handlers therefore receive
                            // every successful call and must treat an empty string as no problem.
                            ReflectConnectionProblem?.Invoke(command, new ReflectConnectionProblemEventArgs() { ProblemString = ("" ), Status = status });
                        }
                    }
                }
            }
            catch(NotAuthorizedException ae)
            {
                // Only Reflect calls announce lost authentication. Other callers just get "" or
                // the rethrown exception.
                if (isReflect)
                {
                    ReflectNotAuthenticated?.Invoke(command, new EventArgs());
                }
                // When false, the auth failure is swallowed and "" is returned, which callers
                // cannot tell apart from an exception.
                if (throwAuthException)
                {
                    throw ae;
                }

            }
            catch (Exception ex)
            {
                // Covers network errors, timeouts of the per-call client and body-read failures.
                // The result stays "", and the status is whatever was last assigned.
                ReflectConnectionProblem?.Invoke(command, new ReflectConnectionProblemEventArgs() { ProblemString = (ex.Message), Status = status });
            }

            return retVal;
        }

        /// <summary>
        /// Starts the untimed overload and awaits it through TimeoutAfter with the given limit. If
        /// the inner task has faulted by then, its Task.Exception, an AggregateException, is
        /// thrown.
        /// </summary>
        public static async Task<string> GetStringResultAsync(Uri basePath, string apiPath, string bearerToken, TimeSpan timeout, bool isReflect, bool throwAuthException)
        {
            Task<string> getStringTask = GetStringResultAsync(basePath, apiPath, bearerToken, isReflect, throwAuthException);
            string value = await getStringTask.TimeoutAfter(timeout);
            if (getStringTask.IsFaulted)
            {
                throw getStringTask.Exception;
            }
            return value;
        }

        /// <summary>
        /// Instance form using the shared client and base address. There is no catch and no event:
        /// 401/403 throw NotAuthorizedException, other failure statuses return their name, and
        /// success returns the body. UriBuilder replaces the base address's whole path, so apiPath
        /// must start at the host root.
        /// </summary>
        public async Task<string> GetStringResultAsync(string apiPath)
        {
            var retVal = "";
            
            // update header with AuthToken if we are logged in
            if (!this.AuthToken.Equals(AuthToken.Empty))
            {
                _httpClient.DefaultRequestHeaders.Remove("Authorization");
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", this.AuthToken.AuthHeaderValue);
            }

            var uri = new UriBuilder(_baseAddress)
            {
                Path = apiPath
            };

            using (HttpResponseMessage dataRequest = await _httpClient.GetAsync(uri.Uri))
            {
                if (!dataRequest.IsSuccessStatusCode)
                {
                    if (dataRequest.StatusCode == HttpStatusCode.Unauthorized || dataRequest.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new NotAuthorizedException();
                    }
                    retVal = dataRequest.StatusCode.ToString();
                }
                else
                {
                    retVal = await dataRequest.Content.ReadAsStringAsync();
                }
            }

            return retVal;
        }
        #endregion

        /// <summary>
        /// Also cancels in-flight requests on the shared client. Because the client may have come
        /// from the caller's constructor argument, that client is disposed too.
        /// </summary>
        public void Dispose()
        {
            if (_httpClient != null)
            {
                _httpClient.CancelPendingRequests();
                _httpClient.Dispose();
            }
        }

        #region Design and Core Actions

        /// <summary>
        /// Returns true only when the design lookup parses to a non-empty status code. A 404 comes
        /// back from GetStringResultAsync as "NotFound", and the case-insensitive compare below
        /// turns it into false. A swallowed auth failure returns "", and any exception, including a
        /// null status object, also ends as false.
        /// </summary>
        public static async Task<bool> DoesCompileIdExist(Uri endpoint, string compileId, string bearerToken)
        {
            bool retVal = false;
            var apiPath = $"/api/qsd/v0/designs/{compileId}";
            try
            {
                string stringResult = await GetStringResultAsync(endpoint, apiPath, bearerToken, MediumTimeOut, true, false);
                if (stringResult.Equals(@"notfound", StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
                var jsonResult = JsonConvert.DeserializeObject<DesignStatusResult>(stringResult);
                if(jsonResult != null && !string.IsNullOrEmpty(jsonResult.status.code))
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// A JSON null body becomes an empty EnterpriseCore. A non-success status name such as
        /// "NotFound" is not JSON, and the deserialization exception propagates because nothing
        /// here catches it.
        /// </summary>
        public static async Task<EnterpriseCore> GetCoreAsync(Uri endpoint, string reflectId, string bearerToken)
        {
            var apiPath = $"/api/qsd/v0/cores/{reflectId}?meta=access";
            var core = JsonConvert.DeserializeObject<EnterpriseCore>(await GetStringResultAsync(endpoint, apiPath, bearerToken, ShortTimeOut, true, false));

            if (core == null)
            {
                core = new EnterpriseCore();
            }

            return core;
        }

        /// <summary>
        /// Same handling as GetCoreAsync: null becomes an empty list, and an unparsable failure
        /// string throws to the caller.
        /// </summary>
        public static async Task<List<EnterpriseCore>> GetCoresAsync(Uri endpoint, string bearerToken)
        {
            var cores = JsonConvert.DeserializeObject<List<EnterpriseCore>>(await GetStringResultAsync(endpoint, "/api/qsd/v0/cores?meta=access", bearerToken, ShortTimeOut, true, false));

            if (cores == null)
            {
                cores = new List<EnterpriseCore>();
            }

            return cores;
        }

        /// <summary>
        /// The body is assembled by string interpolation. With no reflectId it is {"name":"stop"}.
        /// With reflectId "42" it is {"name":"stop","coreId":42}. coreId goes in unquoted, so
        /// reflectId must already be valid JSON, such as a number. The response is returned
        /// undisposed for the caller to inspect.
        /// </summary>
        private static async Task<HttpResponseMessage> SendCommandToDesign(Uri endpoint, string pathPrefix, string compileId, string reflectId, string command, string bearerToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                StringContent stringData = new StringContent(string.IsNullOrEmpty(reflectId) ? $"{{ \"name\": \"{command}\" }}" : $"{{ \"name\": \"{command}\", \"coreId\": {reflectId} }}", Encoding.UTF8, "application/json");
                var uri = new UriBuilder(endpoint)
                {
                    Path = $"{pathPrefix}/designs/{compileId}/commands"
                };

                return await httpClient.PostAsync(uri.Uri, stringData);
            }
        }

        /// <summary>
        /// A 409 Conflict or a 404 NotFound is accepted silently. Any other non-success status
        /// throws HttpRequestException through EnsureSuccessStatusCode.
        /// </summary>
        public static async Task StopDesign(Uri endpoint, string pathPrefix, string compileId, string reflectId, string bearerToken)
        {
            HttpResponseMessage req = await APISession.SendCommandToDesign(endpoint, pathPrefix, compileId, reflectId, DESIGN_STOP_COMMAND, bearerToken);

            if (req.StatusCode != HttpStatusCode.Conflict && req.StatusCode != HttpStatusCode.NotFound)
            {
                req.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Unlike StopDesign, no status check is made here; the caller receives the raw response
        /// and decides.
        /// </summary>
        public static async Task<HttpResponseMessage> StartDesign(Uri endpoint, string pathPrefix, string compileId, string reflectId, string bearerToken)
        {
            return await APISession.SendCommandToDesign(endpoint, pathPrefix, compileId, reflectId, DESIGN_START_COMMAND, bearerToken);
        }

        /// <summary>
        /// GetStringAsync throws HttpRequestException for any non-success status, so callers
        /// receive either the body or an exception.
        /// </summary>
        public static async Task<string> GetEngineStatusStringAsync(Uri endpoint, string pathPrefix, string compileId, string reflectId, string bearerToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", ($"Bearer {bearerToken}"));
                }
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var uri = new UriBuilder(endpoint)
                {
                    Path = $"{pathPrefix}/designs/{compileId}"
                };

                // coreId is appended only when given. Otherwise the path alone identifies the
                // design, as the four-argument overload relies on.
                if (!string.IsNullOrEmpty(reflectId))
                {
                    // Now that we add in reflectID for PI designs, this has been overloaded and could be either, but we don't need to know.
                    uri.Query = $"coreId={reflectId}";
                }

                return await httpClient.GetStringAsync(uri.Uri);
            }
        }

        /// <summary>
        /// Passes an empty reflectId so no coreId query is added.
        /// </summary>
        public static async Task<string> GetEngineStatusStringAsync(Uri endpoint, string pathPrefix, string compileId, string bearerToken)
        {
            return await APISession.GetEngineStatusStringAsync(endpoint, pathPrefix, compileId, "", bearerToken);
        }

        /// <summary>
        /// Accept application/gzip is added to the shared client for this download and removed
        /// again whether it succeeds or fails.
        /// </summary>
        public async Task<byte[]> GetSettingsRawBytesAsync(string compileId)
        {
            // The same header instance is added to and removed from the shared client's Accept
            // list in finally. The application/json entry from the constructor stays in place.
            var acceptGzip = new MediaTypeWithQualityHeaderValue("application/gzip");
            try
            {
                // The old header is always removed, and a new one is added only when logged in.
                // After Logout the download is sent anonymously.
                _httpClient.DefaultRequestHeaders.Remove("Authorization");
                if (this.AuthToken != AuthToken.Empty)
                {
                    _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", this.AuthToken.AuthHeaderValue);
                }

                _httpClient.DefaultRequestHeaders.Accept.Add(acceptGzip);
                var urlPath = "";
                // The prefixes differ only in the separator. For compile id "abc", a Reflect
                // session requests /api/qsd/v0/designs/abc/settings and a local one requests
                // /api-qsd/v0/designs/abc/settings.
                if (IsReflect == true)
                {
                    urlPath = "/api/qsd/v0";
                }
                else
                {
                    urlPath = "/api-qsd/v0";
                }

                var uri = new UriBuilder(_baseAddress)
                {
                    Path = $"{urlPath}/designs/{compileId}/settings"
                };
                byte[] result = await _httpClient.GetByteArrayAsync(uri.Uri);
                return result;
            }
            catch (HttpRequestException ex)
            {
                // A 401 is recognized by finding "401" in the exception message. Only Reflect
                // sessions raise ReflectNotAuthenticated (sender is the compile id) and throw
                // NotAuthorizedException. Every other HttpRequestException is rethrown unchanged.
                if (IsReflect == true && ex.Message.Contains("401"))
                {
                    ReflectNotAuthenticated?.Invoke(compileId, new EventArgs());
                    throw new NotAuthorizedException();
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                _httpClient.DefaultRequestHeaders.Accept.Remove(acceptGzip);
            }
        }

        /// <summary>
        /// PUTs a multipart form with, in order, an optional coreId part, a prettyname part, and
        /// the tarball as designtar named "&lt;compileId&gt;.tar.gz". The file stream and form live
        /// until PutAsync returns. The response is returned for the caller to check and dispose.
        /// </summary>
        public static async Task<HttpResponseMessage> SendDesignToCore(string tarballPath, string designPrettyName, Uri endpoint, string prefixPath, string reflectId, string compileId, string bearerToken, CancellationToken cancelToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                // This request gets its own ten-minute limit, separate from the session timeouts
                // above.
                httpClient.Timeout = TimeSpan.FromMinutes(10); //Some large designs will timeout after only 5 minutes.
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The boundary is "--" followed by 32 hex digits with no dashes.
                string boundary = $"--{Guid.NewGuid():N}";
                // A missing or locked file throws here, before any request is sent.
                using (var fileStream = File.OpenRead(tarballPath))
                {
                    using (MultipartFormDataContent formContent = new MultipartFormDataContent(boundary))
                    {
                        if (!string.IsNullOrEmpty(reflectId))
                        {
                            var intValue = new StringContent(reflectId);
                            // Each part is added before its headers are adjusted, because
                            // MultipartFormDataContent.Add supplies the form-data
                            // Content-Disposition that the next lines change.
                            formContent.Add(intValue);
                            intValue.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                            // Clearing FileNameStar drops the filename* parameter, so the plain
                            // fields carry only a name.
                            intValue.Headers.ContentDisposition.FileNameStar = null;
                            // The field names are written with their surrounding quotes, giving
                            // name="coreId" in the part header.
                            intValue.Headers.ContentDisposition.Name = "\"coreId\"";
                        }

                        var strValue = new StringContent(designPrettyName);
                        formContent.Add(strValue);
                        strValue.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                        strValue.Headers.ContentDisposition.FileNameStar = null;
                        strValue.Headers.ContentDisposition.Name = "\"prettyname\"";

                        var streamData = new StreamContent(fileStream);
                        formContent.Add(streamData);
                        streamData.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
                        streamData.Headers.ContentDisposition.FileNameStar = null;
                        streamData.Headers.ContentDisposition.Name = "\"designtar\"";
                        // The upload part keeps a quoted plain filename built from the compile id,
                        // e.g. "abc.tar.gz".
                        streamData.Headers.ContentDisposition.FileName = $"\"{compileId}.tar.gz\"";

                        // MultipartContent stores the boundary parameter in quotes. Stripping them
                        // makes the header read boundary=--abc… rather than boundary="--abc…". The
                        // parameter always exists, so First cannot come up empty.
                        var contentType = formContent.Headers.ContentType.Parameters.First(o => o.Name == "boundary");
                        contentType.Value = contentType.Value.Replace("\"", String.Empty);
                        var uri = new UriBuilder(endpoint)
                        {
                            Path = $"{prefixPath}/designs/{compileId}"
                        };

                        return await httpClient.PutAsync(uri.Uri, formContent, cancelToken);
                    }
                }
            }
        }

        /// <summary>
        /// POSTs a connect command to the core and returns the url field of the reply. The status
        /// code is not checked, so any body that comes back is read for that field.
        /// </summary>
        public static async Task<string> GetControlConnectionUri(Uri endpoint, string coreId, string bearerToken)
        {
            string controlConnectionUri;
            using (HttpClient httpClient = new HttpClient())
            {
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var uri = new UriBuilder(endpoint)
                {
                    Path = $"/api/qsd/v0/cores/{coreId}/commands"
                };
                StringContent stringData = new StringContent("{ \"name\": \"connect\" }", Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(uri.Uri, stringData);
                var responseString = await response.Content.ReadAsStringAsync();
                controlConnectionUri = JsonConvert.DeserializeObject<ControlConnectionUrl>(responseString).url;
            }
            return controlConnectionUri;
        }

        #region FirmwareUpdate

        /// <summary>
        /// Gets Local Core Firmware Info
        /// Backend: http://localhost/api-qsd/v0/firmware
        /// </summary>
        public static async Task<FirmwareInfo> GetLocalCoreFirmwareInfo(Uri endpoint, string bearerToken, CancellationToken cancellationToken)
        {
            // Owns a new client for one call and disposes it afterward. The four-argument overload
            // does the work.
            using (HttpClient httpClient = new HttpClient())
            {
                return await GetLocalCoreFirmwareInfo(endpoint, bearerToken, cancellationToken, httpClient);
            }
        }

        /// <summary>
        /// Gets Local Core Firmware Info - for testing
        /// Backend: http://localhost/api-qsd/v0/firmware
        /// </summary>
        public static async Task<FirmwareInfo> GetLocalCoreFirmwareInfo(Uri endpoint, string bearerToken, CancellationToken cancellationToken, HttpClient httpClient)
        {
            try
            {
                httpClient.DefaultRequestHeaders.Clear();
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var uri = new UriBuilder(endpoint)
                {
                    Path = $"/api-qsd/v0/firmware"
                };

                HttpResponseMessage dataRequest = await httpClient.GetAsync(uri.Uri, cancellationToken);
                if (dataRequest.IsSuccessStatusCode)
                {
                    try
                    {
                        // A 2xx body that will not deserialize is reported as NotFoundException,
                        // not as a parse error.
                        return JsonConvert.DeserializeObject<FirmwareInfo>(await dataRequest.Content.ReadAsStringAsync());
                    }
                    catch (Exception)
                    {
                        throw new NotFoundException("Firmware Info Not Found");
                    }
                }
                else
                {
                    // Only 401 is mapped to NotAuthorizedException here. A 403 falls through to
                    // body parsing below.
                    if (dataRequest.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new NotAuthorizedException("User not authorized to get firmware info.");
                    }
                    if (dataRequest.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new NotFoundException("Local Firmware Info Not Found");
                    }

                    // Declared outside the try so the catch can place whatever body was read into
                    // the fallback status; it stays empty if reading itself failed.
                    var jsonResponse = String.Empty;
                    try
                    {
                        jsonResponse = await dataRequest.Content.ReadAsStringAsync();
                        var jsonResult = JsonConvert.DeserializeObject<FirmwareInstallStatus>(jsonResponse);
                        return new FirmwareInfo()
                        {
                            InstallStatus = jsonResult
                        };
                    }
                    catch (Exception)
                    {
                        // The fallback uses code 422 with the ERROR_PARSING_RESPONSE message and
                        // the raw body as the inner error message, so callers always get a
                        // FirmwareInfo object.
                        var installStatus = new FirmwareInstallStatus
                        {
                            Code = 422,
                            Message = ERROR_PARSING_RESPONSE,
                            Error = new FirmwareInstallError() { Message = jsonResponse }
                        };

                        return new FirmwareInfo()
                        {
                            InstallStatus = installStatus
                        };
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its own timeout as TaskCanceledException too. Only a
                // cancellation the caller requested is rethrown; a timeout becomes
                // TimeoutException with ERROR_WEB_REQUEST and the original as inner exception.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                throw new TimeoutException(ERROR_WEB_REQUEST, ex);
            }
        }

        /// <summary>
        /// Install Local Single Core Firmware
        /// Backend: http://localhost/api-qsd/v0/firmware
        /// </summary>
        public static async Task<FirmwareLocalInstallResponse> InstallLocalSignedFirmware(Uri endpoint, FirmwarePackage package, string filePath, string bearerToken, CancellationToken cancelToken, Action<long, long> progress)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    if (!string.IsNullOrEmpty(bearerToken))
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                    }
                    // Thirty minutes bounds the whole firmware upload on this per-call client.
                    httpClient.Timeout = TimeSpan.FromMinutes(30);

                    // set to false so the 401 challenge is issued before the body is sent. When connecting, this forces the first call to take about
                    // twice as long as this avoids sending the body when it returns the auth challenge, but it does force all other calls to take twice 
                    // the time.
                    httpClient.DefaultRequestHeaders.ExpectContinue = false;

                    var firmwareUpdateUri = new UriBuilder(endpoint)
                    {
                        Path = "api-qsd/v0/firmware/"
                    };
                    // For Reboot true, the query ends in reboot=true. Only the signature is
                    // URL-encoded; the hash goes in exactly as given.
                    firmwareUpdateUri.Query = $"hash={package.Hash}&signature={HttpUtility.UrlEncode(package.Signature)}&reboot={package.Reboot.ToString().ToLower()}";

                    HttpResponseMessage response = null;
                    // The file stream is disposed as soon as PutAsync returns. The response is
                    // read afterwards, and that does not depend on the file.
                    using (FileStream sourceStream = File.OpenRead(filePath))
                    {
                        // The stream content gets its Content-Type from package.ContentType and is
                        // handed, with the progress callback, to ProgressableStreamContent, which
                        // is sent as the body.
                        var content = new ProgressableStreamContent(new StreamContent(sourceStream)
                        {
                            Headers = { { "Content-Type", package.ContentType } }
                        }, progress);
                        response = await httpClient.PutAsync(firmwareUpdateUri.Uri, content, cancelToken);
                    }

                    // Only 200 counts as success. Any other status, including other 2xx codes,
                    // goes to the else branch and ends with Success false.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        try
                        {
                            var rawResult = await response.Content.ReadAsStringAsync();
                            var jsonResult = JsonConvert.DeserializeObject<FirmwareLocalInstallResponse>(rawResult);
                            // Success comes from the status code and overrides whatever the body
                            // held. A body that deserializes to null throws here and becomes
                            // NotFoundException.
                            jsonResult.Success = true;
                            return jsonResult;
                        }
                        catch (Exception)
                        {
                            throw new NotFoundException(ERROR_PARSING_RESPONSE);
                        }
                    }
                    else
                    {
                        // 404 is checked before 401/403, so each gets its own exception type and
                        // message.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            throw new NotFoundException("Local Signed Firmware Endpoint Not Found");
                        }
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            throw new NotAuthorizedException("User not authorized to install firmware.");
                        }

                        var jsonResponse = string.Empty;
                        try
                        {
                            jsonResponse = await response.Content.ReadAsStringAsync();
                            var startResult = JsonConvert.DeserializeObject<FirmwareLocalInstallResponse>(jsonResponse);
                            startResult.Success = false;
                            return startResult;
                        }
                        catch (Exception)
                        {

                            // The Error text combines status name, constant and raw body. For a
                            // 500 with an HTML body it reads "InternalServerError- Error Parsing
                            // Response: <html…".
                            return new FirmwareLocalInstallResponse
                            {
                                Code = 422,
                                Error = $"{response?.StatusCode ?? 0}- {ERROR_PARSING_RESPONSE}: {jsonResponse}"
                            };
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    throw new TimeoutException(ERROR_WEB_REQUEST, ex);
                }
            }
        }

        /// <summary>
        /// Get All Firmware Info
        /// Backend: http://controller/api/qsd/v0/firmware
        /// </summary>
        public static async Task<List<FirmwareInfo>> GetAllFirmwareInfo(Uri endpoint, string bearerToken)
        {
            // A 2xx body is deserialized, and parse errors propagate. 401 and 404 throw. Every
            // other failure status, including 403, returns an empty list.
            using (HttpClient httpClient = new HttpClient())
            {
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var uri = new UriBuilder(endpoint)
                {
                    Path = "/api/qsd/v0/firmware"
                };

                HttpResponseMessage dataRequest = await httpClient.GetAsync(uri.Uri);
                if (dataRequest.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<FirmwareInfo>>(await dataRequest.Content.ReadAsStringAsync());
                }
                else
                {
                    if (dataRequest.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new NotAuthorizedException("User not authorized to get firmware info.");
                    }
                    if (dataRequest.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new NotFoundException("Firmware Info for all Not Found");
                    }
                }

                return new List<FirmwareInfo>();
            }
        }

        /// <summary>
        /// Check if firmware update is available for core and meets system dependencies
        /// Backend: http://controller/api/qsd/v0/cores/:coreId/firmware/:hash
        /// </summary>
        public static async Task<bool> CanFirmwareUpdate(Uri endpoint, string coreId, string hash, string bearerToken)
        {
            // Uses a HEAD request, so only the status matters. 401/403 and 404 throw; otherwise
            // the result is whether the status is 2xx.
            using (HttpClient httpClient = new HttpClient())
            {
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }

                var uri = new UriBuilder(endpoint)
                {
                    Path = $"/api/qsd/v0/cores/{coreId}/firmware/{hash}"
                };

                HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Head, uri.Uri);
                HttpResponseMessage dataRequest = await httpClient.SendAsync(message);
                if (dataRequest.StatusCode == HttpStatusCode.Unauthorized || dataRequest.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new NotAuthorizedException("User not authorized to update firmware.");
                }
                if (dataRequest.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new NotFoundException("Firmware Not Found for core.");
                }

                return dataRequest.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Get Core Firmware Info for use in Enterprise content
        /// Backend: http://controller/api/qsd/v0/cores/:coreId/firmware/
        /// </summary>
        public static async Task<FirmwareInfoReflect> GetCoreFirmwareInfo(Uri endpoint, string coreId, string bearerToken, CancellationToken cancelToken)
        {
            // Owns a new client for one call. The five-argument overload does the work.
            using (HttpClient httpClient = new HttpClient())
            {
                return await GetCoreFirmwareInfo(endpoint, coreId, bearerToken, cancelToken, httpClient);
            }
        }

        /// <summary>
        /// Get Core Firmware Info for use in Enterprise content - for testing
        /// Backend: http://controller/api/qsd/v0/cores/:coreId/firmware/
        /// </summary>
        public static async Task<FirmwareInfoReflect> GetCoreFirmwareInfo(Uri endpoint, string coreId, string bearerToken, CancellationToken cancelToken, HttpClient httpClient)
        {
            try
            {
                httpClient.DefaultRequestHeaders.Clear();
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The meta=access query is sent here as in the core lookups, and the reply comes
                // back wrapped in an envelope whose Data field holds the firmware info.
                var uri = new UriBuilder(endpoint)
                {
                    Path = $"/api/qsd/v0/cores/{coreId}/firmware",
                    Query = $"meta=access"
                };

                HttpResponseMessage dataRequest = await httpClient.GetAsync(uri.Uri, cancelToken);
                if (dataRequest.IsSuccessStatusCode)
                {
                    var bodyResponse = String.Empty;
                    try
                    {
                        bodyResponse = await dataRequest.Content.ReadAsStringAsync();
                        // A null envelope makes the .Data access throw, and that lands in the 422
                        // fallback below along with any parse error.
                        return JsonConvert.DeserializeObject<FirmwareInfoDataMeta<FirmwareInfoReflect>>(bodyResponse).Data;
                    }
                    catch (Exception)
                    {
                        var installStatus = new FirmwareInstallStatus
                        {
                            Code = 422,
                            Message = ERROR_PARSING_RESPONSE,
                            Error = new FirmwareInstallError() { Message = bodyResponse }
                        };

                        return new FirmwareInfoReflect()
                        {
                            InstallStatus = installStatus
                        };
                    }
                }
                else
                {
                    // Here only 403 maps to NotAuthorizedException. A 401 falls through and is
                    // handled as a parsable error body.
                    if (dataRequest.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new NotAuthorizedException("User not authorized to get firmware info.");
                    }
                    if (dataRequest.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new NotFoundException("Firmware Status Not Found.");
                    }

                    var responseString = String.Empty;
                    try
                    {
                        responseString = await dataRequest.Content.ReadAsStringAsync();
                        var jsonResult = JsonConvert.DeserializeObject<FirmwareInstallStatus>(responseString);
                        // Status is forced to false so a parsed error body is never read as
                        // success.
                        jsonResult.Status = false;
                        return new FirmwareInfoReflect()
                        {
                            InstallStatus = jsonResult
                        };
                    }
                    catch (Exception)
                    {
                        var installStatus = new FirmwareInstallStatus
                        {
                            Code = 422,
                            Message = ERROR_PARSING_RESPONSE,
                            Error = new FirmwareInstallError() { Message = responseString }
                        };

                        return new FirmwareInfoReflect()
                        {
                            InstallStatus = installStatus
                        };
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    throw;
                }
                throw new TimeoutException(ERROR_WEB_REQUEST, ex);
            }
        }

        /// <summary>
        /// Install Signed Firmware to Core
        /// Backend: http://controller/api/qsd/v0/cores/:coreId/firmware/:hash
        /// </summary>
        public static async Task<FirmwareInstallStatus> InstallSignedFirmware(Uri endpoint, string coreId, string hash, string bearerToken, string signature, bool reboot, CancellationToken cancelToken)
        {
            // PUTs with no body and no Accept header. The hash is in the path, and signature and
            // reboot are in the query.
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    if (!string.IsNullOrEmpty(bearerToken))
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                    }

                    // Signature must be url escaped
                    var firmwareUpdateUri = new UriBuilder(endpoint)
                    {
                        Path = $"/api/qsd/v0/cores/{coreId}/firmware/{hash}/",
                        Query = $"signature={HttpUtility.UrlEncode(signature)}&reboot={reboot.ToString().ToLower()}"
                    };

                    HttpResponseMessage firmwareResponse = await httpClient.PutAsync(firmwareUpdateUri.Uri, null, cancelToken);
                    // Only 204 NoContent means the install was accepted. Any other status, even
                    // 200, is treated as an error response.
                    if (firmwareResponse.StatusCode == HttpStatusCode.NoContent)
                    {
                        return new FirmwareInstallStatus() { Status = true };
                    }
                    else
                    {
                        if (firmwareResponse.StatusCode == HttpStatusCode.Unauthorized || firmwareResponse.StatusCode == HttpStatusCode.Forbidden)
                        {
                            throw new NotAuthorizedException("User not authorized to install firmware.");
                        }
                        if (firmwareResponse.StatusCode == HttpStatusCode.NotFound)
                        {
                            throw new NotFoundException("Firmware Not Found for core.");
                        }

                        var bodyResponse = string.Empty;

                        try
                        {
                            bodyResponse = await firmwareResponse.Content.ReadAsStringAsync();
                            var installResult = JsonConvert.DeserializeObject<FirmwareInstallStatus>(bodyResponse);
                            // Parsed error bodies always report Status false, whatever they
                            // contained. A null parse throws into the fallback below.
                            installResult.Status = false;
                            return installResult;
                        }
                        catch (Exception)
                        {

                            // The inner error code is the status name, e.g. "BadRequest", next to
                            // the 422 parse code and the raw body.
                            return new FirmwareInstallStatus
                            {
                                Status = false,
                                Code = 422,
                                Message = ERROR_PARSING_RESPONSE,
                                Error = new FirmwareInstallError() { Code = firmwareResponse?.StatusCode.ToString() ?? "0", Message = bodyResponse }
                            };
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    throw new TimeoutException(ERROR_WEB_REQUEST, ex);
                }
            }
        }

        /// <summary>
        /// Cancel a firmware download that is in progress
        ///
        /// Backend: https://localhost/api/qsd/v0/cores/:coreId/firmware?action=cancel
        ///
        /// </summary>
        public static async Task<bool> CancelFirmwareDownload(Uri endpoint, string coreId, string bearerToken)
        {
            // Sends a bodiless PUT with action=cancel and never throws for a status. Network
            // exceptions still propagate.
            using (HttpClient httpClient = new HttpClient())
            {
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
                }
                var uri = new UriBuilder(endpoint)
                {
                    Path = $"/api/qsd/v0/cores/{coreId}/firmware",
                    Query = $"action=cancel"
                };
                HttpResponseMessage response = await httpClient.PutAsync(uri.Uri, null);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // A 409 Conflict gets its own branch but returns the same false as any other
                    // failure.
                    return false;
                }
            }
            // Reached for every status that is neither 2xx nor 409.
            return false;
        }

        #endregion

        #endregion
    }
}
