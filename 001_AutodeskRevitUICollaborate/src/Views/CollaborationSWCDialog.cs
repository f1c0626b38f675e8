/*
 * Shows a progress window for cloud model synchronization, saving to the cloud and conversion to
 * cloud worksharing, driven by Revit document events. register subscribes static handlers. The
 * synchronizing event picks a usage mode and starts an STA worker thread that builds the single
 * window and blocks in it until it closes. For each progress event, InitArgs runs on the caller's
 * thread to record the step, status and arguments, and UpdateProgress is then queued on the
 * window's dispatcher, where a step state machine moves bars and storyboards forward. Allowed task
 * dialogs raised meanwhile are suppressed and their text shown in the window, which closes itself
 * when the work ends or stays open with a close button after a failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Autodesk.UI.Windows;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI.Collaborate.Worksharing;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Collaborate.Views
{
    /// <summary>
    /// Interaction logic for CollaborationSWCDialog.xaml
    /// </summary>
    public partial class CollaborationSWCDialog : ChildWindow
    {
        /// <summary>
        /// The single window shared by all static handlers; assigned on the worker thread before
        /// m_event is set and cleared by the Closed handler or the close button, so null means
        /// there is no window to update.
        /// </summary>
        private static CollaborationSWCDialog m_instance = null;
        /// <summary>
        /// Handshake between the thread asking for the window and the worker thread; the worker
        /// sets it once m_instance exists, so CreateModelessWindowWorkerThread returns only after
        /// that.
        /// </summary>
        private static AutoResetEvent m_event = new AutoResetEvent(false);
        /// <summary>
        /// Result handed to OverrideResult for captured task dialogs, so they are answered without
        /// being shown.
        /// </summary>
        private const int IDCLOSE = 8;
        /// <summary>
        /// Share of the RL bar given to download; merging fills the rest. With a total of 200 and
        /// 100 finished the bar reads 0.25, and a merge progress of 0.4 then reads 0.5 + 0.4 × 0.5
        /// = 0.7.
        /// </summary>
        private const double RegenPercent = 0.5;

        /// <summary>
        /// Set per operation in handle_DocumentSynchronizingWithCentral; it decides which rows the
        /// constructor hides, the help topic, the close delay and whether Status_STC is filled.
        /// </summary>
        private enum DialogUsingMode { SaveToCloud, Converting, SWC};

        private bool? ModalDialogResult = null;

        /// <summary>
        /// Steps in the order they run; InitProgress compares their integer values, so the declared
        /// order must stay.
        /// </summary>
        private enum SWCStep { Start, STLBefore, RL, STC, STLAfter, End };

        /// <summary>
        /// Main window handle, disabled while this window is up and enabled again when it closes.
        /// </summary>
        IntPtr OwnerHandle = IntPtr.Zero;
        IntPtr Handle = IntPtr.Zero;

        /// <summary>
        /// Step the window is showing; changed only on the dispatcher thread.
        /// </summary>
        SWCStep m_curStep = SWCStep.Start;
        /// <summary>
        /// Step of the latest event, written by InitArgs on the event thread; a Handle method reads
        /// event data only while this equals its own step.
        /// </summary>
        SWCStep m_newStep = SWCStep.Start;

        /// <summary>
        /// Last RetryTimes seen from RL events; a larger value starts a new round and resets the
        /// bars.
        /// </summary>
        int m_retry;
        /// <summary>
        /// Running sum of FinishedSize across the events of one step, reset to zero when a step
        /// finishes or a retry begins.
        /// </summary>
        double m_finishedSize;
        /// <summary>
        /// Taken from the first event in a step that reports a nonzero TotalSize; while it is zero,
        /// size events are skipped.
        /// </summary>
        double m_totalSize;
        /// <summary>
        /// Set once RL reports merging; only then does UpdateRLOpenMergeProgress move the second
        /// half of the RL bar.
        /// </summary>
        bool m_regen;
        /// <summary>
        /// Set when a captured task dialog message is shown; keeps the window open with a close
        /// button and keeps Succeed false.
        /// </summary>
        bool m_hasMsg;
        bool m_failed;

        /// <summary>
        /// Arguments of the latest progress event, read by the Handle methods on the dispatcher
        /// thread; null after the final synchronized event.
        /// </summary>
        WorksharedOperationProgressChangedEventArgs m_args = null;

        /// <summary>
        /// One-shot timer started by CloseWindow; holding it in a field keeps it reachable until it
        /// fires.
        /// </summary>
        System.Threading.Timer m_closerTimer = null;
        WindowInteropHelper m_windowInteropHelper = null;
        /// <summary>
        /// Created in the Loaded handler and set in Closed; EnsureDialogClosed blocks on it, and
        /// while it is null no wait happens.
        /// </summary>
        AutoResetEvent m_close = null;

        /// <summary>
        /// Kept by register so the handlers can read the main window handle, write journal comments
        /// and add or remove the DialogBoxShowing handler.
        /// </summary>
        static UIControlledApplication sUIControlledApp = null;
        static RLOpenMergeProgressHandler sRLOpenMergeHandler = null;

        static DialogUsingMode sDlgUsingMode = DialogUsingMode.SaveToCloud;

        /// <summary>
        /// Task dialog ids captured while the window is open; any id not listed is left to show
        /// normally.
        /// </summary>
        static readonly HashSet<string> mAllowedTaskDialogId = new HashSet<string>
        {
            "TaskDialog_Operation_Could_Not_Be_Completed",
            "TaskDialog_Operate_Rollback_Incompatible_Model",
            "TaskDialog_Cloud_Model_Not_Found",
            "TaskDialog_Local_Model_Incompatible_With_Cloud_Model",
            "TaskDialog_Unauthorized_To_Access_Resource",
            "TaskDialog_Cannot_Access_Model",
            "TaskDialog_Unauthenticated_User",
            "TaskDialog_No_Autodesk_360_Connection",
            "TaskDialog_Cannot_Save_Local_File",
            "TaskDialog_Central_Model_Not_Found",
            "TaskDialog_Local_File_Incompatible_With_Central_Model",
            "TaskDialog_Cannot_Synchronize_Local_File_With_Central_Relinquish",
            "TaskDialog_Cannot_Synchronize_Local_File_with_Central",
            "TaskDialog_Cannot_Synchronize_with_the_Central_Model",
            "TaskDialog_Central_Model_Path_Invalid",
            "TaskDialog_Central_or_Local_File_Error",
            "TaskDialog_Changes_Not_Saved_to_Local_File",
            "TaskDialog_Conflict_Between_Local_And_Central_Models",
            "TaskDialog_File_Incompatibility_Issues",
            "TaskDialog_Found_Ghost_Slaves_After_Merge",
            "TaskDialog_Found_Ghost_Slaves_Before_Merge",
            "TaskDialog_Linked_File_Cannot_Be_Saved",
            "TaskDialog_Local_File_Incompatible_with_Central_Model",
            "TaskDialog_Local_File_Not_Synchronized",
            "TaskDialog_Local_File_Resides_in_Central_Model_Location",
            "TaskDialog_Workset_File_Already_Exists"
        };

        /// <summary>
        /// Hooks all handlers to the application; the merge progress handler forwards its values to
        /// UpdateRLOpenMergeProgress_static.
        /// </summary>
        internal static void register(UIControlledApplication revitApp)
        {
            sUIControlledApp = revitApp;
            revitApp.ControlledApplication.DocumentSynchronizingWithCentral += new EventHandler<Autodesk.Revit.DB.Events.DocumentSynchronizingWithCentralEventArgs>(handle_DocumentSynchronizingWithCentral);
            revitApp.ControlledApplication.WorksharedOperationProgressChanged += new EventHandler<Autodesk.Revit.DB.Events.WorksharedOperationProgressChangedEventArgs>(handle_DocumentSWCProgressChanged);
            revitApp.ControlledApplication.DocumentSynchronizedWithCentral += new EventHandler<Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs>(handle_DocumentSynchronizedWithCentral);
            revitApp.ControlledApplication.DocumentClosing += new EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs>(handle_DocumentClosing);
            sRLOpenMergeHandler = new RLOpenMergeProgressHandler(revitApp.ControlledApplication, UpdateRLOpenMergeProgress_static);
        }

        /// <summary>
        /// Acts only on cloud models. A model with EnableCloudWorksharing set is Converting
        /// whatever IsWorkshared says; otherwise a workshared model is SWC and a non-workshared one
        /// SaveToCloud.
        /// </summary>
        private static void handle_DocumentSynchronizingWithCentral(object sender, Autodesk.Revit.DB.Events.DocumentSynchronizingWithCentralEventArgs args)
        {
            if (args.Document.IsModelInCloud)
            {
                if (args.Options.EnableCloudWorksharing)
                {
                    sDlgUsingMode = DialogUsingMode.Converting;
                }
                else
                {
                    sDlgUsingMode = args.Document.IsWorkshared ? DialogUsingMode.SWC : DialogUsingMode.SaveToCloud;
                }


                // Blocks until the window exists, so the progress events that follow find
                // m_instance set.
                ShowProgress();
                // Subscribed per operation and removed when synchronization finishes, so dialogs
                // are captured only during a cloud synchronization.
                sUIControlledApp.DialogBoxShowing += new EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs>(handle_DialogBoxShowing);
          }
        }

        /// <summary>
        /// Progress events arrive for any document; UpdateProgress ignores them while no window is
        /// open.
        /// </summary>
        private static void handle_DocumentSWCProgressChanged(object sender, Autodesk.Revit.DB.Events.WorksharedOperationProgressChangedEventArgs args)
        {
            UpdateProgress(args);
        }

        private static void handle_DocumentSynchronizedWithCentral (object sender, Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs args)
        {
            if (args.Document.IsModelInCloud)
            {
                // The final event moves the state machine to End, which closes the window or shows
                // the close button.
                UpdateProgress(args);
                // A new delegate for the same static method compares equal, so this removes the
                // handler added at the start.
                sUIControlledApp.DialogBoxShowing -= new EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs>(handle_DialogBoxShowing);
            }
        }

        private static void handle_DialogBoxShowing(object sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs args)
        {
            if (args is TaskDialogShowingEventArgs)
            {
                var taskDlg = args as TaskDialogShowingEventArgs;
                // Only dialog ids in the allow-list are captured, and only while the window is
                // there to show them. Any other dialog is shown by Revit as usual.
                if (m_instance != null && mAllowedTaskDialogId.Contains(taskDlg.DialogId))
                {
                    UpdateErrorMessage(taskDlg.Message);
                    taskDlg.OverrideResult(IDCLOSE);
                }
            }
        }

        /// <summary>
        /// Closing a cloud document while the window is open blocks here until the window has
        /// closed.
        /// </summary>
        private static void handle_DocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            if (args.Document.IsModelInCloud)
            {
                if (m_instance != null)
                {
                    m_instance.EnsureDialogClosed();
                }
            }
        }

        /// <summary>
        /// A second call while a window is open does nothing, so one window serves one operation.
        /// </summary>
        private static void ShowProgress()
        {
            if (m_instance == null)
            {
                CreateModelessWindowWorkerThread();
            }
        }

        /// <summary>
        /// Runs on the thread raising the event. It records the event, queues the visual update,
        /// and blocks until the window closes if the operation already looks successful.
        /// </summary>
        private static void UpdateProgress(Autodesk.Revit.DB.Events.RevitAPIEventArgs args)
        {
            if (m_instance != null)
            {
                // Keeps the main window disabled while the progress window is up.
                NativeMethods.EnableWindow(m_instance.OwnerHandle, false);

                // Done here rather than in the queued action, so Succeed below sees this event's
                // step and status.
                m_instance.InitArgs(args);

                m_instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    m_instance.UpdateProgress();
                }));

                // Succeed reads the state set by InitArgs, not what the queued update has shown;
                // the repeated null checks cover the Closed handler clearing m_instance on the
                // window thread meanwhile.
                if (m_instance != null && m_instance.Succeed())
                {
                    if (m_instance != null)
                    {
                        m_instance.EnsureDialogClosed();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for merge progress, without step bookkeeping; the value only shows while RL
        /// is merging.
        /// </summary>
        private static void UpdateRLOpenMergeProgress_static(double progress)
        {
            if (m_instance != null)
            {
                NativeMethods.EnableWindow(m_instance.OwnerHandle, false);

                m_instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    m_instance.UpdateRLOpenMergeProgress(progress);
                }));
            }
        }

        /// <summary>
        /// Called only after handle_DialogBoxShowing has checked m_instance; the text is set on the
        /// window thread.
        /// </summary>
        private static void UpdateErrorMessage(string msg)
        {
            m_instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                m_instance.ShowErrorMessage(msg);
            }));
        }

        /// <summary>
        /// Blocks the caller until the Closed handler sets m_close; returns at once if the window
        /// has not loaded yet or has already closed.
        /// </summary>
        private void EnsureDialogClosed()
        {
            if (m_close != null)
            {
                m_close.WaitOne();
            }
        }

        /// <summary>
        /// Maps the event type to a step. Save-to-local events give STLBefore or STLAfter according
        /// to BeforeSaveToCentral, reload events give RL, save-to-central events give STC and the
        /// final synchronized event gives End. Any status other than Succeeded sets m_failed, and
        /// other event types change nothing.
        /// </summary>
        private void InitArgs(Autodesk.Revit.DB.Events.RevitAPIEventArgs args)
        {
            if (args is DocumentSaveToLocalProgressChangedEventArgs)
            {
                var e = args as DocumentSaveToLocalProgressChangedEventArgs;
                m_failed = e.Status != RevitAPIEventStatus.Succeeded;
                m_args = new DocumentSaveToLocalProgressChangedEventArgs(e);

                if (e.BeforeSaveToCentral)
                {
                    m_newStep = SWCStep.STLBefore;
                }
                else
                {
                    m_newStep = SWCStep.STLAfter;
                }
            }
            else if (args is DocumentReloadLatestProgressChangedEventArgs)
            {
                var e = args as DocumentReloadLatestProgressChangedEventArgs;
                m_failed = e.Status != RevitAPIEventStatus.Succeeded;
                m_args = new DocumentReloadLatestProgressChangedEventArgs(e);

                m_newStep = SWCStep.RL;
            }
            else if (args is DocumentSaveToCentralProgressChangedEventArgs)
            {
                var e = args as DocumentSaveToCentralProgressChangedEventArgs;
                m_failed = e.Status != RevitAPIEventStatus.Succeeded;
                m_args = new DocumentSaveToCentralProgressChangedEventArgs(e);

                m_newStep = SWCStep.STC;
            }
            else if (args is DocumentSynchronizedWithCentralEventArgs)
            {
                var e = args as DocumentSynchronizedWithCentralEventArgs;
                m_failed = e.Status != RevitAPIEventStatus.Succeeded;
                // The final event carries no progress data; UpdateProgress has no case for End, so
                // m_args is not read then.
                m_args = null;
                m_newStep = SWCStep.End;
            }
        }

        /// <summary>
        /// True when nothing failed or was reported and either the operation reached End or the
        /// STLAfter save has finished; a true result makes the event thread wait for the window to
        /// close.
        /// </summary>
        private bool Succeed()
        {
            if (m_failed == false && m_hasMsg == false)
            {
                if (m_curStep == SWCStep.End || m_newStep == SWCStep.End)
                {
                    return true;
                }
                else if (m_curStep == SWCStep.STLAfter && m_newStep == SWCStep.STLAfter)
                {
                    var e = m_args as DocumentSaveToLocalProgressChangedEventArgs;
                    return e.SaveToLocalFinished;
                }
            }
            return false;
        }

        /// <summary>
        /// Used for the first event. It marks every step before m_newStep as finished, so the
        /// window can join an operation part way through; if the first event is STC, the STLBefore
        /// and RL bars are filled and STC starts spinning.
        /// </summary>
        private void InitProgress()
	    {
            if(m_newStep == SWCStep.End && m_failed)
            {
                //Failed on save to local before sync to central
                ((Storyboard)Resources["Failed_STLBefore"]).Begin();
                // As in each Handle failure path, ShowCloseButton and CloseWindow, Owner is set
                // back to the main window handle.
                m_windowInteropHelper.Owner = OwnerHandle;
            }
            else
            {
                // This relies on the enum order: an RL event passes only the first test, and an
                // STC or later event passes both.
                if ((int)m_newStep > (int)SWCStep.STLBefore)
                {
                    ((Storyboard)Resources["Fin_STLBefore"]).Begin();
                    ((Storyboard)Resources["Spin_RL"]).Begin();
                    Prog_STLBefore.Value = 1;
                }
                if ((int)m_newStep > (int)SWCStep.RL)
                {
                    ((Storyboard)Resources["Fin_RL"]).Begin();
                    ((Storyboard)Resources["Spin_STC"]).Begin();
                    Prog_RL.Value = 1;
                }
            }

            // Later events go to the Handle method for this step; after End no Handle method runs.
            m_curStep = m_newStep;
        }

        /// <summary>
        /// Runs on the window thread for each queued event and dispatches on the shown step, not
        /// the event's step; a Handle method moves m_curStep forward once its step reports
        /// finished.
        /// </summary>
        private void UpdateProgress ()
        {
            try
            {
                // End has no case, so events after End reach only the finally block.
                switch(m_curStep)
                {
                    case SWCStep.Start:
                        InitProgress();
                        break;
                    case SWCStep.STLBefore:
                        HandleSTLBefore();
                        break;
                    case SWCStep.RL:
                        HandleRL();
                        break;
                    case SWCStep.STC:
                        HandleSTC();
                        break;
                    case SWCStep.STLAfter:
                        HandleSTLAfter();
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions are only traced, so the finally block still settles the window state.
                Trace.WriteLine(e.Message);
            }
            finally
            {
                // If the operation ended while the window still shows an earlier step, the
                // mismatch is journaled and the window jumps to End, so it does not stay open
                // waiting.
                if (m_newStep == SWCStep.End && m_curStep != SWCStep.End)
                {
                    if (sUIControlledApp != null && sUIControlledApp.ControlledApplication != null)
                    {
                        sUIControlledApp.ControlledApplication.WriteJournalComment(String.Format("Error happened in above code logic, 'Synchronizing with central' operation is finished, but SWC progress dialog's current step is {0}.", m_curStep.ToString()), true);
                    }
                    m_curStep = SWCStep.End;
                }

                if (m_curStep == SWCStep.End)
                {
                    // With a failure or a captured message the window stays open for the user;
                    // otherwise it closes by itself.
                    if (m_hasMsg || m_failed)
                    {
                        // Progress window will be close after two seconds if journal script is running,
                        // then error message will be hard to view and maintance by user.
                        m_instance.ShowCloseButton();

                        if (sDlgUsingMode != DialogUsingMode.SWC)
                        {
                            this.SyncToCentral.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }
                    else
                    {
                        m_instance.CloseWindow();
                    }
                }
            } // finally

        } // void UpdateProgress ()

        /// <summary>
        /// Leaves the window open; in this case only the close button handler ends it.
        /// </summary>
        private void ShowCloseButton()
        {
            ((Storyboard)Resources["Show_Close"]).Begin();
            m_windowInteropHelper.Owner = OwnerHandle;
        }

        /// <summary>
        /// Fills the upper half of the RL bar and is ignored before RL reports merging or once the
        /// step has moved on; a progress of 0.6 gives 0.5 + 0.3 = 0.8.
        /// </summary>
        private void UpdateRLOpenMergeProgress (double progress)
        {
            if (m_curStep == SWCStep.RL && m_regen)
            {
                Prog_RL.Value = RegenPercent + progress * RegenPercent;
            }
        }

        /// <summary>
        /// m_hasMsg later keeps the window open and makes Succeed return false.
        /// </summary>
        private void ShowErrorMessage(string msg)
        {
            FailDetailMsg.Text = msg;
            m_hasMsg = true;
        }

        /// <summary>
        /// A failure stops the window at End with the STLBefore failure animation. Otherwise the
        /// bar follows FinishedStreams over TotalStreams, and finishing moves on to RL.
        /// </summary>
        private void HandleSTLBefore ()
        {
            if (m_failed)
            {
                ((Storyboard)Resources["Failed_STLBefore"]).Begin();
                m_curStep = SWCStep.End;
                m_windowInteropHelper.Owner = OwnerHandle;
                return;
            }

            if (m_newStep == SWCStep.STLBefore)
            {
                var e = m_args as DocumentSaveToLocalProgressChangedEventArgs;
                // Three of 12 streams gives 0.25; a TotalStreams of zero gives 0 instead of
                // dividing by zero.
                Prog_STLBefore.Value = e.TotalStreams == 0 ? 0 : e.FinishedStreams / (double)e.TotalStreams;

                if (e.SaveToLocalFinished)
                {
                    ((Storyboard)Resources["Fin_STLBefore"]).Begin();
                    ((Storyboard)Resources["Spin_RL"]).Begin();
                    Prog_STLBefore.Value = 1;
                    m_curStep = SWCStep.RL;
                }
            }
        }

        /// <summary>
        /// Same as HandleSTLBefore for the save after STC; finishing it ends the operation in the
        /// window.
        /// </summary>
        private void HandleSTLAfter ()
        {
            if (m_failed)
            {
                ((Storyboard)Resources["Failed_STLAfter"]).Begin();
                m_curStep = SWCStep.End;
                m_windowInteropHelper.Owner = OwnerHandle;
                return;
            }

            if (m_newStep == SWCStep.STLAfter)
            {
                var e = m_args as DocumentSaveToLocalProgressChangedEventArgs;
                Prog_STLAfter.Value = e.TotalStreams == 0 ? 0 : e.FinishedStreams / (double)e.TotalStreams;

                if (e.SaveToLocalFinished)
                {
                    ((Storyboard)Resources["Fin_STLAfter"]).Begin();
                    Prog_STLAfter.Value = 100;
                    m_curStep = SWCStep.End;
                }
            }
        }

        /// <summary>
        /// Handles retries, merge status and download progress for RL; finishing clears the size
        /// counters for STC and starts its animation.
        /// </summary>
        private void HandleRL()
        {
            if (m_failed)
            {
                ((Storyboard)Resources["Failed_RL"]).Begin();
                m_curStep = SWCStep.End;
                m_windowInteropHelper.Owner = OwnerHandle;
                return;
                
            }

            if (m_newStep == SWCStep.RL)
            {
                var e = m_args as DocumentReloadLatestProgressChangedEventArgs;

                // A RetryTimes higher than the last one seen starts a new round, so the RL and STC
                // bars and the size counters restart and the label shows the round number;
                // RetryTimes 1 after 0 shows x2.
                if (e.RetryTimes > m_retry)
                {
                    ((Storyboard)Resources["Rollback_STC"]).Begin();
                    Prog_RL.Value = 0;
                    Prog_STC.Value = 0;
                    m_finishedSize = m_totalSize = 0;
                    m_retry = e.RetryTimes;
                    Retry.Text = "x" + (e.RetryTimes + 1).ToString();
                }

                if (e.ReloadLatestFinished == false)
                {
                    // While merging, the bar is left to UpdateRLOpenMergeProgress and only the
                    // status text changes here.
                    if (e.IsMerging)
                    {
                        m_regen = true;
                        Status_RL.Text = ((string)Resources["Status_Regen"]);
                    }
                    else
                    {
                        // Until some event reports a nonzero TotalSize, events are dropped, which
                        // also keeps the division below from using zero.
                        if (m_totalSize == 0)
                        {
                            if (e.TotalSize != 0)
                            {
                                m_totalSize = e.TotalSize;
                            }
                            else
                            {
                                return;
                            }
                        }

                        // FinishedSize is added as an increment and capped at the total, so the
                        // remaining size never goes negative; a total of 1000 with events of 400
                        // and 700 gives 1000, shown as 0.5 on the bar.
                        m_finishedSize += e.FinishedSize;
                        m_finishedSize = m_finishedSize > m_totalSize ? m_totalSize : m_finishedSize;

                        Status_RL.Text = string.Format((string)Resources["Status_RL_Format"], FormatUnit(e.Speed), FormatUnit(m_totalSize - m_finishedSize));
                        Prog_RL.Value = m_finishedSize / m_totalSize * RegenPercent;
                    }
                }
                else
                {
                    ((Storyboard)Resources["Fin_RL"]).Begin();
                    ((Storyboard)Resources["Spin_STC"]).Begin();
                    Prog_RL.Value = 1;
                    m_finishedSize = m_totalSize = 0;
                    m_curStep = SWCStep.STC;
                    m_regen = false;
                }
            }
        }

        /// <summary>
        /// A failure caused by conflicts sends the window back to RL to wait for the retry, and any
        /// other failure stops at End. Otherwise the bar follows the summed FinishedSize, and
        /// finishing moves on to STLAfter.
        /// </summary>
        private void HandleSTC()
        {
            if (m_failed)
            {
                // m_args may hold no save-to-central data at this point, so the cast result is
                // checked for null.
                var e = m_args as DocumentSaveToCentralProgressChangedEventArgs;
                if (e != null && e.FailureDueToConflicts)
                {
                    ((Storyboard)Resources["Retry_STC"]).Begin();
                    m_curStep = SWCStep.RL;
                }
                else
                {
                    ((Storyboard)Resources["Failed_STC"]).Begin();
                    m_curStep = SWCStep.End;
                    m_windowInteropHelper.Owner = OwnerHandle;
                }
                

                return;
            }
            if (m_newStep == SWCStep.STC)
            {
                var e = m_args as DocumentSaveToCentralProgressChangedEventArgs;
                if (e.SaveToCentralFinished == false)
                {
                    if (m_totalSize == 0)
                    {
                        if (e.TotalSize != 0)
                        {
                            m_totalSize = e.TotalSize;
                        }
                        else
                        {
                            return;
                        }
                    }

                    // A total of 4096 with events of 1024 and 1024 gives 2048, so the bar reads
                    // 0.5 and 2.0KB remains.
                    m_finishedSize += e.FinishedSize;

                    // In Converting mode the constructor blanked Status_STC, and it stays blank.
                    if (sDlgUsingMode != DialogUsingMode.Converting)
                    {
                        Status_STC.Text = String.Format((string)Resources["Status_STC_Format"], FormatUnit(e.Speed), FormatUnit(m_totalSize - m_finishedSize));
                    }
                    Prog_STC.Value = m_finishedSize / m_totalSize;
                }
                else
                {
                    ((Storyboard)Resources["Fin_STC"]).Begin();
                    ((Storyboard)Resources["Spin_STLAfter"]).Begin();
                    Prog_STC.Value = 1;
                    m_finishedSize = m_totalSize = 0;
                    m_curStep = SWCStep.STLAfter;
                }
            }
        }

        /// <summary>
        /// Divides by 1024 while the value exceeds 1024, up to GB; 3,500,000 becomes 3.3MB, and
        /// exactly 1024 stays 1024.0Byte because the test is strict.
        /// </summary>
        private String FormatUnit(double num)
        {
            string unit = "Byte";
            if (num > 1024)
            {
                num /= 1024;
                unit = "KB";
            }
            if (num > 1024)
            {
                num /= 1024;
                unit = "MB";
            }
            if (num > 1024)
            {
                num /= 1024;
                unit = "GB";
            }

            // To show download speed and remaining size
            return String.Format("{0:0.0}{1}", num, unit);
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            e.Handled = this.OnContextHelp();
        }

        /// <summary>
        /// Picks the help topic by mode and always reports the request as handled, even when no
        /// topic was launched.
        /// </summary>
        protected override bool OnContextHelp()
        {
            ContextualHelp contextualHelp = null;
            if (sDlgUsingMode == DialogUsingMode.SWC)
            {
                contextualHelp = new ContextualHelp(ContextualHelpType.Url,
                    "HID_C4R_TROUBLESHOOTING_SWC");
            }
            else if (sDlgUsingMode == DialogUsingMode.SaveToCloud)
            {
                contextualHelp = new ContextualHelp(ContextualHelpType.Url,
                    "HID_SINGLEUSER_TROUBLESHOOTING_STC");
            }
            else if (sDlgUsingMode == DialogUsingMode.Converting)
            {
                contextualHelp = new ContextualHelp(ContextualHelpType.Url,
                    "HID_ENABLEWORKSHARING_TROUBLESHOOTING_STC");
            }

            if (contextualHelp != null)
            {
                contextualHelp.Launch();
            }

            return true;
        }

        /// <summary>
        /// Starts a one-shot timer with period 0 that closes the window, after 2 seconds normally
        /// and at once in Converting mode or during journal replay.
        /// </summary>
        internal void CloseWindow()
        {
            m_windowInteropHelper.Owner = OwnerHandle;
            int delay = 2000; // 2s
            if (sDlgUsingMode == DialogUsingMode.Converting || BrowserUtility.IsJournalReplaying())
            {
                // In Enable Worksharing or journal replaying case, close progress dialog immediately.
                delay = 0;
            }
            m_closerTimer = new System.Threading.Timer(new TimerCallback(timer_Elapsed), null, delay, 0);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the close is queued to the window's dispatcher;
        /// m_instance may already be null if the user closed the window.
        /// </summary>
        internal void timer_Elapsed(object sender)
        {
            if (m_instance != null)
            {
                m_instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Close will post a quit message to the modeless dialog owner's thread and close the dialog.
                    // So the ShowAndWait call in the thread worker will return and the thread will end.
                    m_instance.Close();
                }));
            }
        }

        /// <summary>
        /// Create a new instance of the CollaborationSWCDialog class.
        /// </summary>
        CollaborationSWCDialog(SWCStep step, IntPtr pOwner)
        {
            // Hides the rows a mode does not use and sets that mode's texts; SWC mode keeps the
            // layout from the markup apart from the title.
            InitializeComponent();

            if (sDlgUsingMode == DialogUsingMode.SaveToCloud)
            {
                this.Title = CollaborateUIRes.SaveToCloudProgressWindowTitle;
                this.ProgressText.Visibility = System.Windows.Visibility.Hidden;
                this.SaveToLocal.Visibility = System.Windows.Visibility.Hidden;
                this.ReloadLatest.Visibility = System.Windows.Visibility.Hidden;
                this.SaveToLocal2.Visibility = System.Windows.Visibility.Hidden;
                this.Step3.Text = CollaborateUIRes.SaveToCloudStep;
                this.Step3.ToolTip = CollaborateUIRes.SaveToCloudStep;
                this.success_msg.Text = CollaborateUIRes.SaveToCloudSuccessMessage;
                this.fail_msg.Text = CollaborateUIRes.SaveToCloudFailureMessage;
                this.HelpHyperLinkRun.Text = CollaborateUIRes.SaveToCloudTroubleShootingHelpMessage;
            }
            else if (sDlgUsingMode == DialogUsingMode.Converting)
            {
                this.Title = CollaborateUIRes.EnableWorksharingTitle;
                this.ProgressText.Visibility = System.Windows.Visibility.Hidden;
                this.SaveToLocal.Visibility = System.Windows.Visibility.Hidden;
                this.ReloadLatest.Visibility = System.Windows.Visibility.Hidden;
                this.SaveToLocal2.Visibility = System.Windows.Visibility.Hidden;
                this.Status_STC.Visibility = System.Windows.Visibility.Visible;
                this.Status_STC.Text = string.Empty;
                this.Step3.Text = CollaborateUIRes.EnableWorksharingStep;
                this.Step3.ToolTip = string.Empty;
                this.success_msg.Text = CollaborateUIRes.EnableWorksharingSuccessMessage;
                this.fail_msg.Text = CollaborateUIRes.EnableWorksharingFailureMessage;
                this.HelpHyperLinkRun.Text = CollaborateUIRes.EnableWorksharingTroubleShootingHelpMessage;
            }
            else if (sDlgUsingMode == DialogUsingMode.SWC)
            {
                this.Title = CollaborateUIRes.SWCWindowTitle;
            }

            // EnsureHandle creates the native window before it is shown, so Handle is valid for
            // the calls below and for the closing handlers.
            OwnerHandle = pOwner;
            m_windowInteropHelper = new WindowInteropHelper(this);
            m_windowInteropHelper.Owner = OwnerHandle;
            Handle = m_windowInteropHelper.EnsureHandle();

            NativeMethods.EnableWindow(Handle, true);
            NativeMethods.SetForegroundWindow(Handle);
            ShowInTaskbar = false;
            ((Storyboard)Resources["Setup"]).Begin();

            // Resets all progress state; the window starts at Start, so the first event goes
            // through InitProgress.
            m_curStep = step;
            m_retry = 0;
            m_finishedSize = m_totalSize = 0;
            m_failed = m_hasMsg = m_regen = false;
        }

        /// <summary>
        /// Disables the main window and blocks this worker thread in ShowAndWait until the window
        /// closes.
        /// </summary>
        private bool? ShowModelessDialog()
        {
            NativeMethods.EnableWindow(OwnerHandle, false);
            var helper = new ShowAndWaitHelper(this);
            helper.ShowAndWait();
            return ModalDialogResult;
        }

        /// <summary>
        /// Called on the thread raising the synchronizing event. The worker is an STA thread, as
        /// WPF windows require, and a background thread, so it does not keep the process alive.
        /// </summary>
        public static void CreateModelessWindowWorkerThread()
        {
            IntPtr ownerHandle = sUIControlledApp.MainWindowHandle;
            var thread = new Thread(WindowWorkerThread);
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            // The caller's UI culture goes to the worker, so resource texts there resolve for the
            // same culture as on the calling thread.
            thread.Start(new SWCInfo(Thread.CurrentThread.CurrentUICulture, ownerHandle));

            // Wait until the progress window has been created before returning.
            m_event.WaitOne();
        }

        /// <summary>
        /// Runs on the new STA thread. m_instance is assigned before m_event is set, so the waiting
        /// caller sees it, and the thread ends when ShowModelessDialog returns.
        /// </summary>
        private static void WindowWorkerThread(object arg)
        {
            SWCInfo info = arg as SWCInfo;

            Thread.CurrentThread.CurrentUICulture = info.m_cultureInfo;

            m_instance = new CollaborationSWCDialog(SWCStep.Start, info.m_ownerHandle);
            m_event.Set();
            m_instance.ShowModelessDialog();
        }

        private void CollaborationSWCDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // remove the system menu.
            IntPtr hwnd = m_windowInteropHelper.Handle;
            // Clearing WS_SYSMENU removes the title-bar system menu; m_close is created after
            // this, so EnsureDialogClosed waits only once the window has loaded.
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_STYLE,
                NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE) & ~NativeMethods.WS_SYSMENU);

            m_close = new AutoResetEvent (false);
        }

        private void CollaborationSWCDialog_Closing(object sender, CancelEventArgs e)
        {
            // Enables the main window again before this window goes away.
            NativeMethods.EnableWindow(Handle, false);
            NativeMethods.EnableWindow(OwnerHandle, true);
        }

        private void CollaborationSWCDialog_Closed(object sender, EventArgs e)
        {
            // Releases the one thread blocked in EnsureDialogClosed, then clears the fields so
            // static handlers and later waits skip this window.
            m_close.Set();
            m_close = null;
            m_instance = null;
        }

        private void CollaborationSWCDialog_CloseButtonClicked(object sender, RoutedEventArgs e)
        {
            NativeMethods.EnableWindow(Handle, false);
            NativeMethods.EnableWindow(OwnerHandle, true);
            // Closing ends the worker thread's wait; the Closed handler sets m_close and clears
            // m_instance, so later static calls skip this window.
            if (m_instance != null)
            {
                m_instance.Close();
                m_instance = null;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key, so it is checked through SystemKey and swallowed;
            // the window closes only through its own close paths.
            if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4)
            {
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }
    } // class CollaborationSWCDialog
} // namespace Autodesk.Revit.UI.Collaborate.Views
