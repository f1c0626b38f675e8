/*
 * Declares a tree item with a name, a parent link and observable children, plus hub, project,
 * selection, depth, margin, icon and Document, with PopulateChildren to fill children.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public interface IForgeDmUiItem
    {
        string Name { get; }
        IForgeDmUiItem Parent { get; }
        bool AreChildrenResolved { get; set; }
        ObservableCollection<IForgeDmUiItem> Children { get; }
        ForgeDmHub Hub { get; set; }
        ForgeDmProject Project { get; set; }
        bool IsSelected { get; set; }
        int Depth { get; set; }
        Thickness Margin { get; }
        ImageSource IconSource { get; }
        Document Document { get; }
        void PopulateChildren();
    }
}
