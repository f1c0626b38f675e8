using Autodesk.Revit.WPFFramework;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Manager;
using Autodesk.Revit.DB.Collaborate.Manager.Interface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB.Collaborate.Interface;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    /// <summary>
    /// Dialog for choosing a project from the known cloud projects. The list starts with a "select
    /// a project" placeholder, and OK is disabled while that placeholder is selected.
    /// </summary>
    public class CollaborationInitiationViewModel : CloseableViewModel
    {
        #region Private Members

        private UIApplication _revitUIApplication;

        #endregion

        #region Constructor
        public CollaborationInitiationViewModel(UIApplication app)
        {
            _revitUIApplication = app;

            InitializeProperties();
            SetupCommands();
        }

        /// <summary>
        /// Both change callbacks fired during setup skip the OK refresh because OKCommand is still
        /// null; SetupCommands must stay after this.
        /// </summary>
        private void InitializeProperties()
        {
            // Initialize property values
            InitializeCloudProjectsProperties();
            ModelName = CollaborateUtils.DocumentFileName(_revitUIApplication.ActiveUIDocument.Document);
        }

        private void InitializeCloudProjectsProperties()
        {
            // Populate Known Cloud Projects
            if (CloudProjects != null)
            {
                // The old collection is emptied before it is dropped, so a view still bound to it
                // shows no stale entries.
                CloudProjects.Clear();
                CloudProjects = null;
            }

            List<ProjectViewModel> projectViewModelList = new List<ProjectViewModel>();
            // The placeholder is always at index 0 and is the initial selection.
            ProjectViewModel placeHolder = ProjectViewModel.SelectHintPlaceholder();
            projectViewModelList.Add(placeHolder);

            List<IProject> projects = new List<IProject>(CollaborateUtils.GetCloudProjects(_revitUIApplication.ActiveUIDocument.Document));
            if (projects != null)
            {
                projects.ForEach(p => { projectViewModelList.Add(new ProjectViewModel(p)); });
                // The create entry comes last; with no project at all the list keeps only the hint.
                if (projects.Count > 0)
                {
                    projectViewModelList.Add(ProjectViewModel.NewProjectPlaceholder());
                }
            }
            CloudProjects = new ObservableCollection<ProjectViewModel>(projectViewModelList);

            // Select the "Select a project..." placeholder by default
            SelectedCloudProject = placeHolder;
        }

        /// <summary>
        /// Set up commands for buttons.
        /// </summary>
        private void SetupCommands()
        {
            OKCommand = new DelegateCommand(OKButtonCommand, CanExecuteOKButtonCommand);

            // Set up help command (global help callback and use WPF "help" command)
            RegisterHelpBinding(
                    new ExecutedRoutedEventHandler((x, y) =>
                    {
                        ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.ResourceID, CollaborateUIRes.A360ProjectHelpResourceId);
                        contextualHelp.Launch();
                    }));
        }
        #endregion

        #region Commands
        public DelegateCommand OKCommand { get; set; }

        /// <summary>
        /// Callback for OK command.
        /// We do the following in Ok button command:
        ///   * Set DialogResult to true to close the dialog and inform caller the "OK" button is clicked.
        /// </summary>
        /// <param name="obj"></param>
        public void OKButtonCommand(object obj)
        {
            // Returns without any message; the failure is only journaled.
            if (!CanExecuteOKButtonCommand(null))
            {
                CollaborateUtils.JournalCollaborationStatus("OKButtonCommand", "ERROR: no valid A360 project, OK Button should be disabled.");
                return;
            }

            // Register the selected project if it has one
            if (SelectedCloudProject != null && SelectedCloudProject.Project != null)
            {
                // Result blocks the UI thread until the service answers, and wraps any failure in
                // an AggregateException.
                Task<IProject> addProjectTask = ManagementClientWrapper.AddProjectAsync(SelectedCloudProject.Project);
                IProject createdProject = addProjectTask.Result;
                // A null result keeps the dialog open; the user sees no message.
                if (createdProject == null)
                {
                    CollaborateUtils.JournalCollaborationStatus("OKButtonCommand", "ERROR: can not create skyscraper project for valid A360 project.");
                    return;
                }

                // The server id is written into the selected IProject itself, so anything holding
                // that object sees the registered id.
                SelectedCloudProject.Project.Id = createdProject.Id;
            }

            OnRequestClose(true);
        }

        /// <summary>
        /// Same model name rule as the browse dialog. A real project must also be selected, not the
        /// placeholder and not an entry without a project.
        /// </summary>
        public bool CanExecuteOKButtonCommand(object obj)
        {
            int strLength = 0;
            if (ModelName.EndsWith(".rvt", true, null))
            {
                strLength = ".rvt".Length;
            }
            if (ModelName.Length <= strLength)
            {
                return false;
            }
            return SelectedCloudProject != null && !SelectedCloudProject.IsSelectHintPlaceholder && SelectedCloudProject.Project != null;
        }
        #endregion

        #region Functions

        /// <summary>
        /// Copies the name and re-selects the other dialog's project by Id. An Id of Guid.Empty is
        /// skipped, so placeholders and unregistered projects never match.
        /// </summary>
        public void AssignProperties(CollaborationInitiationViewModel other)
        {
            // The model should retain the name from when it was checked in
            ModelName = other.ModelName;

            // This is a hack to assign the selected cloud project on the other dialog.
            // On the next initial assignment we will simply init this dialog with the properties
            // from the 'other' dialog anyway, but for just browse scenario we need to update the selected cloud project manually.
            if (other.SelectedCloudProject.Project != null && Guid.Empty != other.SelectedCloudProject.Project.Id)
            {
                // The first entry with an equal Id wins; if none matches, the current selection is
                // kept.
                foreach (ProjectViewModel projectViewModel in CloudProjects)
                {
                    if (projectViewModel != null && projectViewModel.Project != null
                        && projectViewModel.Project.Id == other.SelectedCloudProject.Project.Id)
                    {
                        SelectedCloudProject = projectViewModel;
                        break;
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Has no change callback, so replacing the collection does not refresh OK.
        /// </summary>
        public static readonly DependencyProperty CloudProjectsProperty =
                DependencyProperty.Register("CloudProjects", typeof(ObservableCollection<ProjectViewModel>), typeof(CollaborationInitiationViewModel));

        public ObservableCollection<ProjectViewModel> CloudProjects
        {
            get { return (ObservableCollection<ProjectViewModel>)GetValue(CloudProjectsProperty); }
            set { SetValue(CloudProjectsProperty, value); }
        }

        public static readonly DependencyProperty SelectedCloudProjectProperty =
                DependencyProperty.Register("SelectedCloudProject", typeof(ProjectViewModel), typeof(CollaborationInitiationViewModel),
                new UIPropertyMetadata(null, (s, e) => ((CollaborationInitiationViewModel)s).OnSelectedCloudProjectChanged(e)));

        public ProjectViewModel SelectedCloudProject
        {
            get { return (ProjectViewModel)GetValue(SelectedCloudProjectProperty); }
            set { SetValue(SelectedCloudProjectProperty, value); }
        }

        public event EventHandler<EventArgs> SelectedCloudProjectChanged;
        /// <summary>
        /// The OK refresh sits inside the subscriber check, so it runs only while
        /// SelectedCloudProjectChanged has a handler.
        /// </summary>
        protected void OnSelectedCloudProjectChanged(DependencyPropertyChangedEventArgs args)
        {
            if (SelectedCloudProjectChanged != null && args.OldValue != args.NewValue)
            {
                SelectedCloudProjectChanged(this, EventArgs.Empty);
                if (OKCommand != null)
                {
                    OKCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// A string to indicate model name for creating new Cloud Model. It is just model name,
        /// without Path, extension, etc.
        /// </summary>
        public static readonly DependencyProperty ModelNameProperty =
                    DependencyProperty.Register("ModelName", typeof(string), typeof(CollaborationInitiationViewModel),
                    new UIPropertyMetadata(null, (s, e) => ((CollaborationInitiationViewModel)s).OnModelNameChanged(e)));

        public string ModelName
        {
            get { return (string)GetValue(ModelNameProperty); }
            set { SetValue(ModelNameProperty, value); }
        }

        /// <summary>
        /// Re-evaluates OK on each name edit once the command exists.
        /// </summary>
        protected void OnModelNameChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue != args.NewValue && OKCommand != null)
            {
                OKCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region Public APIs

        /// <summary>
        /// Adds a cloud project to the known CloudProjects and selects it in the Project Selection Combo.
        /// </summary>
        /// <param name="project">The new project to add.</param>
        public void AddCloudProject(IProject project)
        {
            // A null project is ignored and the selection stays unchanged.
            if (project == null)
            {
                return;
            }
            // Make a new ProjectViewModel for the new project first.
            ProjectViewModel newProject = new ProjectViewModel(project);

            // We need to insert this new project to a proper position to make the projects sorted.
            // Luckily the CloudProjects collection is already sorted, so we can perform a binary search here:
            List<ProjectViewModel> currentProjects = CloudProjects.ToList();
            // BinarySearch is only meaningful if CloudProjects is kept in
            // ProjectViewModelNameComparer order, so every insert must go through here. A miss
            // returns the complement of the insertion point: -3 gives index 2. A name match
            // inserts at the found index.
            int result = currentProjects.BinarySearch(newProject, new ProjectViewModelNameComparer());
            int indexInsertAt = result < 0 ? ~result : result;
            // Inserting into the bound collection updates the combo box in place; the selection
            // that follows fires the change callback.
            CloudProjects.Insert(indexInsertAt, newProject);

            // Select the newly added project.
            SelectedCloudProject = newProject;
        }
        #endregion
    }
}
