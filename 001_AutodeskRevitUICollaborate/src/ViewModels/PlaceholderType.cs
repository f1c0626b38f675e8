/*
 * Four placeholder kinds; NotAPlaceholder, listed first, is the default value 0.
 */
using System.Windows;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public enum PlaceholderType
    {
        NotAPlaceholder,
        SelectPlaceholder,
        CreatePlaceholder,
        BrowsePlaceholder
    }
}
