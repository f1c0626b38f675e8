/*
 * Backs a dialog for naming a new cloud project. The name the user types is bound to
 * NewProjectName, a dependency property, and the OK command only asks for the dialog to close with
 * true, leaving NewProjectName holding the entered text.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.WPFFramework;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Manager;
using Autodesk.Revit.DB.Collaborate.Manager.Interface;
using Autodesk.Revit.DB.Collaborate.Interface;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public class CreateCloudProjectViewModel : CloseableViewModel
    {
        #region Private Members

        private UIApplication _revitUIApplication;

        #endregion
        #region Constructor
        public CreateCloudProjectViewModel(UIApplication app)
        {
            _revitUIApplication = app;

            // No can-execute check is given to this command, so OK always closes the dialog with
            // true, even when NewProjectName is null or empty.
            OKCommand = new DelegateCommand((object e) =>
            {
                this.OnRequestClose(true);
            });
        }
        #endregion
        #region Commands
        public DelegateCommand OKCommand { get; set; }
        #endregion

        #region Dependency Properties

        /// <summary>
        /// Registered without metadata, so the default value is null and no change callback runs
        /// when the name is edited.
        /// </summary>
        public static readonly DependencyProperty NewProjectNameProperty =
            DependencyProperty.Register("NewProjectName", typeof(string), typeof(CreateCloudProjectViewModel));

        public string NewProjectName
        {
            get { return (string)GetValue(NewProjectNameProperty); }
            set { SetValue(NewProjectNameProperty, value); }
        }
        #endregion
    }
}
