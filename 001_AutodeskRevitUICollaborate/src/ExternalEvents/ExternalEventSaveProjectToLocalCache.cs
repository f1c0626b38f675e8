/*
 * Saves the active Revit document to the local cache as a Revit external event, then reports the
 * result in the shared collaboration progress dialog. Execute reads its arguments from the
 * dialog's external event manager, calls SaveToCache, and shows a success message and storyboard.
 * A failure plays a failure storyboard and writes the exception to the journal. A shared log item
 * is timed around the work and sent to analytics at the end.
 */
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Bcg.Diagnostics;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    public class ExternalEventSaveProjectToLocalCache : IExternalEventHandler
    {
        public string GetName()
        {
            return "CollaborationProgress_SaveToLocal";
        }

        public void Execute(UIApplication app)
        {
            // The log item is a static shared with ExternalEventMgr; Execute sets its context and
            // status, then logs it after the timer block.
            LogItem operation = ExternalEventMgr.externalEventLogItem;
            bool logFlag = true;

            using (var timer = new LogTimer(operation))
            {
                timer.Start();

                // The array must already hold, in this order, a Document, a string, an IProject
                // and a Guid, stored for the SaveProjectToLocalCache task type before the event
                // was raised.
                object[] paras = Views.CollaborationProgressDialog.Instance.ExternalEventMgr.GetParameters(ExternalEventTaskType.SaveProjectToLocalCache);

                // Only the two Revit exception types below are caught; any other exception leaves
                // Execute before analytics are logged.
                try
                {
                    (paras[0] as Autodesk.Revit.DB.Document).SaveToCache(paras[1] as string,
                                                                         paras[2] as Autodesk.Revit.DB.Collaborate.Interface.IProject,
                                                                         (Guid)paras[3]);
                    // The context call and the "ok" status are set only after SaveToCache returns
                    // without throwing.
                    operation.SetContextCall("Save Project To Local Cache");
                    // Both names are shortened to at most 10 leading and 10 trailing characters,
                    // so a long name cannot overflow the dialog text.
                    string modelName = TruncateName((paras[0] as Autodesk.Revit.DB.Document).Title, 10, 10);
                    string projectName = TruncateName((paras[2] as Autodesk.Revit.DB.Collaborate.Interface.IProject).Name, 10, 10);
                    Views.CollaborationProgressDialog.Instance.Text2.Text = string.Format(Autodesk.Revit.UI.Collaborate.CollaborateUIRes.ModuleUploadedYouCanNowCollab, modelName, projectName);
                    ((System.Windows.Media.Animation.Storyboard)Views.CollaborationProgressDialog.Instance.Resources["Present_Results"]).Begin();
                    operation.SetStatus("ok");
                }
                catch (Autodesk.Revit.Exceptions.ExternalApplicationException ex)
                {
                    ((System.Windows.Media.Animation.Storyboard)Views.CollaborationProgressDialog.Instance.Resources["Failed_Cache"]).Begin();
                    // The first failure storyboard is for a local cache error; the second handler
                    // plays a cloud storyboard when the server reports an unauthenticated user.
                    app.Application.JournalCollaborationException("ExternalEventSaveProjectToLocalCache.Execute", "ExternalApplicationException : ", ex);
                    operation.SetStatus("ERROR");
                }
                catch (Autodesk.Revit.Exceptions.RevitServerUnauthenticatedUserException ex)
                {
                    ((System.Windows.Media.Animation.Storyboard)Views.CollaborationProgressDialog.Instance.Resources["Failed_Cloud"]).Begin();
                    app.Application.JournalCollaborationException("ExternalEventSaveProjectToLocalCache.Execute", "RevitServerUnauthenticatedUserException : ", ex);
                    operation.SetStatus("ERROR");
                }
            }
            // The timer has been disposed by this point, so analytics are logged after the timed
            // section for both success and caught failures.
            if (logFlag)
            {
                operation.LogAnalytics();
            }
        }

        /// <summary>
        /// A name of up to startLen + endLen characters is returned unchanged. A 25-character name
        /// with 10 and 10 becomes its first 10 characters, "..." and its last 10, giving 23
        /// characters.
        /// </summary>
        private string TruncateName(string input, int startLen, int endLen)
        {
            if (input.Length <= (startLen + endLen))
            {
                return input;
            }

            return input.Substring(0, startLen) + "..." + input.Substring(input.Length - endLen);
        }
    }
}
