// Stand-in for the maker's WPF child window: a window owned by a native parent, with F1 help.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Autodesk.UI.Windows
{
    public class ChildWindow : Window
    {
        /// <summary>Makes the native window the owner of this one.</summary>
        public void SetParent(IntPtr parent)
        {
            new WindowInteropHelper(this).Owner = parent;
        }

        /// <summary>Shows the window's help; true when help was shown.</summary>
        protected virtual bool OnContextHelp()
        {
            return false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                e.Handled = OnContextHelp();
            }
            base.OnKeyDown(e);
        }
    }
}
