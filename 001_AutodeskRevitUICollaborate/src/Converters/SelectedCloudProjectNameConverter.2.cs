using System;
using System.Globalization;
using System.Windows.Data;
using Autodesk.Revit.UI.Collaborate.ViewModels;

namespace Autodesk.Revit.UI.Collaborate.Converters
{
    /// <summary>
    /// Shows the selected project's name, or the default MyA360Project text when there is no view
    /// model or it has no project. ConvertBack throws, so bind one way only.
    /// </summary>
    public class SelectedCloudProjectNameConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            var project = value as ProjectViewModel;
            if (project == null || project.Project == null)
                return CollaborateUIRes.MyA360Project;
            return project.Project.Name;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
