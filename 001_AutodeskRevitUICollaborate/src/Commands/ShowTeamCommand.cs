/*
 * Implements a WPF ICommand that opens a modal TeamWindow built from the stored Revit
 * UIApplication, owned by a native window handle given at construction. CanExecute always returns
 * true, so RaiseCanExecuteChanged only serves to prompt bound controls to query again.
 */
using System;
using System.Windows.Interop;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Views;
using System.Windows;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    public class ShowTeamCommand : ICommand
    {


        private UIApplication _revitUIApplication;
        private IntPtr _ownerWindowHandle;


        public ShowTeamCommand(UIApplication app, IntPtr ownerWindowHandle) 
        {
            _revitUIApplication = app;
            _ownerWindowHandle = ownerWindowHandle;
        }
        

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            var window = new TeamWindow(_revitUIApplication);
            var helper = new WindowInteropHelper(window);
            if (helper != null)
            {
                // Owning the WPF window by the Win32 handle keeps the dialog above that window.
                helper.Owner = _ownerWindowHandle;
            }
            // Blocks until the team window closes.
            window.ShowDialog();
        }


        public void RaiseCanExecuteChanged()
        {
            // The event is null when nothing has subscribed.
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
