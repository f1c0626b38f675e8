/*
 * Enables worksharing for a cloud save as a Revit external event, then hands the same parameters
 * on to the SaveProjectToA360 handler. It starts each run with a new correlation id on the shared
 * static log item, which the save handler keeps. On success it plays the worksharing-done and
 * cloud-spin storyboards and raises the save event. On any exception it plays Failed_Workshare,
 * journals the error and marks the item "ERROR", and the save event is not raised.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using System.Windows;
using System.Windows.Media.Animation;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Collaborate.Interface;
using System.IO;
using Autodesk.Bcg;
using Autodesk.Bcg.Diagnostics;
using Autodesk.Revit.UI.Collaborate.Views;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    public class ExternalEventStartWorkSharingAndCreateWorksets : IExternalEventHandler
    {
        public string GetName()
        {
            return "CollaborationProgress_StartWorksharing";
        }

        public void Execute(UIApplication app)
        {
            LogItem item = ExternalEventMgr.externalEventLogItem;
            using (LogTimer timer = new LogTimer(item))
            {
                timer.Start();
                item.AddIncludedFacet("skybase");
                item.AddIncludedFacet("skyclient");
                item.SetCorrelationId(Guid.NewGuid().ToString());
                // Same layout the save handler expects: [0] Document, [1] string, [2] IProject.
                object[] parameters = CollaborationProgressDialog.Instance.ExternalEventMgr.GetParameters(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                bool logSuccess = true;
                try
                {
                    IProject project = (IProject)parameters[2];
                    Document doc = (Document)parameters[0];
                    // If this throws, control jumps to the catch blocks, so neither the
                    // storyboards nor the save event below run.
                    CollaborateUtils.EnableWorkshareForCloud(doc, (string)parameters[1], project);
                    // Errors while filling in the log item only turn off the analytics post at the
                    // end.
                    try
                    {
                        item.SetNumberOfElements(CollaborateUtils.GetElementCount(doc));
                        item.SetModelSize(new FileInfo(doc.PathName).Length);
                        item.SetProjectGuid(project.Id.ToString());
                        item.SetNumberOfCollaborators(1);
                        // Left as an empty guid here; the save handler sets the real cloud model
                        // guid after the upload.
                        item.SetModelGuid(Guid.Empty.ToString());
                        item.SetContextJob("Initiate Collaboration", true);
                        item.SetContextCall("Start Worksharing And Create Worksets", true);
                        item.SetApiCategory("Analytics", true);
                    }
                    catch (Exception ex)
                    {
                        CollaborateUtils.JournalCollaborationException("ExternalEventStartWorkSharingAndCreateWorksets", "Exception building LogItem : " + ex.GetType().ToString(), ex);
                        logSuccess = false;
                    }
                    CollaborationProgressDialog instance = CollaborationProgressDialog.Instance;
                    Storyboard epsilonS1 = (Storyboard)instance.Resources["Fin_Workshare"];
                    epsilonS1.Begin();
                    Storyboard epsilonS2 = (Storyboard)instance.Resources["Spin_Cloud"];
                    epsilonS2.Begin();
                    // The save handler reads indexes 0 to 2 from this slot when it runs, so the
                    // full array set on the next line is what it needs to find there.
                    CollaborationProgressDialog.Instance.ExternalEventMgr.Raise(ExternalEventTaskType.SaveProjectToA360, new object[0]);
                    CollaborationProgressDialog.Instance.ExternalEventMgr.SetParameters(ExternalEventTaskType.SaveProjectToA360, parameters);
                    item.SetStatus("ok", true);
                }
                catch (ExternalApplicationException exception2)
                {
                    CollaborationProgressDialog instance = CollaborationProgressDialog.Instance;
                    Storyboard fooS1 = (Storyboard)instance.Resources["Failed_Workshare"];
                    fooS1.Begin();
                    CollaborateUtils.JournalCollaborationException("ExternalEventStartWorkSharingAndCreateWorksets.Execute", "ExternalApplicationException : ", exception2);
                    item.SetStatus("ERROR", true);
                }
                catch (Exception exception5)
                {
                    CollaborationProgressDialog instance = CollaborationProgressDialog.Instance;
                    Storyboard barS1 = (Storyboard)instance.Resources["Failed_Workshare"];
                    barS1.Begin();
                    CollaborateUtils.JournalCollaborationException("ExternalEventStartWorkSharingAndCreateWorksets.Execute", "Exception : ", exception5);
                    item.SetStatus("ERROR", true);
                }
                // Posted for both success and failure, unless building the log item failed.
                if (logSuccess)
                {
                    CollaborateUtils.LogAnalytics(item, true);
                }
            }
        }
    }
}
