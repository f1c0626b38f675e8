// Stand-in for the host's sign-in service. Who is logged in is set by the host's log-in command,
// or at start by the setting SIGNED_IN_USER.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB.Collaborate
{
    public static class ManageSSO
    {
        private static string s_user = Environment.GetEnvironmentVariable("SIGNED_IN_USER");

        public static void LogIn(string user) { s_user = user; }

        public static void LogOut() { s_user = null; }

        public static bool isLoginValid() { return !string.IsNullOrEmpty(s_user); }

        public static string getLoginUserId() { return s_user; }

        /// <summary>
        /// An OAuth-style header value: the user's token and a signature of the method code and URL.
        /// </summary>
        public static string getSignedUrl(string url, int method)
        {
            if (!isLoginValid())
            {
                throw new InvalidOperationException("Nobody is logged in.");
            }
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(s_user)))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(method + " " + url)));
                return "OAuth oauth_token=\"" + s_user + "\", oauth_signature=\"" + signature + "\"";
            }
        }
    }
}
