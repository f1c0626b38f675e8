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
    public partial class SelectedCloudProjectNameConverter : IValueConverter
    {
    }
}
