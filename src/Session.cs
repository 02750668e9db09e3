using System;
using System.Threading.Tasks;
using TALDEZA.Common.Auth;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// The cloud (Reflect) sign-in shared by the browsers: its endpoint and access token.
    /// </summary>
    public class Session
    {
        public static Session Singleton { get; } = new Session();

        public Uri Endpoint { get; private set; }

        public Token Token { get; private set; } = new Token();

        /// <summary>
        /// True while the token holds an access token and no error.
        /// </summary>
        public bool IsActive => !string.IsNullOrEmpty(Token?.AccessToken) && string.IsNullOrEmpty(Token?.Error);

        /// <summary>
        /// A refused sign-in leaves the session inactive with the reason in Token.Error.
        /// </summary>
        public async Task SignInAsync(Uri endpoint, string username, string password)
        {
            Endpoint = endpoint;
            Token = await APISession.ReflectSignIn(endpoint.AbsoluteUri.TrimEnd('/'), username, password);
        }
    }
}
