/*
 * Runs the save of a document to the cloud as a Revit external event, drives the progress dialog's
 * storyboards, and fills in the shared analytics log item. Execute reads the document, a string
 * and the project from the manager's SaveProjectToA360 slot. It subscribes two save-as handlers,
 * calls SaveToCloud, and then judges the local-cache result. The handlers and Execute share state
 * through fields: which save phase is running, the local outcome, two timers, and the current
 * document and project. The handlers are removed in a finally block, so they only react to saves
 * made during Execute.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate.Utils;
using System.Windows;
using System.Windows.Media.Animation;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Views;
using Autodesk.Revit.DB.Events;
using System.IO;
using Autodesk.Bcg.Diagnostics;
using Autodesk.Bcg;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    public class ExternalEventSaveProjectToA360 : IExternalEventHandler
    {
        /// <summary>
        /// Set from IsSavingAsMasterFile by both handlers; ProcessError uses it to pick the cloud
        /// or local failure storyboard and journal name.
        /// </summary>
        private bool m_bsavingToCloud = false;
        /// <summary>
        /// Stays null until a non-master saved-as event arrives; while it is null,
        /// ProcessLocalSaving does nothing.
        /// </summary>
        private bool? m_blocalSavingSucceeded = new bool?();
        /// <summary>
        /// Both timers are created by Execute's using blocks, which is why the handlers check for
        /// null before using them.
        /// </summary>
        private LogTimer m_savingTo360Timer = null;
        private LogTimer m_savingToLocalTimer = null;
        private Guid m_modelGuid;
        private IProject m_currPrj = null;
        private Document m_currDoc = null;

        public string GetName()
        {
            return "CollaborationProgress_SaveTo360";
        }

        /// <summary>
        /// Example with 10 and 10: a 22-character "ABCDEFGHIJKLMNOPQRSTUV" becomes
        /// "ABCDEFGHIJ...MNOPQRSTUV", while any name of 20 characters or fewer is returned
        /// unchanged.
        /// </summary>
        private string TruncateName (string input, int startLen, int endLen)
        {
            // truncate long names up to given length to "... " and up to given length
            if (input.Length <= startLen + endLen)
                return input;
            else
                return input.Substring(0, startLen) + "..." + input.Substring(input.Length - endLen);
        }

        /// <summary>
        /// Runs before each save-as. A non-master save starts the local timer and labels the log
        /// call as the local-cache step; a master save labels it as the cloud step.
        /// </summary>
        private void savingAsToLocalHandler(object o, DocumentSavingAsEventArgs a)
        {
            m_bsavingToCloud = a.IsSavingAsMasterFile;

            var item = ExternalEventMgr.externalEventLogItem;
            if (!m_bsavingToCloud)
            {
                if (m_savingToLocalTimer != null)
                    m_savingToLocalTimer.Start();
                item.SetContextCall("Save Project To Local Cache", true);
            }
            else
                item.SetContextCall("Save Project To A360", true);
        }

        /// <summary>
        /// For the local save, records whether it succeeded for ProcessLocalSaving. For the cloud
        /// save, shows a failure, or captures the model guid and posts the upload analytics.
        /// </summary>
        private void savedAsToLocalHandler(object o, DocumentSavedAsEventArgs a)
        {
            m_bsavingToCloud = a.IsSavingAsMasterFile;

            var item = ExternalEventMgr.externalEventLogItem;
            var logSuccess = true;
            if (!m_bsavingToCloud)
            {
                if (m_savingToLocalTimer != null)
                {
                    m_savingToLocalTimer.Record();
                    m_savingToLocalTimer.Stop();
                }
                // ProcessLocalSaving reads this value after SaveToCloud returns.
                m_blocalSavingSucceeded = a.Status == RevitAPIEventStatus.Succeeded;
            }
            else if (a.Status != RevitAPIEventStatus.Succeeded)
            {
                // A failed upload shows the cloud failure and is logged with the error status.
                ProcessError();
            }
            else
            {
                // A successful cloud save starts the local-step animation, and the document's
                // cloud model guid then becomes available for the log item.
                var foo = (Storyboard)CollaborationProgressDialog.Instance.Resources["Spin_Local"];
                foo.Begin();

                m_modelGuid = m_currDoc.CloudModelGUID;
                if (m_savingTo360Timer != null)
                {
                    m_savingTo360Timer.Record();
                    m_savingTo360Timer.Stop();
                }

                // If the log item cannot be filled in, the error is journaled and only this
                // analytics post is skipped.
                try
                {
                    item.SetModelGuid(m_modelGuid.ToString());
                    item.SetStatus("ok", true);
                }
                catch (Exception ex)
                {
                    CollaborateUtils.JournalCollaborationException("ExternalEventSaveProjectToA360.Execute", "Exception building LogItem : " + ex.GetType().ToString(), ex);
                    logSuccess = false;
                }
                if (logSuccess)
                {
                    CollaborateUtils.LogAnalytics(item, true);
                }
                // Cleared so that a failure found later by ProcessLocalSaving is reported as a
                // local failure.
                m_bsavingToCloud = false;
            }
        }

        public void Execute(UIApplication app)
        {
            var item = ExternalEventMgr.externalEventLogItem;
            var logSuccess = true;
            // The timers are stored in fields so the event handlers can start and record them
            // during SaveToCloud; both are disposed when Execute ends.
            using (m_savingToLocalTimer = new LogTimer(item))
            {
                using (m_savingTo360Timer = new LogTimer(item))
                {
                    // The cloud timer runs from here until the cloud saved-as event, while the
                    // local timer only starts in the saving-as handler.
                    m_savingTo360Timer.Start();
                    // Keeps a correlation id already on the shared log item, such as the one set
                    // by the worksharing handler, so both steps share one id; a new id is made
                    // only when none is present.
                    if (item.GetProperty<string>("skybase_correlation_id") == null)
                        item.SetCorrelationId(Guid.NewGuid().ToString());
                    item.AddIncludedFacet("skybase");
                    item.AddIncludedFacet("skyclient");
                    object[] parameters = CollaborationProgressDialog.Instance.ExternalEventMgr.GetParameters(ExternalEventTaskType.SaveProjectToA360);
                    try
                    {
                        // Expected slot layout: [0] the Document, [1] the string passed to
                        // SaveToCloud, [2] the IProject.
                        m_currDoc = (Document)parameters[0];
                        m_currPrj = (IProject)parameters[2];
                        // Failures while describing the model only turn off the final analytics
                        // post; the save still goes ahead.
                        try
                        {
                            CollaborateUtils.DocumentFileSize(m_currDoc);
                            item.SetProjectGuid(m_currPrj.Id.ToString());
                            item.SetNumberOfCollaborators(1);
                            item.SetNumberOfElements(CollaborateUtils.GetElementCount(m_currDoc));
                            item.SetContextJob("Initiate Collaboration", true);
                            item.SetApiCategory("Analytics", true);
                            item.SetModelSize(new FileInfo(m_currDoc.PathName).Length);
                        }
                        catch (Exception ex)
                        {
                            logSuccess = false;
                            CollaborateUtils.JournalCollaborationException("ExternalEventSaveProjectToA360.Execute", "Exception building LogItem : " + ex.GetType().ToString(), ex);
                        }

                        // The handlers must be attached before SaveToCloud, because the save-as
                        // events they track are raised while it runs.
                        m_currDoc.Application.DocumentSavingAs += savingAsToLocalHandler;
                        m_currDoc.Application.DocumentSavedAs += savedAsToLocalHandler;

                        CollaborateUtils.SaveToCloud(m_currDoc, (string)parameters[1], m_currPrj);
                        ProcessLocalSaving();
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a bad parameter cast, goes to the failure
                        // storyboard chosen by the last phase the handlers recorded.
                        ProcessError(ex);
                    }
                    finally
                    {
                        if (m_currDoc != null)
                        {
                            m_currDoc.Application.DocumentSavingAs -= savingAsToLocalHandler;
                            m_currDoc.Application.DocumentSavedAs -= savedAsToLocalHandler;
                        }
                        // Analytics are posted whether the save succeeded or failed, because the
                        // item's status is already "ok" or "ERROR" by this point.
                        if (logSuccess)
                        {
                            CollaborateUtils.LogAnalytics(item, true);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A missing local result is left silent. A failed local save shows an error. Success shows
        /// the uploaded message with the document and project names cut to 10+10 characters, plays
        /// Present_Results, and marks the log item "ok".
        /// </summary>
        private void ProcessLocalSaving()
        {
            if (!m_blocalSavingSucceeded.HasValue)
                return;
 
            if (!m_blocalSavingSucceeded.Value)
            {
                ProcessError();
                return;
            }

            string docTitle = TruncateName(m_currDoc.Title, 10, 10);
            string projName = TruncateName(m_currPrj.Name, 10, 10);
            CollaborationProgressDialog.Instance.Text2.Text = string.Format(CollaborateUIRes.ModuleUploadedYouCanNowCollab, docTitle, projName);
            var foo = (Storyboard)CollaborationProgressDialog.Instance.Resources["Present_Results"];
            foo.Begin();
            ExternalEventMgr.externalEventLogItem.SetStatus("ok", true);
        }

         
        /// <summary>
        /// The three overloads differ only in what they journal. The core overload picks the
        /// Failed_Cloud or Failed_Local storyboard and the caller name from m_bsavingToCloud, runs
        /// the journaling action, and sets the log status to "ERROR".
        /// </summary>
        private void ProcessError()
        {
            ProcessError(callersName => CollaborateUtils.JournalCollaborationStatus(callersName, "Saving Error"));
        }

        private void ProcessError(Exception ex)
        {
            ProcessError(callersName => CollaborateUtils.JournalCollaborationException(callersName, ex.GetType().Name+" : ", ex));
        }

        private void ProcessError(Action<string> action)
        {
            var name2 = m_bsavingToCloud ? "Failed_Cloud" : "Failed_Local";
            var foo = (Storyboard)CollaborationProgressDialog.Instance.Resources[name2];
            foo.Begin();
            var callerName = m_bsavingToCloud ? "ExternalEventSaveProjectToA360.Execute" : "ExternalEventSaveProjectToLocalCache.Execute";
            action(callerName);
            ExternalEventMgr.externalEventLogItem.SetStatus("ERROR", true);
        }
    }
}
