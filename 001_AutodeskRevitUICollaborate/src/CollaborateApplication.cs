using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Commands;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.Attributes;
using System.Diagnostics;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;
using System.Windows;
using Autodesk.Gateway.Client.Notification.Requests;
using Autodesk.Revit.CloudWorksharing.DocumentManagement;
using Autodesk.Revit.CloudWorksharing.Shared;
using Autodesk.Revit.UI.Collaborate.WorksharingActivities;
using Autodesk.Revit.UI.Collaborate.Worksharing;

namespace Autodesk.Revit.UI.Collaborate
{
   /// <summary>
   /// This external application adds the Collaborate all in one UI to Revit.  This is
   /// the front end to several collaboration commands which can be called via command id.
   /// 
   /// An arbitrary command called SaveLocalFile is also available to the API that saves
   /// the local model file if it is available (and deletes from cache if opened from 
   /// workset).
   /// </summary>
   [Transaction(TransactionMode.Manual)]
   [Regeneration(RegenerationOption.Manual)]
   [Journaling(JournalingMode.UsingCommandData)]
   class CollaborateApplication : IExternalApplication
   {
      public Result OnStartup(UIControlledApplication revitApp)
      {
         // Show a dialog to the user if an update is available or required.  If an 
         // update is required the Collaborate UI won't load.
         UpdateStatus updateStatus = UpdateManager.checkForUpdates();
         // Returning Failed here skips all event and command registration below, so no
         // collaboration command is bound this session.
         if (updateStatus == UpdateStatus.UpdateRequired)
         {
            // We should have already shown a dialog to the user; this is just in case they
            // dismissed it too quickly
            return Result.Failed;
         }
         else if (updateStatus == UpdateStatus.InstallingUpdate)
         {
            // PostCommand only queues the exit, so startup still returns Succeeded. The process is
            // launched before Revit closes.
            revitApp.getUIApplication().PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit));
            Process.Start("adsk.adappmgr://cmd=showclient&upi=PLC0000022~2015~{1FC805DE-8AF8-4E40-9D1E-DC9881371BA7}~1.0.0.0");
            return Result.Succeeded;
         }

         // Turn on cloud collaboration
         DebugModeInterface.turnOnEnableCloudCollaboration();

         // add event handler
         revitApp.ViewActivated += new EventHandler<ViewActivatedEventArgs>(revitApp_ViewActivated);

         // Observers of the host's open, sync and cloud browsing events; the notification set-up
         // runs once the host is idle.
         CloudResourceNavigationObserver.registerSingleton(revitApp);
         RegisterProgressDialogs(revitApp);
         ExternalEvent.Create(new ExternalEventFinishInitNotificationHandler { collabApp = this }).Raise();

