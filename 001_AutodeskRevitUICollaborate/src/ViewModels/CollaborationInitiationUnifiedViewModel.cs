/*
 * Holds the state behind the dialog that starts collaboration on the active model: the hub list,
 * the selected hub, the list of recent paths, the selected path and the model name, all as WPF
 * dependency properties. Construction fills the path list with two placeholder entries, fills the
 * hub list with one hub plus a selection hint, takes the model name from the active document, and
 * then creates the OK command. When a selection or the model name changes, the handlers
 * re-evaluate whether OK can run. OK waits synchronously for the selected project to be added,
 * copies the returned Id onto that project, and asks the view to close. HubViewModel is the
 * display item used in the hub list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.Revit.WPFFramework;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public class CollaborationInitiationUnifiedViewModel : CloseableViewModel
    {
        public static readonly DependencyProperty CloudHubsProperty =
            DependencyProperty.Register("CloudHubs", typeof(ObservableCollection<HubViewModel>),
            typeof(CollaborationInitiationUnifiedViewModel));

        /// <summary>
        /// The property is registered under the name "SelectedCloudHub" to match its CLR wrapper
        /// below. The change callback forwards to OnSelectedCloudHubChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedHubProperty =
            DependencyProperty.Register("SelectedCloudHub", typeof(HubViewModel),
            typeof(CollaborationInitiationUnifiedViewModel), new UIPropertyMetadata(null,
                (s, e) => ((CollaborationInitiationUnifiedViewModel)s).OnSelectedCloudHubChanged(e)));

        public static readonly DependencyProperty ForgePathMRUsProperty =
            DependencyProperty.Register("ForgePathMRUs", typeof(ObservableCollection<PathViewModel>),
            typeof(CollaborationInitiationUnifiedViewModel));

        public static readonly DependencyProperty SelectedForgePathProperty =
            DependencyProperty.Register("SelectedForgePath", typeof(PathViewModel),
            typeof(CollaborationInitiationUnifiedViewModel), new UIPropertyMetadata(null,
                (s, e) => ((CollaborationInitiationUnifiedViewModel)s).OnSelectedForgePathChanged(e)));

        public static readonly DependencyProperty ModelNameProperty =
            DependencyProperty.Register("ModelName", typeof(string),
            typeof(CollaborationInitiationUnifiedViewModel), new UIPropertyMetadata(null, 
                (s, e) => ((CollaborationInitiationUnifiedViewModel)s).OnModelNameChanged(e)));

        readonly Autodesk.Revit.UI.UIApplication _revitUIApplication;

        /// <summary>
        /// Properties are set up before commands, so OkCommand is still null while the initial
        /// selections are made. The `?.` calls in the change handlers skip the CanExecute refresh
        /// during that phase.
        /// </summary>
        public CollaborationInitiationUnifiedViewModel(Autodesk.Revit.UI.UIApplication app)
        {
            _revitUIApplication = app;
            InitializeProperties();
            SetupCommands();
        }

        private void InitializeProperties()
        {
            InitializeForgePathProperties();
            InitializeCloudHubsProperties();

            // The model name comes from the active UI document, so an active document must exist
            // when the view model is constructed.
            ModelName = _revitUIApplication.ActiveUIDocument.Document.DocumentFileName();
        }

        private void InitializeCloudHubsProperties()
        {
            // The old collection is cleared and the property reset before a new collection
            // replaces it, so bound views drop the old items.
            if (CloudHubs != null)
            {
                CloudHubs.Clear();
                CloudHubs = null;
            }

            IList<HubViewModel> sampleHubs = GetSampleHubs();
            CloudHubs = new ObservableCollection<HubViewModel>(sampleHubs);
        }

        private void InitializeForgePathProperties()
        {
            if (ForgePathMRUs != null)
            {
                ForgePathMRUs.Clear();
                ForgePathMRUs = null;
            }

            var newList = new List<PathViewModel>();
            // The select hint comes first and becomes the initial selection, so OK starts disabled
            // until the user picks a real project path.
            var selectHintPh = PathViewModel.SelectHintPlaceholder();
            newList.Add(selectHintPh);
            var browsePh = PathViewModel.BrowsePathPlaceHolder();
            newList.Add(browsePh);

            ForgePathMRUs = new ObservableCollection<PathViewModel>(newList);
            SelectedForgePath = selectHintPh;
        }

        private void SetupCommands()
        {
            OkCommand = new DelegateCommand(OkButtonCommand, CanExecuteOkButtonCommand);

            // F1 and help requests bound through the base class open the contextual help topic for
            // cloud projects.
            RegisterHelpBinding(
                    new ExecutedRoutedEventHandler(delegate (object x, ExecutedRoutedEventArgs y)
                    {
                        ContextualHelp help = new ContextualHelp(ContextualHelpType.ResourceID, CollaborateUIRes.A360ProjectHelpResourceId);
                        help.Launch();
                    }));
        }

        public DelegateCommand OkCommand { get; set; }
        public void OkButtonCommand(object obj)
        {
            // The guard repeats the CanExecute check so an invocation that should have been
            // impossible is journaled rather than acted on.
            if (!CanExecuteOkButtonCommand(null))
            {
                _revitUIApplication.Application.JournalCollaborationStatus(
                    "OKButtonCommand", "ERROR: no valid Cloud project, OK Button should be disabled.");
                return;
            }
            if (SelectedForgePath != null && SelectedForgePath.Project != null)
            {
                var addProjectTask = ManagementClientWrapper.AddProjectAsync(SelectedForgePath.Project);
                // Reading Result blocks the calling UI thread until the add completes; a faulted
                // task surfaces here as an AggregateException.
                IProject theSkyscraperProjectInfo = addProjectTask.Result;
                if (theSkyscraperProjectInfo == null)
                {
                    _revitUIApplication.Application.JournalCollaborationStatus(
                        "OKButtonCommand", "ERROR: can not create skyscraper project for valid A360 project.");
                    return;
                }

                // The project is given the Id returned by the add, which AssignProperties later
                // uses to find the same path in another instance.
                SelectedForgePath.Project.Id = theSkyscraperProjectInfo.Id;
            }

            // The close request carries true only on this success path; both error paths return
            // without closing.
            OnRequestClose(true);
        }
        public bool CanExecuteOkButtonCommand(object obj)
        {
            int endPos = 0;
            // The ".rvt" suffix check ignores case. With "Tower.rvt", endPos is 4 and the length 9
            // passes; with ".RVT" alone, 4 <= 4 returns false; with an empty name, 0 <= 0 also
            // returns false.
            if (ModelName.EndsWith(".rvt", true, null))
            {
                endPos = ".rvt".Length;
            }

            if (ModelName.Length <= endPos)
            {
                return false;
            }

            // If SelectedForgePath is null, each `?.` yields null, which is not equal to false, so
            // the result is false.
            return SelectedForgePath?.IsSelectHintPlaceholder == false && SelectedForgePath?.IsBrowsePlaceholder == false && SelectedForgePath?.Project != null;
        }

        /// <summary>
        /// Copies the model name, then reselects the path in this instance's own list whose project
        /// has the same non-empty Id. When no entry matches, FirstOrDefault sets the selection to
        /// null. other.SelectedForgePath must not be null.
        /// </summary>
        public void AssignProperties(CollaborationInitiationUnifiedViewModel other)
        {
            ModelName = other.ModelName;
            if (other.SelectedForgePath.Project != null && Guid.Empty != other.SelectedForgePath.Project.Id)
            {
                SelectedForgePath = ForgePathMRUs.FirstOrDefault(x => x?.Project?.Id == other.SelectedForgePath.Project.Id);
            }
        }

        public ObservableCollection<HubViewModel> CloudHubs
        {
            get { return (ObservableCollection<HubViewModel>)GetValue(CloudHubsProperty); }
            set { SetValue(CloudHubsProperty, value); }
        }

        public HubViewModel SelectedCloudHub
        {
            get { return (HubViewModel)GetValue(SelectedHubProperty); }
            set { SetValue(SelectedHubProperty, value); }
        }

        public event EventHandler<EventArgs> SelectedCloudHubChanged;
        protected void OnSelectedCloudHubChanged(DependencyPropertyChangedEventArgs args)
        {
            // The OK refresh runs only when this event has a subscriber and the value actually
            // changed, so an unsubscribed instance does not re-evaluate OK on hub changes.
            if (SelectedCloudHubChanged != null && args.OldValue != args.NewValue)
            {
                SelectedCloudHubChanged(this, EventArgs.Empty);
                OkCommand?.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<PathViewModel> ForgePathMRUs
        {
            get { return (ObservableCollection<PathViewModel>)GetValue(ForgePathMRUsProperty); }
            set { SetValue(ForgePathMRUsProperty, value); }
        }

        public PathViewModel SelectedForgePath
        {
            get { return (PathViewModel)GetValue(SelectedForgePathProperty); }
            set { SetValue(SelectedForgePathProperty, value); }
        }

        public event EventHandler<EventArgs> SelectedForgePathChanged;
        protected void OnSelectedForgePathChanged(DependencyPropertyChangedEventArgs args)
        {
            // Like the hub handler, the OK command is refreshed only when the event has a
            // subscriber and the selection really changed.
            if (SelectedForgePathChanged != null && args.OldValue != args.NewValue)
            {
                SelectedForgePathChanged(this, EventArgs.Empty);
                OkCommand?.RaiseCanExecuteChanged();
            }
        }

        public string ModelName
        {
            get { return (string)GetValue(ModelNameProperty); }
            set { SetValue(ModelNameProperty, value); }
        }

        protected void OnModelNameChanged(DependencyPropertyChangedEventArgs args)
        {
            // Unlike the selection handlers, a model name change refreshes the OK command with no
            // subscriber needed.
            if (args.OldValue != args.NewValue)
            {
                OkCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Returns one fixed hub followed by the select hint. As a side effect it selects the hint
        /// before the caller assigns CloudHubs.
        /// </summary>
        private IList<HubViewModel> GetSampleHubs()
        {
            IList<HubViewModel> sampleHubs = new List<HubViewModel>();
            var hubs0 = new HubViewModel("wip1fqaskysc1");
            sampleHubs.Add(hubs0);

            var selectHintPlaceHolder = HubViewModel.SelectHintPlaceholder();
            sampleHubs.Add(selectHintPlaceHolder);
            SelectedCloudHub = selectHintPlaceHolder;

            return sampleHubs;
        }
    }

    /// <summary>
    /// A plain display item, not a dependency object. A placeholder is built only through
    /// SelectHintPlaceholder and has a null Hub.
    /// </summary>
    public class HubViewModel
    {
        private PlaceholderType _placeholderType;

        public HubViewModel(string hub)
             : this(hub, PlaceholderType.NotAPlaceholder)
        {
        }

        public static HubViewModel SelectHintPlaceholder()
        {
            return new HubViewModel(null, PlaceholderType.SelectPlaceholder);
        }

        protected HubViewModel(string hub, PlaceholderType placeholderType)
        {
            Hub = hub;
            _placeholderType = placeholderType;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        public string Hub { get; private set; }
        public bool IsSelectHintPlaceholder { get { return _placeholderType == PlaceholderType.SelectPlaceholder; } }

        /// <summary>
        /// For the placeholder this returns null; Name gives the text to show instead.
        /// </summary>
        public override string ToString()
        {
            return Hub;
        }

        /// <summary>
        /// The placeholder shows the resource hint text; a real hub shows its Hub string, and an
        /// empty string replaces a null Hub.
        /// </summary>
        public string Name
        {
            get
            {
                if (IsSelectHintPlaceholder)
                    return CollaborateUIRes.SelectProjectHint;

                return Hub ?? "";
            }
        }
    }
}
