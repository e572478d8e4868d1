// Stand-in for the Microsoft.Identity.Client package together with the sign-in service it talks to, which
// can't be had here: only what O365Proxy calls. It checks the client id, the tenant and the secret, and
// issues a JWT-shaped app token (HMAC-SHA256 signed with the secret) whose claims carry the tenant, the
// client id, the scope, the resource it names and the expiry, valid for one hour.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    /// <summary>
    /// The library's enum also has None and the national clouds; only the public cloud exists here.
    /// </summary>
    public enum AzureCloudInstance { AzurePublic }

    public class MsalServiceException : Exception
    {
        public MsalServiceException(string message) : base(message) { }
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }
        public DateTimeOffset ExpiresOn { get; internal set; }
    }

    public class ConfidentialClientApplicationBuilder
    {
        private readonly string clientId;
        private string secret;

        private ConfidentialClientApplicationBuilder(string clientId) { this.clientId = clientId; }

        public static ConfidentialClientApplicationBuilder Create(string clientId) => new ConfidentialClientApplicationBuilder(clientId);

        public ConfidentialClientApplicationBuilder WithClientSecret(string clientSecret)
        {
            secret = clientSecret;
            return this;
        }

        public ConfidentialClientApplication Build()
        {
            if (!Guid.TryParse(clientId, out _))
                throw new MsalServiceException("The client id '" + clientId + "' is not a GUID.");
            return new ConfidentialClientApplication(clientId, secret);
        }
    }

    public class ConfidentialClientApplication
    {
        internal readonly string ClientId;
        internal readonly string Secret;

        internal ConfidentialClientApplication(string clientId, string secret)
        {
            ClientId = clientId;
            Secret = secret;
        }

        public AcquireTokenForClientParameterBuilder AcquireTokenForClient(string[] scopes) => new AcquireTokenForClientParameterBuilder(this, scopes);
    }

    public class AcquireTokenForClientParameterBuilder
    {
        private readonly ConfidentialClientApplication app;
        private readonly string[] scopes;
        private string tenant;

        internal AcquireTokenForClientParameterBuilder(ConfidentialClientApplication app, string[] scopes)
        {
            this.app = app;
            this.scopes = scopes;
        }

        public AcquireTokenForClientParameterBuilder WithAuthority(AzureCloudInstance cloudInstance, string tenantId)
        {
            // This stub ignores cloudInstance, while the library builds the authority URL from it
            // together with the tenant.
            tenant = tenantId;
            return this;
        }

        public Task<AuthenticationResult> ExecuteAsync()
        {
            // The library asks the Microsoft identity platform's token endpoint for the token and
            // returns what that service issues, signed with the service's RSA keys. This stub
            // instead builds the token itself and signs it with HS256, using the client secret,
            // without any network call.
            return Task.Run(() =>
            {
                if (tenant == null || !(Guid.TryParse(tenant, out _) || Regex.IsMatch(tenant, @"^[a-z0-9-]+(\.[a-z0-9-]+)+$", RegexOptions.IgnoreCase)))
                    throw new MsalServiceException("The tenant '" + tenant + "' is neither a GUID nor a domain name.");
                if (string.IsNullOrEmpty(app.Secret))
                    throw new MsalServiceException("The client secret is empty.");

                var issued = DateTimeOffset.UtcNow;
                var expires = issued.AddHours(1);
                string header = Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}");
                // the audience is the resource that the scope names: the scope without its last part
                string payload = Base64Url("{\"aud\":\"" + Regex.Replace(scopes[0], "/[^/]*$", "") + "\",\"iss\":\"https://sts.windows.net/" + tenant + "/\",\"tid\":\"" + tenant +
                    "\",\"appid\":\"" + app.ClientId + "\",\"scp\":\"" + string.Join(" ", scopes) + "\",\"iat\":" + issued.ToUnixTimeSeconds() +
                    ",\"exp\":" + expires.ToUnixTimeSeconds() + "}");
                byte[] signature;
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(app.Secret)))
                    signature = hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload));
                return new AuthenticationResult { AccessToken = header + "." + payload + "." + Base64Url(signature), ExpiresOn = expires };
            });
        }

        private static string Base64Url(string text) => Base64Url(Encoding.UTF8.GetBytes(text));

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
