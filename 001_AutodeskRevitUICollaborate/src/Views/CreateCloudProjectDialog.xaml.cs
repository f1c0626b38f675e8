/*
 * Shows a cloud-project creation dialog bound to the given view model. When the view model
 * requests closing, its IsOK flag becomes the DialogResult and the window closes.
 */
namespace Autodesk.Revit.UI.Collaborate.Views
{
    using System.Windows;
    using Autodesk.Revit.UI.Collaborate.ViewModels;
    using Autodesk.UI.Windows;

    public partial class CreateCloudProjectDialog : ChildWindow
    {
        public CreateCloudProjectDialog(CreateCloudProjectViewModel vm)
        {
            InitializeComponent();

            DataContext = vm;

            vm.RequestClose += (sender, args) =>
            {
                DialogResult = args.IsOK;
                this.Close();
            };
        }
    }
}
