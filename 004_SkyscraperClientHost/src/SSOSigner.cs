using System;
using Autodesk.C4R.Client;
using System.Threading.Tasks;
using Autodesk.Bcg.Net;
using Autodesk.Revit.DB.Collaborate;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SkyscraperClientHost
{
    /// <summary>
    /// Adds the signed-in user's SSO signature and user id to each outgoing request. When no login
    /// is valid, the request is left unsigned and the task still completes.
    /// </summary>
    class SSOSigner : IWebServiceRequestSigner
    {
        /// <summary>
        /// Signs the current request with credentials.
        /// </summary>
        /// <param name="data">A dictionary containing request metadata.</param>
        /// <param name="config">A client config (not used).</param>
        /// <param name="credentials">Credentials, not used.</param>
        /// <returns>A task that qill complete when the request is signed.</returns>
        public Task SignAsync(IRequestMetadata data, IWebServiceClientConfig config, FixedCredentials credentials)
        {
            if (ManageSSO.isLoginValid())
            {
                int httpMethod = MapHttpMethodToInt(data.Method);
                string signedUrlheader = ManageSSO.getSignedUrl(data.RequestUri.ToString(), httpMethod);
                // The signed value is parsed as an Authorization header, so a malformed value
                // makes Parse throw FormatException.
                AuthenticationHeaderValue authentication = AuthenticationHeaderValue.Parse(signedUrlheader);
                data.Headers["Authorization"] = authentication.ToString();

                string userId = ManageSSO.getLoginUserId();
                data.Headers["x-ads-ctx-user"] = userId;
            }

            // Signing is done synchronously, so an already completed task is returned.
            return Task.FromResult<int>(0);
        }

        // Maps the HttpMethod to the integer method code expected by the signing call
        private int MapHttpMethodToInt(HttpMethod method)
        {
            if (method == HttpMethod.Get)
            {
                return 0;
            }
            else if (method == HttpMethod.Post)
            {
                return 1;
            }
            else if (method == HttpMethod.Head)
            {
                return 2;
            }
            else if (method == HttpMethod.Put)
            {
                return 3;
            }
            else if (method == HttpMethod.Delete)
            {
                return 4;
            }
            else
            {
                // Any other method, for example PATCH or OPTIONS, throws, so such requests cannot
                // be signed.
                throw new InvalidOperationException("Invalid HttpMethod passed to SSOSigner: " + method.ToString());
            }
        }
    }
}
