using System;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Views;


namespace Autodesk.Revit.UI.Collaborate.Commands
{
    /// <summary>
    /// Switches the active document to collaboration on the in-house server. The work itself is
    /// done by CollaborateUtils.EnableEnterpriseCollaboration.
    /// </summary>
    class EnableEnterpriseCollaborationCommand : System.Windows.Input.ICommand
    {
        private Autodesk.Revit.UI.UIApplication _revitUIApplication;

        public EnableEnterpriseCollaborationCommand(Autodesk.Revit.UI.UIApplication app)
        {
            _revitUIApplication = app;
        }

        public bool CanExecute(object parameter)
        {
            // Any active document enables this; the cloud command's eligibility and entitlement
            // checks do not apply.
            return _revitUIApplication.ActiveUIDocument != null;
        }

        public event EventHandler CanExecuteChanged;


        public void Execute(object parameter)
        {
            // This is checked again because callers such as ShowCollaborateCommand run Execute
            // without CanExecute.
            if (_revitUIApplication.ActiveUIDocument != null)
            {
                CollaborateUtils.EnableEnterpriseCollaboration(_revitUIApplication.ActiveUIDocument.Document);
            }
        }

        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
