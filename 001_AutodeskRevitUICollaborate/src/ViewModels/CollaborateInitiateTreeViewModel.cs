/*
 * Lists the cloud projects of the active document as top-level paths in a tree dialog and lets the
 * user pick one before confirming. The constructor builds Paths from
 * CollaborateUtils.GetCloudProjects and then creates OkCommand. OkCommand is enabled only while
 * SelectedPath is set. A change to SelectedPath through its dependency property raises
 * SelectedPathChanged and asks the OK button to re-query. OK closes the view through the base
 * class's RequestClose with a true result.
 */
using System;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.WPFFramework;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public class CollaborateInitiateTreeViewModel : CloseableViewModel
    {
        private readonly UIApplication _revitApplication;

        #region Properties
        public static readonly DependencyProperty PathsProperty = DependencyProperty.Register("Paths", typeof(ObservableCollection<PathViewModel>), typeof(CollaborateInitiateTreeViewModel));
        public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register("SelectedPath", typeof(PathViewModel), typeof(CollaborateInitiateTreeViewModel), new UIPropertyMetadata(null, (s, e) => ((CollaborateInitiateTreeViewModel)s).OnSelectedPathChanged(e)));

        public DelegateCommand OkCommand { get; set; }

        public CollaborateInitiateTreeViewModel(UIApplication revitApplication)
        {
            this._revitApplication = revitApplication;
            this.InitializeProperties();
            this.SetupCommands();
        }

        protected void InitializeProperties()
        {
            this.InitializePathProperties();
        }

        protected void InitializePathProperties()
        {
            List<PathViewModel> modelPathList = new List<PathViewModel>();

            // Needs an active UI document, because the cloud projects are looked up from its
            // Document.
            List<IProject> projects = new List<IProject>(CollaborateUtils.GetCloudProjects(_revitApplication.ActiveUIDocument.Document));

            foreach (IProject p in projects)
            {
                List<PathViewModel> projectViewModelList = new List<PathViewModel>();
                ObservableCollection<PathViewModel> projectCollection = new ObservableCollection<PathViewModel>(projectViewModelList);

                // Each project becomes one top-level node with empty strings and an empty child
                // collection, so Paths holds one entry per project in the order returned.
                PathViewModel projectNameModel = new PathViewModel(p, "", "", projectCollection);
                modelPathList.Add(projectNameModel);
            }

            this.Paths = new ObservableCollection<PathViewModel>(modelPathList);
        }

        protected void SetupCommands()
        {
            this.OkCommand = new DelegateCommand(this.OkButtonCommand, this.CanExecuteOkButtonCommand);
        }

        /// <summary>
        /// Repeats the guard because the method is public and can be called without going through
        /// the command. A call with no selection writes an error to the journal and leaves the view
        /// open.
        /// </summary>
        public void OkButtonCommand(object obj)
        {
            if (!this.CanExecuteOkButtonCommand(null))
            {
                CollaborateUtils.JournalCollaborationStatus("OKButtonCommand", "ERROR: Remote location invalid, OK Button should be disabled.");
                return;
            }

            this.OnRequestClose(true);
        }

        public bool CanExecuteOkButtonCommand(object obj)
        {
            return !(this.SelectedPath == null);
        }

        public IProject Project
        {
            get;
            set;
        }
        #endregion

        #region Dependency Properties

        public event EventHandler<EventArgs> SelectedPathChanged;

        public ObservableCollection<PathViewModel> Paths
        {
            get { return (ObservableCollection<PathViewModel>)GetValue(PathsProperty); }
            set { SetValue(PathsProperty, value); }
        }

        public PathViewModel SelectedPath
        {
            get { return (PathViewModel)GetValue(SelectedPathProperty); }
            set { SetValue(SelectedPathProperty, value); }
        }

        /// <summary>
        /// The CanExecuteChanged refresh sits inside the subscriber check. With no listener on
        /// SelectedPathChanged, selecting a path does not make this method re-query the OK button.
        /// </summary>
        protected void OnSelectedPathChanged(DependencyPropertyChangedEventArgs args)
        {
            if (SelectedPathChanged != null)
            {
                if (args.OldValue != args.NewValue)
                {
                    this.SelectedPathChanged(this, EventArgs.Empty);
                    if (OkCommand != null)
                        OkCommand.RaiseCanExecuteChanged();
                }
            }
        }

        #endregion Dependency Properties

        /// <summary>
        /// Copies the other instance's SelectedPathChanged subscribers onto this one and replaces
        /// any that were already attached here. Nothing else is carried over.
        /// </summary>
        public void AssignProperties(CollaborateInitiateTreeViewModel other)
        {
            this.SelectedPathChanged = other.SelectedPathChanged;
        }
    }
}
