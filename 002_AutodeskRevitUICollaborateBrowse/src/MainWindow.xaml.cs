using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Autodesk.Revit.UI.CollaborateBrowser
{
    /// <summary>
    /// The modeless browser window: shows BrowserResources\ModelBrowser.html beside the add-in, with
    /// ScriptHelper as the object its scripts call. One window at a time.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static MainWindow sInstance;

        public static MainWindow GetInstance()
        {
            if (sInstance == null)
            {
                sInstance = new MainWindow();
            }
            return sInstance;
        }

        /// <summary>Closes the window if it is open.</summary>
        public static void CloseBrowser()
        {
            if (sInstance != null)
            {
                sInstance.Close();
            }
        }

        private MainWindow()
        {
            InitializeComponent();
            Browser.ObjectForScripting = ScriptHelper.GetInstance();
            // A closed window can't be shown again, so the next GetInstance builds a new one.
            Closed += (sender, e) => sInstance = null;
        }

        /// <summary>Sets the language whose translations the page loads; a loaded page reloads.</summary>
        public void ApplyLanguage(string language)
        {
            bool changed = ScriptHelper.GetInstance().CurrentLanguage != language;
            ScriptHelper.GetInstance().CurrentLanguage = language;
            if (changed && Browser.Source != null)
            {
                Browser.Refresh();
            }
        }

        /// <summary>Shows the window inside the host's extents, restored and active.</summary>
        public void TakeFocusAndRestore(Rectangle extents)
        {
            if (Browser.Source == null)
            {
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Browser.Navigate(new Uri(Path.Combine(folder, "BrowserResources", "ModelBrowser.html")));
            }
            if (!IsVisible)
            {
                Width = Math.Min(Width, extents.Right - extents.Left);
                Height = Math.Min(Height, extents.Bottom - extents.Top);
                Left = extents.Left + (extents.Right - extents.Left - Width) / 2;
                Top = extents.Top + (extents.Bottom - extents.Top - Height) / 2;
                Show();
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }
}
