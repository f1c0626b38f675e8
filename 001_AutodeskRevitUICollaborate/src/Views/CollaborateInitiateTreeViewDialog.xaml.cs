/*
 * Lets the user pick a cloud folder. A CollaborateInitiateTreeViewModel becomes the DataContext
 * and can inherit state from an earlier instance of the dialog. Tree selection changes are pushed
 * into the view model. The view model ends the dialog through RequestClose, and afterwards the
 * caller reads SelectedFolder and SelectedPath.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.UI.Windows;

namespace Autodesk.Revit.UI.Collaborate.Views
{
    public partial class CollaborateInitiateTreeViewDialog : ChildWindow
    {
        UIApplication _revitUIApplication = null;

        public CollaborateInitiateTreeViewDialog(UIApplication app, CollaborateInitiateTreeViewDialog lastDialog = null)
        {
            
            _revitUIApplication = app;
            InitializeComponent();
            CollaborateInitiateTreeViewModel vm = new CollaborateInitiateTreeViewModel(app);

            DataContext = vm; 
            Title = CollaborateUIRes.CollaborateUsingCloudWorksharing;

            // State is copied only when the earlier dialog's DataContext is the same view model
            // type; otherwise the new view model keeps its defaults.
            if (lastDialog?.DataContext is CollaborateInitiateTreeViewModel lastVM)
            {
                 vm.AssignProperties(lastVM);
            }

            // Checked after rendering so the warning appears over a visible window; no path is
            // treated as having no usable cloud projects, and the dialog closes as cancelled.
            this.ContentRendered += (o, e) =>
               {
                   if (vm.Paths.Count == 0)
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
            // The view model decides when to close, and IsOK becomes the DialogResult that
            // ShowDialog returns to the caller.
            vm.RequestClose += (sender, args) =>
            {
                DialogResult = args.IsOK;
                Close();
            };
        }

        //Outputs
        public string SelectedFolder => ViewModel?.SelectedPath?.Name ?? "";
        /// <summary>
        /// Null when nothing is selected or when the DataContext is not the expected view model.
        /// </summary>
        public PathViewModel SelectedPath => ViewModel?.SelectedPath;

        private CollaborateInitiateTreeViewModel ViewModel => DataContext as CollaborateInitiateTreeViewModel;

        private void FoldersTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The comparison is by reference, so re-raising the same item does not reassign the
            // selection.
            if(e.NewValue != e.OldValue)
            {
                // A null NewValue clears the selection. A tree item that is not a PathViewModel
                // makes the cast throw.
                ViewModel.SelectedPath = (PathViewModel) e.NewValue;
            }
        }
    }
}
