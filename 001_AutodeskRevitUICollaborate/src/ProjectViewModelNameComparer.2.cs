using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate
{
    /// <summary>
    /// Orders projects by name but always puts the select-hint placeholder first, so it stays at
    /// the top of a sorted list.
    /// </summary>
    public partial class ProjectViewModelNameComparer : IComparer<ProjectViewModel>
    {
    }
}
