// Stand-in for TALDEZA.Common.Auth of the maker's shared library (not available here).
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace TALDEZA.Common.Auth
{
    /// <summary>
    /// A core's logon token, read from its reply {"token": "..."}.
    /// </summary>
    public class AuthToken
    {
        public static readonly AuthToken Empty = new AuthToken();

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonIgnore]
        public string AuthHeaderValue => "Bearer " + Token;

        public static AuthToken Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<AuthToken>(json);
        }
    }

    /// <summary>
    /// The body of a core's logon request.
    /// </summary>
    public class AuthPackage
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonIgnore]
        public StringContent StringContent => new StringContent(JsonConvert.SerializeObject(this), Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// The cloud's reply to a password grant.
    /// </summary>
    public class Token
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
