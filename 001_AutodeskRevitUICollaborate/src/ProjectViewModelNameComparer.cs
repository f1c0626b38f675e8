/*
 * Orders project view models for a list: placeholder entries are sorted by their kind, and all
 * other entries are compared by their projects through the database-level ProjectNameComparer.
 */
using System.Collections.Generic;
using User=Autodesk.Revit.UI.Collaborate.ViewModels;
using DB=Autodesk.Revit.DB;
namespace Autodesk.Revit.UI.Collaborate
{
    public partial class ProjectViewModelNameComparer : IComparer<User.ProjectViewModel>
    {
        private DB.Collaborate.ProjectNameComparer _projectNameComparer;
        public ProjectViewModelNameComparer()
        {
            _projectNameComparer = new DB.Collaborate.ProjectNameComparer();
        }

        public int Compare(User.ProjectViewModel a, User.ProjectViewModel b)
        {
            // Entries that represent a hint are placed at the top of the list,
            // entries that represent project creation at the bottom.
            const int bLessThanA = 1;
            const int bGreaterOrEqualToA = -1;

            // A null entry skips the placeholder rules and is passed on as a null project.
            if (a != null && b != null)
            {
                if (a.IsSelectHintPlaceholder && b.IsSelectHintPlaceholder)
                {
                    return 0;
                }
                // Hint checks come first, so a hint also sorts before a create entry: with a as
                // create and b as hint, the b check returns 1 and a goes after b.
                if (a.IsSelectHintPlaceholder)
                {
                    return bGreaterOrEqualToA;
                }
                if (b.IsSelectHintPlaceholder)
                {
                    return bLessThanA;
                }

                if (a.IsCreatePlaceholder && b.IsCreatePlaceholder)
                {
                    return 0;
                }
                if (a.IsCreatePlaceholder)
                {
                    return bLessThanA;
                }
                if (b.IsCreatePlaceholder)
                {
                    return bGreaterOrEqualToA;
                }
            }

            return this._projectNameComparer.Compare(a?.Project, b?.Project);
        }
    }
}
