using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate.Services;

namespace Autodesk.Revit.UI.Collaborate.Views
{
    /// <summary>
    /// The team of the active document: its name and, for a cloud model, the users who may borrow
    /// its elements.
    /// </summary>
    public partial class TeamWindow : Window
    {
        public TeamWindow(UIApplication app)
        {
            InitializeComponent();
            Document document = app.ActiveUIDocument.Document;
            ModelName.Text = document.Title;
            if (document.IsModelInCloud)
            {
                var model = new ManagementServiceClient().getModelAsync(document.WorksharingProjectGUID, document.CloudModelGUID).GetAwaiter().GetResult();
                Members.ItemsSource = model.Users;
            }
        }
    }
}
