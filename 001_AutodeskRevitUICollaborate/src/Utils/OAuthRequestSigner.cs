/*
 * Signs outgoing web service requests by putting an SSO-signed Authorization header on them when
 * the login is valid; otherwise the request goes out unchanged. The work is synchronous, so a
 * completed task is returned.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Autodesk.Bcg.Net;
using Autodesk.Revit.DB.Collaborate;


namespace Autodesk.Revit.UI.Collaborate.Utils
{
    internal class OAuthRequestSigner : IWebServiceRequestSigner
    {
        public Task SignAsync(IRequestMetadata data, IWebServiceClientConfig config, FixedCredentials credentials)
        {
             if (ManageSSO.isLoginValid())
             {
                 // ManageSSO.getSignedUrl expects the method as a number; see MapHttpMethodToInt.
                 int signMethod = MapHttpMethodToInt(data.Method);
                 var signatureString = ManageSSO.getSignedUrl(data.RequestUri.ToString(), signMethod);
                 // Parsing the signed string and turning it back into text gives the header value
                 // in normalized form.
                 var authHeader = AuthenticationHeaderValue.Parse(signatureString);
                 data.Headers["Authorization"] = authHeader.ToString();
             }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Maps GET to 0, POST to 1, HEAD to 2, PUT to 3 and DELETE to 4; any other method, such as
        /// PATCH, throws and stops the request from being signed.
        /// </summary>
        private int MapHttpMethodToInt(HttpMethod method)
        {
            if (method == HttpMethod.Get)
            {
                return 0;
            }
            if (method == HttpMethod.Post)
            {
                return 1;
            }
            if (method == HttpMethod.Head)
            {
                return 2;
            }
            if (method == HttpMethod.Put)
            {
                return 3;
            }
            if (method == HttpMethod.Delete)
            {
                return 4;
            }
            throw new InvalidOperationException("Invalid HttpMethod passed to OAuthRequestSigner: " + method.ToString());
        }
    }
}
