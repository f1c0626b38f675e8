using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate
{
    /// <summary>
    /// Orders projects by name but always puts the select-hint placeholder first, so it stays at
    /// the top of a sorted list.
    /// </summary>
    public class ProjectViewModelNameComparer : IComparer<ProjectViewModel>
    {
        private ProjectNameComparer _projectNameComparer;

        public ProjectViewModelNameComparer()
        {
            _projectNameComparer = new ProjectNameComparer();
        }

        public int Compare(ProjectViewModel a, ProjectViewModel b)
        {
            if (a != null && b != null)
            {
                if (a.IsSelectHintPlaceholder && b.IsSelectHintPlaceholder)
                {
                    return 0;
                }
                if (a.IsSelectHintPlaceholder)
                {
                    return -1;
                }
                if (b.IsSelectHintPlaceholder)
                {
                    return 1;
                }
            }
            // Null entries and ordinary projects fall through to the project name comparer; two
            // placeholders compare equal.
            return _projectNameComparer.Compare(a?.Project, b?.Project);
        }
    }
}
