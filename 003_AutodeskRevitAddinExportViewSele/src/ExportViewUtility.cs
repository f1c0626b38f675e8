using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Addin.ExportViewSelector
{
    /// <summary>
    /// Utility class for the ExportViewSelector plugin.
    /// </summary>
    static class ExportViewUtility
    {
        #region Members
        /// <summary>
        /// Must match the vendor id the add-in is registered with, since both schemas restrict
        /// writes to this vendor.
        /// </summary>
        public static string VendorId
        {
            get { return "ADSK"; }
        }
        #endregion Members

        #region Public Methods

        /// <summary>
        /// Produces a WPF URI to the given image resource.
        /// </summary>
        /// <param name="iconName">The name of the image.</param>
        /// <returns>A string representing the image.</returns>
        public static string ProduceIconUri(string iconName)
        {
            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            var uriStr = "pack://application:,,,/"
                + assemblyName
                + ";component/Resources/Icons/"
                + iconName;
            return uriStr;
        }

        /// <summary>
        /// Retrieves a Windows Framework based icon from a native Windows based Sys.Drawing.Icon
        /// </summary>
        /// <param name="icon">A native Windows based Icon</param>
        /// <returns>A Windows Framework based icon.</returns>
        public static ImageSource Convert(Icon icon)
        {
            // A null icon gives null rather than throwing.
            if (icon == null)
            {
                return null;
            }
            // An empty rectangle takes the whole icon.
            ImageSource img = Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            return img;
        }

        /// <summary>
        /// Creates an array list of current ViewSheetSet instances given a Document.
        /// </summary>
        /// <param name="doc">The  Document to retrieve views from.</param>
        /// <returns>The ViewSheetSets or an empty list if none exist.</returns>
        public static List<ViewSheetSet> GetViewSheetSetList(Document doc)
        {
            List<ViewSheetSet> viewSheetSets = new List<ViewSheetSet>();
            // A null document gives an empty list, never null.
            if (doc == null)
                return viewSheetSets;
            FilteredElementCollector col = new FilteredElementCollector(doc);

            FilteredElementIterator itr = col.OfClass(typeof(ViewSheetSet)).GetElementIterator();
            while (itr.MoveNext())
            {
                ViewSheetSet curr = itr.Current as ViewSheetSet;
                // The class filter already narrows to ViewSheetSet, so the cast check only skips
                // anything else.
                if (curr != null)
                {
                    viewSheetSets.Add(curr);
                }
            }
            return viewSheetSets;
        }
        #endregion Public Methods
    }
}
