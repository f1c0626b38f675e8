/*
 * Asks how the model should be collaborated on and returns the answer through DialogResult and
 * UseCloudCollaboration. When the view model requests close with cloud collaboration chosen but
 * without cloud access, the window closes as cancelled and then shows a warning. Otherwise it
 * closes with the view model's IsOK.
 */
using System.Windows;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.UI.Windows;

namespace Autodesk.Revit.UI.Collaborate.Views
{
    public partial class CollaborateWindow : ChildWindow
    {
        UIApplication _revitUIApplication = null;

        public CollaborateWindow(UIApplication app)
        {
            _revitUIApplication = app;
            InitializeComponent();

            var vm = new CollaborateViewModel(app);
            DataContext = vm;

            Title = CollaborateUIRes.CollaborateWindowTitle;

            vm.RequestClose += (sender, args) =>
            {
                if (vm.UseCloudCollaboration && !vm.HasR360Access)
                {
                    TaskDialog noRevit360Access = new TaskDialog(CollaborateUIRes.CollaborateNoRevit360Access)
                    {
                        MainInstruction = CollaborateUIRes.CollaborateCannotUseA360,
                        AllowCancellation = true,
                        CommonButtons = TaskDialogCommonButtons.Ok,
                        DefaultButton = TaskDialogResult.Ok,
                        TitleAutoPrefix = false
                    };
                    // The window is closed before the warning is shown, so the message appears on
                    // its own rather than over the dialog.
                    DialogResult = false;
                    Close();
                    TaskDialogResult tdResult = noRevit360Access.Show();
                }
                else
                {
                    DialogResult = args.IsOK;
                }
                Close();
            };
        }

        /// <summary>
        /// Read by the caller after closing. It is false when the DataContext is not a
        /// CollaborateViewModel.
        /// </summary>
        public bool UseCloudCollaboration => (DataContext as CollaborateViewModel)?.UseCloudCollaboration ?? false;
    }
}
