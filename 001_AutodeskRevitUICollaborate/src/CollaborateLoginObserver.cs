/*
 * Records whether a user is signed in, using sign-in notifications. The state starts from the
 * constructor argument and changes only on LoggedIn and LoggedOut. The other notifications are
 * ignored, and AboutToLogout always answers true. Each instance gets a fresh Guid as its observer
 * id.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.Revit.SSONET;



namespace Autodesk.Revit.UI.Collaborate
{
   internal class CollaborateLoginObserver: IAdWebServicesObserver
   {
      public CollaborateLoginObserver(bool bIsloggedIn)
      {
        m_guid = Guid.NewGuid();
        m_bIsLoggedIn = bIsloggedIn;
      }
      public System.Guid GetId()
      {
        return m_guid;
      }

      public void LoggedIn()
      {
        m_bIsLoggedIn = true;
      }

      public void LoggedOut()
      {
        m_bIsLoggedIn = false;
      }

      public bool GetIsLoginValid()
      {
        return m_bIsLoggedIn;
      }

      public void LoggingOut()
      {
      }

      public void ServerChanged()
      {
      }

      public void TokenRefreshed()
      {
      }

      public void AccountCreated()
      {
      }

      /// <summary>
      /// Always returns true, whatever the login state.
      /// </summary>
      public bool AboutToLogout()
      {
            return true;
      }

      private System.Guid m_guid;
      private bool m_bIsLoggedIn;
   }
}
