using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Utils;
using View = Autodesk.Revit.UI.Collaborate.Views;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    /// <summary>
    /// Asks for a cloud project and model name, reopening the dialog until the name is valid and
    /// unique. It then hands off to the progress dialog, which runs the connection steps.
    /// </summary>
    class EnableCloudCollaborationCommand : ICommand
    {
        private UIApplication _revitUIApplication = null;
        /// <summary>
        /// Native handle of the main window. It owns the dialogs and is disabled while the progress
        /// dialog is shown.
        /// </summary>
        private IntPtr _ownerWindowHandle;

        /// <summary>
        /// Win32 EnableWindow, used to block input to the owner window while the modeless progress
        /// dialog is open.
        /// </summary>
        [DllImport( "user32.dll" )]
        static extern bool EnableWindow( IntPtr hWnd, bool bEnable );

        public EnableCloudCollaborationCommand(UIApplication app, IntPtr ownerWindowHandle)
        {
            this._revitUIApplication = app;
            this._ownerWindowHandle = ownerWindowHandle;
        }

        public bool CanExecute(object parameter)
        {
			if (this._revitUIApplication == null)
			{
				return false;
			}

			var document = this._revitUIApplication.ActiveUIDocument.Document;
			return CollaborateUtils.CanEnableCloudCollaboration(document);
        }

        public event EventHandler CanExecuteChanged
        {
            add 
            { 
                EventHandler eventHandler = this.j; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.j, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2);
            }
            remove 
            { 
                EventHandler eventHandler = this.j; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.j, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2); 
            }
        }
        private EventHandler j;

		public void Execute(object parameter)
		{
			// Entry guard against possible invocations when a command is still enabled but
			// a document is not opened. Can happen during shutdown when projects get closed.
            if (this._revitUIApplication.ActiveUIDocument == null)
			{
				return;
			}

			// Without an entitlement the user gets a message and no dialog is shown.
			if (!EntitlementUtils.HasEntitlement())
			{
                TaskDialogUtils.showTaskDialog(CollaborateUIRes.CollaborateNoRevit360Access, CollaborateUIRes.CollaborateCannotUseA360, "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
				return;
			}

			/// Prompt user for creation of cloud model or selection of existing one
			View.CollaborationInitiationDialog previousDlg = null;
			View.CollaborationInitiationDialog initiationDlg = null;
			string modelName;
			// Each pass builds a fresh initiation dialog and hands it the previous one.
			while (true)
			{
				initiationDlg = null;

				try
				{
					// Start showing the initiation dialog connecting the local project to A360
                    initiationDlg = new View.CollaborationInitiationDialog(this._revitUIApplication, previousDlg);
				}
				catch (Exception ex)
				{
					// A failure to construct the dialog ends the command. Exceptions the shared
					// processor does not handle are also journaled.
					if (!ExceptionUtils.CommonExceptionProcessed(this._revitUIApplication.Application, ex, true))
					{
						Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationStatus(this._revitUIApplication.Application, "EnableCloudCollaborationCommand.Execute", "ERROR: unexpected exception encountered.");
					}
				}
				if (null == initiationDlg)
				{
					return;
				}

				SetRevitWindowAsOwner(initiationDlg);

                try
                {
                    initiationDlg.ShowDialog();
                }
                catch (Exception)
                {
                    // A failure while the dialog is shown closes it, reports the error and starts
                    // a new pass with this dialog as the predecessor.
                    previousDlg = initiationDlg;
                    initiationDlg.Close();
                    ExceptionUtils.ShowFailedCollaborationError();
                    continue; // try again
                }

				bool? bResult = initiationDlg.DialogResult;
				// Needs both an OK result and a selected project; anything else ends the command.
				if (!(bResult.HasValue && bResult.Value) || initiationDlg.SelectedCloudProject == null)
				{
					//Command was cancelled
					return;
				}

				previousDlg = initiationDlg;

				// Get the user-input model name
				modelName = initiationDlg.ModelName;
                // On an invalid or duplicate name the message has already been shown, and the loop
                // reopens the dialog.
                if (AdjustAndValidateModelName(ref modelName, initiationDlg.SelectedCloudProject))
                {
                    break; // this time it got through
                }
            }

			/// If a cloud model was identified (selected or created), initiate the entire required
			/// sequence to fully connect this local project to the cloud model.
			View.CollaborationProgressDialog progressDlg = null;
			try
			{
                // Event parameters and the owner handle are set on the type before the shared
                // Instance is fetched.
                View.CollaborationProgressDialog.SetEventParams( this._revitUIApplication.ActiveUIDocument.Document, modelName, initiationDlg.SelectedCloudProject );
                View.CollaborationProgressDialog.SetOwnerWindowHandle( this._ownerWindowHandle );
                progressDlg = View.CollaborationProgressDialog.Instance;
			}
			catch (Exception ex)
			{
				// Exceptions the shared processor does not handle are rethrown.
				if (!ExceptionUtils.CommonExceptionProcessed(this._revitUIApplication.Application, ex, true))
				{
					throw;
				}
			}
			if (null == progressDlg)
			{
				return;
			}

            if ( BrowserUtility.IsJournalReplaying() )
            {
                // when replaying, don't allow events as they will intercept asynchronous journaling
                progressDlg.DisableEvents();
                progressDlg.Show();

                // this means we can also run our replay commands directly
                progressDlg.RunEventCommandsDirectly();
            }
            else
            {
                SetRevitWindowAsOwner( progressDlg );

                // Disabling the owner makes the modeless progress dialog block the main window
                // like a modal one.
                EnableWindow( this._ownerWindowHandle, false );
                progressDlg.Show();
            }
		}

        /// <summary>
        /// Strips a trailing ".rvt" in any letter case, so "Tower.RVT" becomes "Tower". The name is
        /// then validated and rejected if the project already has a model with the same name,
        /// ignoring extension and case. Returns false only after showing the matching message.
        /// </summary>
        private bool AdjustAndValidateModelName(ref string modelName, IProject cloudProject)
        {
            // Model names cannot end with '.rvt'
            if (modelName.EndsWith(".rvt", true, null))
            {
                modelName = modelName.Remove(modelName.Length - ".rvt".Length);
            }

            if (!CollaborateUtils.IsValidModelName(modelName))
            {
                TaskDialogUtils.showTaskDialog(CollaborateUIRes.InvalidModelNameTitle, CollaborateUIRes.InvalidModelNameInstruction, CollaborateUIRes.InvalidModelNameContent, TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
                return false;
            }

            // Check if model name duplicated
            System.Collections.IEnumerable models;
            try
            {
                // If the model list cannot be fetched, the name counts as not accepted and the
                // dialog is shown again.
                models = SynchronousManagementClientAccess.GetModels(cloudProject.Id);
            }
            catch (Exception ex)
            {
                ExceptionUtils.CommonExceptionProcessed(this._revitUIApplication.Application, ex, true);
                return false;
            }
            foreach (IModel model in models)
            {
                // Cloud names are compared without their extension, so an existing "Tower.rvt"
                // blocks "tower".
                string cloudModelName = System.IO.Path.GetFileNameWithoutExtension(model.Name);
                if (string.Equals(cloudModelName, modelName, StringComparison.OrdinalIgnoreCase))
                {
                    ShowDuplicateModelNameError(cloudProject.Name);

                    return false;
                }
            }

            return true;
        }

        private void ShowDuplicateModelNameError(string projectName)
        {
            string strContent = string.Format(CollaborateUIRes.ModelNameDuplicatedMessage, projectName);
            TaskDialogUtils.showTaskDialog(CollaborateUIRes.ModelNameDuplicatedTitle, strContent, "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
        }

        public void RaiseCanExecuteChanged()
        {
            if (this.j != null)
            {
                this.j( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Gives a WPF window a native owner handle through the interop helper.
        /// </summary>
        private void SetRevitWindowAsOwner(System.Windows.Window childWindow)
        {
            System.Windows.Interop.WindowInteropHelper oHelper = new System.Windows.Interop.WindowInteropHelper(childWindow);
            if (oHelper != null)
            {
                oHelper.Owner = this._ownerWindowHandle;
            }
        }
    }
}