         // Register commands with Revit, ensuring their UI will update when necessary
         return RegisterRevitCommandHandlers(revitApp);
      }

      /// <summary>
      /// The open and sync-with-central progress dialogs follow the host's open and sync events.
      /// Dialogs that can't be set up are journaled and leave the rest of the add-in working.
      /// </summary>
      private static void RegisterProgressDialogs(UIControlledApplication revitApp)
      {
         try
         {
            // Called through lambdas, so a window library that can't load fails inside this try.
            new Action(() => Views.CollaborationSWCDialog.register(revitApp))();
            new Action(() => OpenModelObserver.registerSingleton(revitApp))();
         }
         catch (Exception ex)
         {
            CollaborateUtils.JournalCollaborationException("CollaborateApplication.OnStartup", "progress dialogs not set up: ", ex);
         }
      }

      void revitApp_ViewActivated(object sender, ViewActivatedEventArgs e)
      {
         // The activated view's document is passed to both registrations below. They run again on
         // every view activation.
         Document document = e.Document;
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "revitApp_ViewActivated", "no UIApplication is available");
            return;
         }

         CollaborateDBApplication.ManageA360ResourceServerRegistration(uiApp.Application, document);

         // Resource server registration runs on the database side first, then on the UI side.
         A360ExternalResources.A360ResourceUIServer.ManageRegistration(uiApp as UIApplication);
      }

      public Result OnShutdown(UIControlledApplication revitApp)
      {
         // A new delegate over the same method and target compares equal to the one added at
         // startup, so this removes that subscription.
         revitApp.ViewActivated -= new EventHandler<ViewActivatedEventArgs>(revitApp_ViewActivated);

         return Result.Succeeded;
      }

      /// <summary>
      /// Register the handlers in the Revit API for the commands used in the collaborate UI.
      /// </summary>
      public Result RegisterRevitCommandHandlers(UIControlledApplication revitApp)
      {
         // This runs in response to the IncompatibleCloudShared event when a collaboration command should be blocked
         revitApp.ControlledApplication.CloudSharedLocalIncompatibleHandler += new EventHandler<CloudSharedLocalIncompatibleEventArgs>(collaborateHandler_CloudSharedLocalIncompatible);

         // Bind our execute functions to the command ids that Revit will call
         RevitCommandId collaborateCmdId = RevitCommandId.LookupCommandId("ID_COLLABORATE");
         AddInCommandBinding bindingCollaborateCmd = revitApp.CreateAddInCommandBinding(collaborateCmdId);
         bindingCollaborateCmd.Executed += new EventHandler<ExecutedEventArgs>(bindingCollaborateCmd_Executed);
         bindingCollaborateCmd.CanExecute += new EventHandler<CanExecuteEventArgs>(bindingCollaborateCmd_CanExecute);

         RevitCommandId collaborate360CmdId = RevitCommandId.LookupCommandId("ID_COLLABORATE_360");
         AddInCommandBinding bindingCollaborate360Cmd = revitApp.CreateAddInCommandBinding(collaborate360CmdId);
         bindingCollaborate360Cmd.Executed += new EventHandler<ExecutedEventArgs>(bindingCollaborate360Cmd_Executed);
         bindingCollaborate360Cmd.CanExecute += new EventHandler<CanExecuteEventArgs>(bindingCollaborate360Cmd_CanExecute);

         // If the debug setting to keep the Team button is specified, bind it
         if (DebugModeInterface.getKeepTeamButton())
         {
            RevitCommandId teamCmdId = RevitCommandId.LookupCommandId("ID_TEAM");
            AddInCommandBinding bindingTeamCmd = revitApp.CreateAddInCommandBinding(teamCmdId);
            bindingTeamCmd.Executed += new EventHandler<ExecutedEventArgs>(bindingTeamCmd_Executed);
            bindingTeamCmd.CanExecute += new EventHandler<CanExecuteEventArgs>(bindingTeamCmd_CanExecute);
         }

         return Result.Succeeded;
      }

      /// <summary>
      /// This function is run when Revit throws an event that a collaboration command should be blocked.
      /// Our handler give the user two options to continue: Close and Relinquish, or Close and Restore.
      /// </summary>
      private void collaborateHandler_CloudSharedLocalIncompatible(object sender, CloudSharedLocalIncompatibleEventArgs e)
      {
         // Only a LocalIncompleteOperation reason selects the restore dialogs. Every other reason
         // shows the relinquish dialogs.
         bool canRestoreBackup = (e.OperationReason == IncompatibleOperationReason.LocalIncompleteOperation);

         // We need to determine which of four general messages to display to the user
         switch (e.Operation)
         {
            case IncompatibleOperation.RelinquishModelOnOpen:
            {
               TaskDialogResult response = canRestoreBackup ? TaskDialogUtils.showOpenRestoreDialog(e.CloudModelName) : TaskDialogUtils.showOpenRelinquishDialog(e.CloudModelName);
               switch (response)
               {
                  // Both open dialogs must keep the same link order: CommandLink1 relinquishes and
                  // CommandLink2 restores. Any other result, including dismissing the dialog,
                  // cancels.
                  case TaskDialogResult.CommandLink1:
                  e.OperationChoice = IncompatibleOperationChoice.CloseAndRelinquish;
                  break;
                  case TaskDialogResult.CommandLink2:
                  e.OperationChoice = IncompatibleOperationChoice.CloseAndRestore;
                  break;
                  default:
                  e.OperationChoice = IncompatibleOperationChoice.Cancel;
                  break;
               }
               break;
            }

            case IncompatibleOperation.RelinquishModelOnClose:
            {
               TaskDialogResult response = canRestoreBackup ? TaskDialogUtils.showCloseRestoreDialog(e.CloudModelName) : TaskDialogUtils.showCloseRelinquishDialog(e.CloudModelName);
               switch (response)
               {
                  // On close the choices save before relinquishing or restoring, where the open
                  // case closes instead. Any unmatched dialog result cancels.
                  case TaskDialogResult.CommandLink1:
                  e.OperationChoice = IncompatibleOperationChoice.SaveAndRelinquish;
                  break;
                  case TaskDialogResult.CommandLink2:
                  e.OperationChoice = IncompatibleOperationChoice.SaveAndRestore;
                  break;
                  default:
                  e.OperationChoice = IncompatibleOperationChoice.Cancel;
                  break;
               }
               break;
            }

            // The dialog here only informs the user. The operation is always cancelled whatever
            // they answer.
            case IncompatibleOperation.TeamOperationAtOpen:
            {
               if (canRestoreBackup)
               {
                  TaskDialogUtils.showOperateRestoreDialog();
               }
               else
               {
                  TaskDialogUtils.showOperateRelinquishDialog();
               }
               e.OperationChoice = IncompatibleOperationChoice.Cancel;
             }
             // Operations not listed in this switch leave OperationChoice as the event supplied
             // it.
             break;
         }
      }

      /// <summary>
      /// Run to determine whether the Collaborate Command should be enabled or disabled.
      /// </summary>
      private void bindingCollaborateCmd_CanExecute(object sender, CanExecuteEventArgs e)
      {
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "bindingCollaborateCmd_CanExecute", "no UIApplication is available");
            return;
         }

         // All three ribbon commands are disabled when no document is active or the ribbon
         // collaboration setting is off.
         if (uiApp.ActiveUIDocument == null || !DebugModeInterface.getEnableCollaborationInRibbon())
         {
            e.CanExecute = false;
            return;
         }
         Document doc = uiApp.ActiveUIDocument.Document;

         // Collaborate is offered only for a document with no collaboration enabled that can still
         // enable worksharing.
         e.CanExecute = CollaborateUtils.IsNoCollaborationEnabled(doc) && doc.CanEnableWorksharing();
      }

      /// <summary>
      /// Run when the user clicks the Collaborate button and it is not blocked via CanExecute.
      /// </summary>
      private void bindingCollaborateCmd_Executed(object sender, ExecutedEventArgs e)
      {
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "bindingCollaborateCmd_Executed", "no UIApplication is available");
            return;
         }
         // The handle is taken before the try block so the command and its dialogs can be parented
         // to Revit's main window.
         IntPtr mainWindowHandle = GetRevitMainWindowHandle();

         try
         {
            // The flag stays true only while the collaborate command runs. The finally block
            // clears it on normal completion, early return or exception.
            CollaborateInitialionInterface.setCollaborateInitialionFlag(true);
            CollaborateInitialionInterface.clearAllEditors();
            ShowCollaborateCommand cmd = new ShowCollaborateCommand(uiApp, mainWindowHandle);
            cmd.Execute(null);
         }
         catch (Exception ex)
         {
            CollaborateUtils.JournalCollaborationException(uiApp.Application, "bindingCollaborateCmd_Executed", "an exception occured: ", ex);
            ExceptionUtils.ShowFailedCollaborationError();
         }
         finally
         {
            CollaborateInitialionInterface.setCollaborateInitialionFlag(false);
         }
      }

      /// <summary>
      /// Run to determine whether the Team Command should be enabled or disabled.
      /// </summary>
      private void bindingTeamCmd_CanExecute(object sender, CanExecuteEventArgs e)
      {
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "bindingTeamCmd_CanExecute", "no UIApplication is available");
            return;
         }

         if (uiApp.ActiveUIDocument == null || !DebugModeInterface.getEnableCollaborationInRibbon())
         {
            e.CanExecute = false;
            return;
         }

         // Team is enabled for any active document, with no further document checks.
         e.CanExecute = true;
      }

      /// <summary>
      /// Run when the user clicks the Team button and it is not blocked via CanExecute.
      /// </summary>
      private void bindingTeamCmd_Executed(object sender, ExecutedEventArgs e)
      {
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "bindingTeamCmd_Executed", "no UIApplication is available");
            return;
         }
         IntPtr mainWindowHandle = GetRevitMainWindowHandle();

         ShowTeamCommand cmd = new ShowTeamCommand(uiApp, mainWindowHandle);
         cmd.Execute(null);
      }

      /// <summary>
      /// Run to determine whether the Collaborate 360 Command should be enabled or disabled.
      /// </summary>
      private void bindingCollaborate360Cmd_CanExecute(object sender, CanExecuteEventArgs e)
      {
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "bindingCollaborate360Cmd_CanExecute", "no UIApplication is available");
            return;
         }

         if (uiApp.ActiveUIDocument == null || !DebugModeInterface.getEnableCollaborationInRibbon())
         {
            e.CanExecute = false;
            return;
         }
         Document doc = uiApp.ActiveUIDocument.Document;

         // Collaborate 360 needs enterprise collaboration enabled on the document as well as the
         // ability to enable worksharing.
         e.CanExecute = CollaborateUtils.IsEnterpriseCollaborationEnabled(doc) && doc.CanEnableWorksharing();
      }

      /// <summary>
      /// Run when the user clicks the Collaborate 360 button and it is not blocked via CanExecute.
      /// </summary>
      private void bindingCollaborate360Cmd_Executed(object sender, ExecutedEventArgs e)
      {
         UIApplication uiApp = sender as UIApplication;
         if (uiApp == null)
         {
            CollaborateUtils.JournalCollaborationStatus(uiApp.Application, "bindingCollaborate360Cmd_Executed", "no UIApplication is available");
            return;
         }
         IntPtr mainWindowHandle = GetRevitMainWindowHandle();

         // Saving the local file comes before enabling cloud collaboration. An exception from
         // either is journaled and shown as a failed collaboration error.
         try
         {
            SaveLocalFileCommand saveLocalCommand = new SaveLocalFileCommand(uiApp);
            saveLocalCommand.Execute(null);

            // When SaveLocalFileCommand still reports it can run after Execute, the handler
            // returns here. EnableCloudCollaborationCommand is then never reached, and the finally
            // block still resets the initialization flag.
            if (saveLocalCommand.CanExecute(uiApp))
            {
               return;
            }

            CollaborateInitialionInterface.setCollaborateInitialionFlag(true);
            CollaborateInitialionInterface.clearAllEditors();

            EnableCloudCollaborationCommand cloudCmd = new EnableCloudCollaborationCommand(uiApp, mainWindowHandle);
            cloudCmd.Execute(null);
         }
         catch (Exception ex)
         {
            CollaborateUtils.JournalCollaborationException(uiApp.Application, "bindingCollaborate360Cmd_Executed", "an exception occured: ", ex);
            ExceptionUtils.ShowFailedCollaborationError();
         }
         finally
         {
            CollaborateInitialionInterface.setCollaborateInitialionFlag(false);
         }
      }

      /// <summary>
      /// Sets up the "who is syncing" indicator with the host's document-eventing factory and
      /// channel configuration. A user already signed in gets the eventing at once; later sign-ins
      /// reach the indicator as a login observer.
      /// </summary>
      public void SetupNotification(UIApplication app)
      {
         IDocumentEventingProvidersFactory factory = CloudWorksharingServices.DocumentEventingProvidersFactory;
         GetChannelConfigurationResponse config = CloudWorksharingServices.GetChannelConfiguration();
         WorksharingActivityIndicator.Init(app, factory, config);
         if (ManageSSO.isLoginValid())
         {
            factory.InitializeSyncWithCentralEventing_Temp(config, ManageSSO.getLoginUserId(), ManageSSO.getLoginUserName());
         }
      }

      /// <summary>
      /// Capture the main window so that our dialogs can be parented to Revit.
      /// </summary>
      private IntPtr GetRevitMainWindowHandle()
      {
         // This starts as IntPtr.Zero. It stays zero when the process has no main window, and
         // callers then receive an unparented handle.
         IntPtr mainWindowHandle = new IntPtr();
         Process currentProcess = Process.GetCurrentProcess();
         if (currentProcess != null)
         {
            mainWindowHandle = currentProcess.MainWindowHandle;
         }
         return mainWindowHandle;
      }
   }
}
