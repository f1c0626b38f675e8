/*
 * Browses a Forge DM hierarchy in a list. Double-clicking an item makes it the current container
 * through SelectedForgeDmItem. A single selection sets SelectedChildForgeDmItem, and the Up button
 * moves the current container to its parent. The view model can inherit state from an earlier
 * dialog and closes the dialog through RequestClose. ModelName and SelectedCloudProject are read
 * afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.UI.Windows;

namespace Autodesk.Revit.UI.Collaborate.Views
{
    public partial class InitCollabForgeDmDialog : ChildWindow
    {
        private UIApplication _revitUIApplication;

        public InitCollabForgeDmDialog(UIApplication app, InitCollabForgeDmDialog lastDialog = null)
        {
            _revitUIApplication = app;
            InitializeComponent();
            var vm = new InitCollabForgeDmViewModel(app);

            DataContext = vm;
            Title = CollaborateUIRes.CollaborateOnA360WindowTitle;
            // Preserve previous values
            if (lastDialog?.DataContext is InitCollabForgeDmViewModel lastVM)
            {
                vm.AssignProperties(lastVM);
            }
            vm.RequestClose += (sender, args) =>
            {
                DialogResult = args.IsOK;
                Close();
            };
        }

        //Outputs
        public string ModelName => ViewModel?.ModelName ?? "";
        public IProject SelectedCloudProject => ViewModel?.SelectedCloudProject;

        private InitCollabForgeDmViewModel ViewModel => DataContext as InitCollabForgeDmViewModel;

        private void ForgeDmListBoxItem_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = (ListBoxItem)sender;
            // Navigating replaces the current container with the clicked item. The cast throws if
            // the item's data is not an IForgeDmUiItem.
            ViewModel.SelectedForgeDmItem = (IForgeDmUiItem)item.DataContext;
        }

        private void ForgeDmListBoxItem_OnSelected(object sender, RoutedEventArgs e)
        {
            var item = (ListBoxItem) sender;
            // Selection only marks a child; it does not change the current container.
            ViewModel.SelectedChildForgeDmItem = (IForgeDmUiItem) item.DataContext;
        }

        private void UpButton_OnClick(object sender, RoutedEventArgs e)        
        {
            // At the top level the parent is null, so Up leaves the current container unchanged.
            if (ViewModel.SelectedForgeDmItem.Parent != null)
            {
                ViewModel.SelectedForgeDmItem = ViewModel.SelectedForgeDmItem.Parent;
            }
        }
    }
}
