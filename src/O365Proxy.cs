/*
 * Obtains an app-only Microsoft Graph access token through MSAL's client-credentials flow.
 * GetToken builds a confidential client from the client id and secret and requests the Graph
 * .default scope from the tenant in the public Azure cloud. It returns the token and its UTC
 * expiry through ref parameters. On failure it returns false and keeps the message for
 * GetlastError.
 */
using Microsoft.Identity.Client;
using System;
using System.Runtime.InteropServices;

namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F53252A")]
    [ComVisible(true)]
    public class O365Proxy
    {
        private string LastError { get; set; }

        public bool GetToken(string tenantId, string clientId, string clientSecret, ref string accessToken, ref System.DateTime expiresOn)
        {
            ClearError();

            // Adds TLS 1.1 and 1.2 to the process-wide set before the identity endpoint is
            // contacted.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            try
            {
                // .default requests all application permissions already granted to the app, not a
                // listed subset.
                var scope = "https://graph.microsoft.com/.default";
                var confidentialApp = ConfidentialClientApplicationBuilder
                                    .Create(clientId)
                                    .WithClientSecret(clientSecret)
                                    .Build();

                var azureCloudInstance = AzureCloudInstance.AzurePublic;

                // Waits synchronously on the async call, so the calling thread blocks until the
                // token arrives or the request fails. The app is rebuilt on each call, so its
                // in-memory token cache lasts only one call.
                var result = confidentialApp.AcquireTokenForClient(new[] { scope })
                    .WithAuthority(azureCloudInstance, tenantId)
                    .ExecuteAsync()
                    .GetAwaiter()
                    .GetResult();

                accessToken = result.AccessToken;
                // ExpiresOn is a DateTimeOffset. UtcDateTime gives the caller a UTC time, not
                // local time.
                expiresOn = result.ExpiresOn.UtcDateTime;
                return true;

            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public O365Proxy()
        {
           
        }
      

        public string GetlastError()
        {
            return this.LastError;
        }

        public void ClearError()
        {
            this.LastError = null;
        }
    }
}
