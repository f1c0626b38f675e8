/*
 * Runs the create-cloud-project flow: a dialog bound to CreateCloudProjectViewModel collects a
 * name, the trimmed name is validated, and the project is created for the active document between
 * two journal entries. Cancelling, an invalid name, an exception or a null result each end the
 * flow with at most one message. Only a successful creation is stored in NewCloudProject for the
 * caller to read afterwards.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CollabDB = Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI;
using User = Autodesk.Revit.UI.Collaborate.ViewModels;
using View = Autodesk.Revit.UI.Collaborate.Views;
namespace Autodesk.Revit.UI.Collaborate.Commands {
    partial class ShowCreateCloudProjectCommand : ICommand
    {
        private UIApplication _revitUIApplication = null;
        public ShowCreateCloudProjectCommand(UIApplication app)
        {
            this._revitUIApplication = app;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add 
            { 
                EventHandler eventHandler = this.i; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.i, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2);
            }
            remove 
            { 
                EventHandler eventHandler = this.i; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.i, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2); 
            }
        }
        private EventHandler i;

        public void Execute(object ownerWindowHandle)
        {
            // Start showing the Create model dialog
            User.CreateCloudProjectViewModel viewModel = new User.CreateCloudProjectViewModel(this._revitUIApplication);
            View.CreateCloudProjectDialog createProjectDlg =
                new View.CreateCloudProjectDialog(viewModel);

            // Setup RevitWindow as owner
            if (ownerWindowHandle is Window)
            {
                // The Execute argument becomes the dialog owner only when it is a WPF Window; an
                // IntPtr handle or null leaves the dialog unowned.
                createProjectDlg.Owner = ownerWindowHandle as Window;
            }

            bool? result = createProjectDlg.ShowDialog();

            // ShowDialog returns null or false when the dialog is closed without confirming; only
            // true continues.
            if (result == null || result == false)
            {
                //Command was cancelled
                return;
            }

            string projectName = "";
            if (viewModel.NewProjectName != null)
            {
                // Surrounding whitespace is removed before validation, e.g. "  Tower  " becomes
                // "Tower"; a null name stays the empty string and is then judged by
                // IsValidModelName.
                projectName = viewModel.NewProjectName.Trim();
            }
            if (!CollabDB.CollaborateUtils.IsValidModelName(projectName))
            {
                TaskDialogUtils.showTaskDialog(CollaborateUIRes.InvalidProjectNameTitle, CollaborateUIRes.InvalidProjectNameInstruction, CollaborateUIRes.InvalidProjectNameContent, TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
                return;
            }

            IProject newCloudProject = null;
            try
            {
                // Journal entries before and after the creation bracket the call, so the journal
                // shows whether it started, finished with the created project's properties, or
                // failed.
                Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationStatus(_revitUIApplication.Application, "", "starting to create new A360 project \"" + projectName + "\"");
                newCloudProject = CollabDB.CollaborateUtils.CreateCloudProject(_revitUIApplication.ActiveUIDocument.Document, projectName);
                Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationStatus(_revitUIApplication.Application, "", "finished creating new A360 project \"" + CollabDB.CollaborateUtils.ObjectPropertiesAsString(newCloudProject) + "\"");
            }
			catch (Exception ex)
			{
				Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationStatus(_revitUIApplication.Application, "", "failed to create new A360 project");
				Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationException(_revitUIApplication.Application, "", "Exception in Project Creation", ex);
                // After the failure and the exception are journaled, the exception goes to
                // ExceptionUtils.CommonExceptionProcessed with true, and Execute returns without
                // touching NewCloudProject.
                ExceptionUtils.CommonExceptionProcessed(this._revitUIApplication.Application, ex, true);
                newCloudProject = null;
                return;
            }

            // A creation call that returns no project without throwing gets its own
            // could-not-create message.
            if (newCloudProject == null)
            {
                TaskDialog.Show(CollaborateUIRes.CouldNotCreateProjectTitle, CollaborateUIRes.CouldNotCreateProjectMessage);
                return;
            }

            // If we were not able to create new model, abandon setting downstream variables
            this.NewCloudProject = newCloudProject;
        }

        public void RaiseCanExecuteChanged()
        {
            if (this.i != null)
            {
                this.i(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Set only on success; cancelled, rejected or failed runs leave the previous value, which
        /// is null on a new instance.
        /// </summary>
        public IProject NewCloudProject { get; private set; }
    }
}
