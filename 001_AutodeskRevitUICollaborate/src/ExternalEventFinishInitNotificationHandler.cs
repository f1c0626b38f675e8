/*
 * Handles an external event that completes setup once initialization has finished. It runs the
 * CollaborateApplication's notification setup with the UIApplication and then starts monitoring on
 * the shared worksharing activity indicator.
 */
using Autodesk.Revit.UI.Collaborate.WorksharingActivities;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.CloudWorksharing.DocumentManagement;
using static Autodesk.Revit.UI.Collaborate.Utils.ExceptionUtils;
using Autodesk.Revit.SSONET;
using System.Reflection.Emit;
using Autodesk.Revit.CloudWorksharing.Shared;

namespace Autodesk.Revit.UI.Collaborate
{
    internal class ExternalEventFinishInitNotificationHandler : IExternalEventHandler
   {
      /// <summary>
      /// Must be assigned before the event is raised, because Execute dereferences it without a
      /// null check.
      /// </summary>
      public CollaborateApplication collabApp;
      public string GetName()
      {
         return "ExternalEventFinishInitNotification";
      }

      public void Execute(UIApplication app)
      {
        // Notification setup runs first, and monitoring on the singleton indicator begins only
        // after it returns.
        collabApp.SetupNotification(app);
            WorksharingActivityIndicator.GetInstance().StartMonitoring();
      }
    }
}
