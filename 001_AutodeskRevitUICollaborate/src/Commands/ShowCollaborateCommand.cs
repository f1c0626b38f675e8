/*
 * Entry point of the collaborate flow: Execute first makes sure the active document is saved
 * through SaveLocalFileCommand, then shows the collaborate window owned by the Revit main window
 * and runs either the cloud or the enterprise enable command according to the user's choice. The
 * flow stops if the save leaves the document unsaved or if the window is not confirmed. CanExecute
 * is always true, so availability is not tied to the document here.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Collaborate.Utils;
using DB=Autodesk.Revit.DB;
using Views = Autodesk.Revit.UI.Collaborate.Views;
using Autodesk.Revit.UI;
namespace Autodesk.Revit.UI.Collaborate.Commands
{
    public partial class ShowCollaborateCommand : ICommand
    {
        private UIApplication _revitUIApplication = null;
        private IntPtr _ownerWindowHandle;
        public ShowCollaborateCommand(UIApplication app, IntPtr ownerWindowHandle)
        {
            this._revitUIApplication = app;
            this._ownerWindowHandle = ownerWindowHandle;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add 
            { 
                EventHandler eventHandler = this.l; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.l, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2);
            }
            remove 
            { 
                EventHandler eventHandler = this.l; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.l, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2); 
            }
        }
        private EventHandler l;


		public void Execute(object parameter)
		{
			var saveLocalFileCommand = new SaveLocalFileCommand(this._revitUIApplication);
			saveLocalFileCommand.Execute(null);
			// Asking CanExecute after the save shows whether a save is still needed. For example,
			// if Save As of a never-saved model is cancelled, DocumentWasNeverSaved stays true and
			// the flow ends before the window opens. The argument is ignored by CanExecute.
			if (saveLocalFileCommand.CanExecute(this._revitUIApplication))
			{
				return;
			}

			ChooseAndCollaborate();
		}

		/// <summary>
		/// Lets the user pick cloud or server-based collaboration and runs the matching command.
		/// Apart from Execute, so the save step runs without loading the window.
		/// </summary>
		private void ChooseAndCollaborate()
		{
			var collaborateWindow = new Views.CollaborateWindow(this._revitUIApplication);
			System.Windows.Interop.WindowInteropHelper oHelper = new System.Windows.Interop.WindowInteropHelper(collaborateWindow);
			if (oHelper != null)
			{
				oHelper.Owner = this._ownerWindowHandle;
			}
            collaborateWindow.ShowDialog();
			// A window that is closed or cancelled leaves DialogResult null or false; only an
			// explicit true goes on to enabling collaboration.
			if (collaborateWindow.DialogResult == null || collaborateWindow.DialogResult == false)
			{
				return;
			}

			if (collaborateWindow.UseCloudCollaboration)
			{
				// The enable commands are built fresh and their Execute is called directly,
				// without asking their CanExecute; the cloud command also receives the owner
				// handle used by its SetRevitWindowAsOwner.
				var enableCloudCollab = new EnableCloudCollaborationCommand(this._revitUIApplication, this._ownerWindowHandle);
				enableCloudCollab.Execute(null);
			}
			else
			{
				var enableEnterpriseCollab = new EnableEnterpriseCollaborationCommand(this._revitUIApplication);
				enableEnterpriseCollab.Execute(null);
			}
		}

        public void RaiseCanExecuteChanged()
        {
            if (this.l != null)
            {
                this.l( this, EventArgs.Empty );
            }
        }
    }
}
