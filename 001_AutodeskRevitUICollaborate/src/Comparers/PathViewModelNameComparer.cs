/*
 * Orders path view models by project name, except that a select-hint placeholder always sorts
 * before any other entry, so it stays at the top of a sorted list. Everything that is not a
 * placeholder is ordered by a ProjectNameComparer on the view models' Project values.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate.ViewModels;

namespace Autodesk.Revit.UI.Collaborate.Comparers
{
    /// <summary>
    /// Compares 2 path view models based on their corresponding project name.
    /// </summary>
    public class PathViewModelNameComparer : IComparer<PathViewModel>
    {
        private readonly ProjectNameComparer _projectNameComparer;


        public PathViewModelNameComparer()
        {
            _projectNameComparer = new ProjectNameComparer();         
        }

        public int Compare(PathViewModel a, PathViewModel b)
        {
            // The placeholder rules apply only when both sides are non-null; if either is null,
            // its Project is passed on as null and ProjectNameComparer decides.
            if (a != null && b != null)
            {
                // Two placeholders are equal, and a single placeholder is smaller than any real
                // entry, e.g. Compare(placeholder, projectView) returns -1.
                if (a.IsSelectHintPlaceholder && b.IsSelectHintPlaceholder)
                    return 0;
                if (a.IsSelectHintPlaceholder)
                    return -1;
                if (b.IsSelectHintPlaceholder)
                    return 1;
            }

            return _projectNameComparer.Compare(a != null ? a.Project : null, b != null ? b.Project : null);
        }
    }
}
