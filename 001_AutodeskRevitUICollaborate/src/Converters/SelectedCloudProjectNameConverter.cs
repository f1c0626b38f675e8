using System;
using System.Windows.Data;
using User = Autodesk.Revit.UI.Collaborate.ViewModels;
namespace Autodesk.Revit.UI.Collaborate.Converters
{
    /// <summary>
    /// One-way converter that shows the name of the selected project.
    /// </summary>
    partial class SelectedCloudProjectNameConverter : IValueConverter
    {
        // Convert the selected project view model into its project name
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            User.ProjectViewModel localProjectInfo = value as User.ProjectViewModel;
            // With no selection or no project, the MyA360Project resource text is shown.
            if (localProjectInfo == null || localProjectInfo.Project == null)
            {
                return CollaborateUIRes.MyA360Project;
            }
            else
            {
                return localProjectInfo.Project.Name;
            }
        } // end of conversion of view model

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // Bindings using this converter must be one-way, because converting back throws.
            throw new NotImplementedException();
        } // no ConvertBack() needed
    }
}
