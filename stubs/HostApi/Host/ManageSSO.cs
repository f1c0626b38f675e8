// Stand-in for the host's sign-in service and its UI. Who is logged in is set by the host's
// log-in command, or at start by the setting SIGNED_IN_USER; observers hear of each change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.SSONET;

namespace Autodesk.Revit.SSONET
{
    public interface IAdWebServicesObserver
    {
        Guid GetId();
        void LoggedIn();
        void LoggedOut();
        void LoggingOut();
        void ServerChanged();
        void TokenRefreshed();
        void AccountCreated();
        bool AboutToLogout();
    }
}

namespace Autodesk.Revit.DB.Collaborate
{
    public static class ManageSSO
    {
        private static string s_user = Environment.GetEnvironmentVariable("SIGNED_IN_USER");

        /// <summary>Signs the user in and tells the observers.</summary>
        public static void LogIn(string user)
        {
            s_user = user;
            AdWebServicesBase.GetInstance().Notify(o => o.LoggedIn());
        }

        /// <summary>Signs out unless an observer objects; tells the observers. False when refused.</summary>
        public static bool LogOut()
        {
            AdWebServicesBase services = AdWebServicesBase.GetInstance();
            if (services.Observers.Any(o => !o.AboutToLogout()))
            {
                return false;
            }
            services.Notify(o => o.LoggingOut());
            s_user = null;
            services.Notify(o => o.LoggedOut());
            return true;
        }

        public static bool isLoginValid() { return !string.IsNullOrEmpty(s_user); }

        public static string getLoginUserId() { return s_user; }

        /// <summary>The signed-in user's display name: the user id here.</summary>
        public static string getLoginUserName() { return s_user; }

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

    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase s_instance = new AdWebServicesBase();
        private readonly List<IAdWebServicesObserver> m_observers = new List<IAdWebServicesObserver>();

        public static AdWebServicesBase GetInstance() { return s_instance; }

        public IList<IAdWebServicesObserver> Observers { get { lock (m_observers) { return m_observers.ToList(); } } }

        /// <summary>Adds the observer once; one with the same id is not added again.</summary>
        public void AddObserver(IAdWebServicesObserver observer)
        {
            lock (m_observers)
            {
                if (!m_observers.Any(o => o.GetId() == observer.GetId()))
                {
                    m_observers.Add(observer);
                }
            }
        }

        public void RemoveObserver(Guid id)
        {
            lock (m_observers)
            {
                m_observers.RemoveAll(o => o.GetId() == id);
            }
        }

        internal void Notify(Action<IAdWebServicesObserver> notice)
        {
            foreach (IAdWebServicesObserver observer in Observers)
            {
                notice(observer);
            }
        }
    }

    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI s_instance = new AdWebServicesBaseUI();

        public static AdWebServicesBaseUI GetInstance() { return s_instance; }

        /// <summary>
        /// The sign-in prompt: prints it and reads the user name from the next input line. An empty
        /// line or the end of input cancels it.
        /// </summary>
        public bool Login()
        {
            if (ManageSSO.isLoginValid())
            {
                return true;
            }
            Console.WriteLine("sign-in: user name?");
            string user = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(user))
            {
                Console.WriteLine("sign-in: cancelled");
                return false;
            }
            ManageSSO.LogIn(user.Trim());
            return true;
        }

        /// <summary>Opens the URL in the browser through the signed-in session; the host prints it.</summary>
        public void OpenUrlSignedIn(string url)
        {
            Console.WriteLine("browser (signed in as " + ManageSSO.getLoginUserId() + "): " + url);
        }
    }
}
