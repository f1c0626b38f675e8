using System;
using Autodesk.Revit.SSONET;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    /// <summary>
    /// Hears the sign-in service: on logout it closes the browser and cleans up, so the page never
    /// works on without a login.
    /// </summary>
    internal class LogoutObserver : IAdWebServicesObserver
    {
        private static readonly LogoutObserver sInstance = new LogoutObserver();
        private readonly Guid mId = Guid.NewGuid();

        public static LogoutObserver GetInstance()
        {
            return sInstance;
        }

        public Guid GetId()
        {
            return mId;
        }

        public void LoggedOut()
        {
            MainWindow.CloseBrowser();
            CollaborateBrowserApplication.Cleanup();
        }

        public void LoggedIn() { }

        public void LoggingOut() { }

        public void ServerChanged() { }

        public void TokenRefreshed() { }

        public void AccountCreated() { }

        public bool AboutToLogout()
        {
            return true;
        }
    }
}
