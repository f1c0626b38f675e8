using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


using Autodesk.Revit.WPFFramework;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.Collaborate.Manager;
using Autodesk.Revit.DB.Collaborate.Manager.Interface;
using Autodesk.C4R.Client.Forge.Model.Generic;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    /// <summary>
    /// Browse dialog. OK either steps into the chosen child item or, with no child chosen,
    /// registers the selected folder or project and closes the dialog.
    /// </summary>
    public class InitCollabForgeDmViewModel : CloseableViewModel, INotifyPropertyChanged
    {
        #region Private Members

        private readonly UIApplication _revitUIApplication;

        // A private property to hold Cloud project selected currently
        private IProject _selectedCloudProject;

        // Private fields to hold the ForgeDm item currently browsed and the child item chosen in it
        private IForgeDmUiItem _selectedForgeDmItem;
        private IForgeDmUiItem _selectedChildForgeDmItem;
        #endregion

        #region Constructor
        public InitCollabForgeDmViewModel(UIApplication app)
        {
            _revitUIApplication = app;

            InitializeProperties();
            SetupCommands();
        }

        private void InitializeProperties()
        {
            // Requires an active UI document; the model name defaults to that document's file
            // name.
            Document doc = _revitUIApplication.ActiveUIDocument.Document;
            ModelName = CollaborateUtils.DocumentFileName(doc);

            ForgeDmRoot = new ObservableCollection<ForgeDmRoot>();
            ForgeDmRoot.Add(new ForgeDmRoot(doc));
            var root = ForgeDmRoot.First();
            // Goes through the setter so the root is marked selected and loads its hubs. OkCommand
            // is still null here, so the CanExecute refresh is skipped; SetupCommands must run
            // after this.
            SelectedForgeDmItem = root;
        }

        private void SetupCommands()
        {
            OkCommand = new DelegateCommand(OkButtonCommand, CanExecuteOkButtonCommand);

            // Set up help command (global help callback and use WPF "help" command)
            RegisterHelpBinding(
                    new ExecutedRoutedEventHandler((x, y) =>
                    {
                        // The binding is registered for the FrameworkElement class, so the Help
                        // command from any element of this dialog opens this topic.
                        ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.ResourceID, CollaborateUIRes.A360ProjectHelpResourceId);
                        contextualHelp.Launch();
                    }));
        }
        #endregion

        #region Commands
        public DelegateCommand OkCommand { get; set; }

        /// <summary>
        /// Callback for OK command.
        /// We do the following in Ok button command:
        ///   * Set DialogResult to true to close the dialog and inform caller the "OK" button is clicked.
        /// </summary>
        /// <param name="obj"></param>
        public void OkButtonCommand(object obj)
        {
            // Re-checks the rule the button uses, since the command can be invoked without the
            // button state being current.
            if (!CanExecuteOkButtonCommand(null))
            {
                CollaborateUtils.JournalCollaborationStatus("InitCollabForgeDmViewModel.OkButtonCommand", "ERROR: No valid Cloud project, OK Button should be disabled.");
                ExceptionUtils.ShowFailedCollaborationError(string.Empty, string.Empty);
                return;
            }
            // OK works in two steps. With a child chosen it only navigates. The setter below
            // clears the child choice, so the next OK press creates the model in the new location.
            if (IsChildForgeDmItemSelected)
            {
                // A child item was chosen, navigate into it and continue "browsing".
                SelectedForgeDmItem = SelectedChildForgeDmItem;
                return;
            }

            // A folder gives its own id and a project gives its root folder URN; any other item
            // gives an empty string.
            string folderId = GetSelectedForgeDmFolderId();
            // A failed check has already shown its own message; returning leaves the dialog open
            // so the user can pick another place.
            if (!CheckFolderPermissions(folderId))
            {
                return;
            }

            // API request all the fields except Id which is obtained from the result
            IProject apiRequest = new IProject
            {
                Name = SelectedForgeDmItem.Project.Name,
                Version = (int)ManagementClientInterface.GetProjectVersion(CollaborateUtils.GetRevitVersion()),
                ExternalServices = new List<IExternalService>()
                {
                    new IExternalService
                    {
                        // The browsed project's id becomes the external service id, and the hub id
                        // goes into the service data.
                        Id = SelectedForgeDmItem.Project.Id,
                        Name = "ForgeDm",
                        Data = new Dictionary<string, object>()
                        {
                            { Constants.ExternalServicesHubId, SelectedForgeDmItem.Hub.Id },
                        }
                    }
                }
            };

            IProject responseProject = null;
            // An exception is only journaled here. It leaves responseProject null, so the error
            // below covers both the failure and the null result.
            try
            {
                // Create a new Project in VS with the ForgeDm project that was chosen
                responseProject = CollaborateUtils.AddCloudProject(apiRequest);
            }
            catch (Exception ex)
            {
                CollaborateUtils.JournalCollaborationException("InitCollabForgeDmViewModel.OkButtonCommand", "Exception occurred while adding cloud project: ", ex);
            }

            if (responseProject == null)
            {
                CollaborateUtils.JournalCollaborationStatus("InitCollabForgeDmViewModel.OkButtonCommand", "ERROR: Unable to create a C4R project for a valid ForgeDm project.");
                ExceptionUtils.ShowFailedCollaborationError(string.Empty, string.Empty);
                return;
            }

            // send the id of the created project (required directly after the creation)
            apiRequest.Id = responseProject.Id;

            // store destination Folder ID in ExternalServices data
            ((Dictionary<string, object>)apiRequest.ExternalServices.Single().Data).Add(Constants.ExternalServicesFolderId, folderId);

            // Only a successful call reaches this point. The server Id and the folder id are added
            // after the request was sent, and Single() holds because exactly one external service
            // was built above.
            SelectedCloudProject = apiRequest;
            OnRequestClose(true);
        }

        /// <summary>
        /// The model name must contain more than a ".rvt" ending, compared case-insensitively.
        /// "A.rvt" (5 &gt; 4) passes, while ".RVT" (4) and "" (0) fail. With a valid name, a chosen
        /// child always enables OK; otherwise the browsed item decides.
        /// </summary>
        public bool CanExecuteOkButtonCommand(object obj)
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
            return IsChildForgeDmItemSelected ? true : IsInitiateCollaborationEnabled;
        }
        #endregion

        #region Functions

        /// <summary>
        /// Copies only the model name; the browse position and the chosen project are not carried
        /// over.
        /// </summary>
        public void AssignProperties(InitCollabForgeDmViewModel other)
        {
            // The model should retain the name from when it was checked in
            ModelName = other.ModelName;
        }
        #endregion

        #region Properties

        public ObservableCollection<ForgeDmRoot> ForgeDmRoot { set; get; }

        /// <summary>
        /// Root first, down to the browsed item. For root, hub, project, folder it yields exactly
        /// that order.
        /// </summary>
        public IEnumerable<IForgeDmUiItem> VisibleForgeDmHierarchy
        {
            get
            {
                return GetHierarchy(SelectedForgeDmItem);
            }
        }

        public IProject SelectedCloudProject
        {
            get
            {
                return _selectedCloudProject;
            }
            set
            {
                if (value != _selectedCloudProject)
                {
                    _selectedCloudProject = value;
                    OnPropertyChanged("SelectedCloudProject"); // This is needed only for text
                }
            }
        }

        public IForgeDmUiItem SelectedForgeDmItem
        {
            get
            {
                return _selectedForgeDmItem;
            }

            // Order matters. The old item is deselected, and the new one is selected (loading its
            // children) before SelectedForgeDmItemChildren is raised. The child choice is reset so
            // OK means "create here" until another child is picked.
            set
            {
                if (value != _selectedForgeDmItem)
                {
                    if (_selectedForgeDmItem != null)
                    {
                        _selectedForgeDmItem.IsSelected = false;
                    }

                    _selectedForgeDmItem = value;
                    _selectedForgeDmItem.IsSelected = true;

                    SelectedChildForgeDmItem = null;

                    OnPropertyChanged("SelectedForgeDmItem");
                    OnPropertyChanged("VisibleForgeDmHierarchy");
                    OnPropertyChanged("IsSelectedForgeDmItemNotRoot");
                    OnPropertyChanged("IsInitiateCollaborationEnabled");
                    OnPropertyChanged("SelectedForgeDmItemChildren");
                    OkCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public IForgeDmUiItem SelectedChildForgeDmItem
        {
            get
            {
                return _selectedChildForgeDmItem;
            }

            set
            {
                if (value != _selectedChildForgeDmItem)
                {
                    _selectedChildForgeDmItem = value;
                    OnPropertyChanged("SelectedChildForgeDmItem");
                    OkCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsSelectedForgeDmItemNotRoot
        {
            get
            {
                // Only the root has a null parent.
                return (SelectedForgeDmItem.Parent != null);
            }
        }

        public bool IsInitiateCollaborationEnabled
        {
            get
            {
                // Any folder qualifies. A project qualifies only when its id begins with "a."; the
                // root, hubs and other projects keep OK disabled unless a child is chosen.
                return (SelectedForgeDmItem is ForgeDmFolder) ||
                    (SelectedForgeDmItem is ForgeDmProject selectedForgeDmProject && selectedForgeDmProject.Id.StartsWith("a."));
            }
        }

        private bool IsChildForgeDmItemSelected
        {
            get
            {
                return SelectedChildForgeDmItem != null;
            }
        }

        public ObservableCollection<IForgeDmUiItem> SelectedForgeDmItemChildren
        {
            // Read again after every change of the browsed item; for the root this is a fresh copy
            // of its hubs.
            get { return SelectedForgeDmItem.Children; }
        }

        #endregion

        // Standard PropertyChanged event handler. Called when a property is mutated, to let subscribed elements (in this case, our view) know that something has changed.
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region DependencyProperties

        /// <summary>
        /// A string to indicate what next action would be after hitting the {OK} button.
        /// It may be either "Select" (for selecting Cloud Document) or "Create" (for creating new Cloud Model)
        /// </summary>
        public static readonly DependencyProperty InitiateOrOkButtonProperty =
                    DependencyProperty.Register("InitiateOrOkButton", typeof(string), typeof(InitCollabForgeDmViewModel),
                    new UIPropertyMetadata(null, (s, e) => ((InitCollabForgeDmViewModel)s).OnInitiateOrOkButtonChanged(e)));

        public string InitiateOrOkButton
        {
            get { return (string)GetValue(InitiateOrOkButtonProperty); }
            set { SetValue(InitiateOrOkButtonProperty, value); }
        }

        /// <summary>
        /// Re-evaluates OK whenever the button text changes.
        /// </summary>
        protected void OnInitiateOrOkButtonChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue != args.NewValue)
            {
                OkCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A string to indicate model name for creating new Cloud Model. It is just model name,
        /// without Path, extension, etc.
        /// </summary>
        public static readonly DependencyProperty ModelNameProperty =
                    DependencyProperty.Register("ModelName", typeof(string), typeof(InitCollabForgeDmViewModel),
                    new UIPropertyMetadata(null, (s, e) => ((InitCollabForgeDmViewModel)s).OnModelNameChanged(e)));

        public string ModelName
        {
            get { return (string)GetValue(ModelNameProperty); }
            set { SetValue(ModelNameProperty, value); }
        }

        /// <summary>
        /// Each edit of the name re-runs the ".rvt" length rule behind OK.
        /// </summary>
        protected void OnModelNameChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue != args.NewValue)
            {
                OkCommand?.RaiseCanExecuteChanged();
            }
        }
        #endregion
        #region Private helpers

        /// <summary>
        /// Yields the item itself and then each ancestor up to the root. The item must not be null,
        /// because its Parent is read.
        /// </summary>
        private IEnumerable<IForgeDmUiItem> GetAscendingHierarchy(IForgeDmUiItem item)
        {
            IForgeDmUiItem currentItem = item;
            yield return currentItem;

            while (currentItem.Parent != null)
            {
                yield return currentItem.Parent;
                currentItem = currentItem.Parent;
            }
        }

        private IEnumerable<IForgeDmUiItem> GetHierarchy(IForgeDmUiItem item)
        {
            return GetAscendingHierarchy(item).Reverse();
        }

        /// <summary>
        /// Both type checks run; the result is "" when the item is neither a folder nor a project.
        /// </summary>
        private string GetSelectedForgeDmFolderId()
        {
            string folderUrn = "";
            if (SelectedForgeDmItem is ForgeDmFolder forgeDmFolder)
            {
                folderUrn = forgeDmFolder.Id;
            }

            if (SelectedForgeDmItem is ForgeDmProject forgeDmProject)
            {
                folderUrn = forgeDmProject.RootFolderUrn.ToString();
            }
            return folderUrn;
        }

        /// <summary>
        /// Check if user has create permissions to selected folder (or root folder if project is already selected)
        /// </summary>
        /// <param name="folderId">folder id to check</param>
        /// <returns>true if user has permissions to create</returns>
        private bool CheckFolderPermissions(string folderId)
        {
            // Stays false unless the service confirms both "read" and "create". Any exception from
            // parsing the id or from the check is journaled, shown as a generic error and also
            // gives false.
            bool permission = false;
            try
            {
                Urn urn = Urn.FromString(folderId);
                CloudResourceManager cloudResourceManager = CloudResourceManager.GetInstance();

                Task<bool> permisionsTask = cloudResourceManager.CheckFolderPermissionsAsync(SelectedForgeDmItem.Project.Id, urn, new string[] { "read", "create" });
                // Blocks the calling thread until the check finishes. GetResult rethrows the
                // task's own exception rather than an AggregateException.
                permission = permisionsTask.GetAwaiter().GetResult();

                if (!permission)
                {
                    ExceptionUtils.ShowFailedCollaborationError(CollaborateUIRes.CollaborationUnableToSaveTitle, CollaborateUIRes.CollaborationNoPermissionToSaveToFolder);
                }
            }
            catch (Exception ex)
            {
                CollaborateUtils.JournalCollaborationException("InitCollabForgeDmViewModel.OkButtonCommand", "Exception occurred while checking user permissions:", ex);
                ExceptionUtils.ShowFailedCollaborationError(string.Empty, string.Empty);
            }
            return permission;
        }
        #endregion
    }
}
