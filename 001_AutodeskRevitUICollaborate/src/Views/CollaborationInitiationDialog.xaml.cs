/*
 * Collects a model name and a target cloud project. The project combo box and the view model are
 * kept in step both ways: the combo's SelectionChanged handler writes into the view model, while
 * the view model's SelectedCloudProjectChanged event and the combo's Loaded event write back. Each
 * direction is guarded by an inequality check, so one change does not bounce back and forth.
 * Choosing the create placeholder runs the create-project command instead of selecting it. The
 * caller reads ModelName and SelectedCloudProject after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Commands;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.UI.Windows;

namespace Autodesk.Revit.UI.Collaborate.Views
{

    public partial class CollaborationInitiationDialog : ChildWindow
    {
        UIApplication _revitUIApplication = null;

        public CollaborationInitiationDialog(UIApplication app, CollaborationInitiationDialog lastDialog = null)
        {
            _revitUIApplication = app;
            InitializeComponent();

            var vm = new CollaborationInitiationViewModel(app);

            DataContext = vm;
            Title = CollaborateUIRes.CollaborateOnA360WindowTitle;

            //Preserve values when switching radio button
            if (lastDialog != null)
            {
                if (lastDialog.DataContext is CollaborationInitiationViewModel lastVM)
                {
                    vm.AssignProperties(lastVM);
                }
            }

            this.ContentRendered += (o, e) =>
            {
                // A list of zero or one entries counts as having no usable project, so a list
                // holding a single item still shows the warning and closes the dialog as
                // cancelled.
                if (vm.CloudProjects.Count <= 1)
                {
                    TaskDialog noCloudProjectsAccess = new TaskDialog(CollaborateUIRes.NoA360ProjectAccessTitle)
                    {
                        MainInstruction = CollaborateUIRes.NoA360ProjectAccessMessage,
                        MainContent = CollaborateUIRes.NoA360ProjectAccessMessageContent,
                        AllowCancellation = true,
                        CommonButtons = TaskDialogCommonButtons.Ok,
                        DefaultButton = TaskDialogResult.Ok,
                        TitleAutoPrefix = false
                    };

                    TaskDialogResult tdResult = noCloudProjectsAccess.Show();

                    DialogResult = false;
                    Close();
                }
            };
            
            // The view model can already hold a selection before the combo is ready, for example
            // one copied from the earlier dialog. The Contains check avoids setting an item the
            // combo does not hold.
            A360ProjectCombo.Loaded += (o, e) =>
            {
                if (vm.SelectedCloudProject != null &&
                    A360ProjectCombo.SelectedItem != vm.SelectedCloudProject &&
                    A360ProjectCombo.Items.Contains(vm.SelectedCloudProject))
                {
                    A360ProjectCombo.SelectedItem = vm.SelectedCloudProject;
                }
            };
            vm.RequestClose += (sender, args) =>
            {
                DialogResult = args.IsOK;
                Close();
            };
            // Setting SelectedItem raises SelectionChanged, which writes back to the view model
            // only when the value differs, so the round trip stops after one pass.
            vm.SelectedCloudProjectChanged += (sender, args) =>
            {
                if (A360ProjectCombo.SelectedItem != vm.SelectedCloudProject &&
                    A360ProjectCombo.Items.Contains(vm.SelectedCloudProject))
                {
                    A360ProjectCombo.SelectedItem = vm.SelectedCloudProject;
                }
            };
        }

        private void A360ProjectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so events from selectors nested inside the combo's items
            // are ignored here.
            if (e.OriginalSource == A360ProjectCombo)
            {
                var vm = DataContext as CollaborationInitiationViewModel;
                if (vm != null && A360ProjectCombo.SelectedItem is ProjectViewModel selectedProject)
                {
                    // The create entry opens the create-project dialog; a created project joins
                    // the list selected, otherwise the previous choice comes back.
                    if (selectedProject.IsCreatePlaceholder)
                    {
                        var createProject = new ShowCreateCloudProjectCommand(_revitUIApplication);
                        // Runs the create-project dialog with this window as its parameter, then
                        // hands whatever NewCloudProject it produced to the view model.
                        createProject.Execute(this);
                        vm.AddCloudProject(createProject.NewCloudProject);
                        // Resyncs the combo with the view model's selection so the placeholder
                        // does not stay selected. The early return keeps the placeholder out of
                        // the journal.
                        A360ProjectCombo.SelectedItem = vm.SelectedCloudProject;
                        return;
                    }
                    // Every real project choice is written to the journal, even when it matches
                    // the current selection.
                    _revitUIApplication.Application.WriteJournalComment("Selected Project -" + CollaborateUtils.ObjectPropertiesAsString(selectedProject.Project), true);
                    if (vm.SelectedCloudProject != selectedProject)
                    { 
                        vm.SelectedCloudProject = selectedProject;
                    }              
                }
            }
        }

        //Outputs
        public string ModelName
        {
            // Returns an empty string rather than null when the view model is missing.
            get
            {
                var vm = DataContext as CollaborationInitiationViewModel;
                if (vm != null)
                {
                    return vm.ModelName;
                }
                return "";
            }
        }
        public IProject SelectedCloudProject
        {
            get
            {
                var vm = DataContext as CollaborationInitiationViewModel;
                // Null when there is no view model, no selected entry, or the selected entry wraps
                // no project.
                if (vm != null && vm.SelectedCloudProject != null && vm.SelectedCloudProject.Project != null)
                {
                    return vm.SelectedCloudProject.Project;
                }
                return null;
            }
        }
    }
}
