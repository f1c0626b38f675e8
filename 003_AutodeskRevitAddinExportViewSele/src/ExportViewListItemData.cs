using System.Windows;
using System.Windows.Media;

namespace Autodesk.Revit.Addin.ExportViewSelector
{
    /// <summary>
    /// A list item for one view; holds the default look of a name label in the lists.
    /// </summary>
    public class ExportViewListItemData
    {
        internal static readonly Brush _defaultViewNameColor = Brushes.Black;
        internal static readonly FontWeight _defaultViewNameFontWeight = FontWeights.Normal;
    }
}
