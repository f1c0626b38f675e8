using System;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.Revit.UI.Collaborate.Views;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Utils;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    /// <summary>
    /// Creates a cloud project from a dialog and exposes it through NewCloudProject. On cancel, an
    /// invalid name or a failure, that property keeps its previous value.
    /// </summary>
    internal class ShowCreateCloudProjectCommand : ICommand
    {
        private UIApplication _revitUIApplication;

        public ShowCreateCloudProjectCommand(UIApplication app)
        {
            _revitUIApplication = app;
        }

        #region Implementation of ICommand

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The argument becomes the dialog's owner only when it is a WPF Window. Any other value
        /// leaves the dialog unowned.
        /// </summary>
        public void Execute(object ownerWindowHandle)
        {
            // required for modality
            // Determine who will own the CreateCloudProjectDialog
            CreateCloudProjectViewModel viewModel = new CreateCloudProjectViewModel(_revitUIApplication);
            CreateCloudProjectDialog dialog = new CreateCloudProjectDialog(viewModel);

            // window handle is null if this command is initiated from the Welcome Tile
            if (ownerWindowHandle is Window)
            {
                dialog.Owner = ownerWindowHandle as Window;
            }

            bool? result = dialog.ShowDialog();

            // A closed or cancelled dialog (null or false) ends the command with no change.
            if (result == null || !result.Value)
                return;

            // A null name becomes empty and surrounding whitespace is removed before validation,
            // so "  Tower  " is created as "Tower".
            string newProjectName = "";
            if (viewModel.NewProjectName != null)
                newProjectName = viewModel.NewProjectName.Trim();
            if (CollaborateUtils.IsValidModelName(newProjectName) == false)
            {
                // invalid project name
                TaskDialogUtils.showTaskDialog(
                    CollaborateUIRes.InvalidProjectNameTitle,
                    CollaborateUIRes.InvalidProjectNameInstruction,
                    CollaborateUIRes.InvalidProjectNameContent,
                    TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
                return;
            }

            IProject newProject = null;
            try
            {
                CollaborateUtils.JournalCollaborationStatus("ShowCreateCloudProjectCommand.Execute", "starting to create new A360 project \"" + newProjectName + "\"");
                // Requires an active document.
                newProject = CollaborateUtils.CreateCloudProject(_revitUIApplication.ActiveUIDocument.Document, newProjectName);
                CollaborateUtils.JournalCollaborationStatus("ShowCreateCloudProjectCommand.Execute", "finished creating new A360 project \"" + CollaborateUtils.ObjectPropertiesAsString(newProject) + "\"");
            }
            catch (Exception ex)
            {
                // error creating the new project.
                CollaborateUtils.JournalCollaborationStatus("ShowCreateCloudProjectCommand.Execute", "failed to create new A360 project");
                CollaborateUtils.JournalCollaborationException("ShowCreateCloudProjectCommand.Execute", "Exception in Project Creation", ex);
                ExceptionUtils.CommonExceptionProcessed(ex, true);
                newProject = null;
                return;
            }

            // CreateCloudProject can also fail by returning null, which gets its own dialog.
            if (newProject == null)
            {
                TaskDialog.Show(CollaborateUIRes.CouldNotCreateProjectTitle, CollaborateUIRes.CouldNotCreateProjectMessage);
                return;
            }

            NewCloudProject = newProject;
        }

        #endregion
        /// <summary>
        /// To maintyain CanExecute state due to possible changes in ModelIndentity or to Boolean IsModified property of the document
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // trick to call delegate.CanExecute
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        public IProject NewCloudProject { get; private set; }

    }
}
