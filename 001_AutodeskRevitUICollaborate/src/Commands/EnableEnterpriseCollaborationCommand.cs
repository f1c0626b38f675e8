/*
 * Wraps enabling enterprise collaboration on the active Revit document as a WPF command:
 * CanExecute is true whenever an active UI document exists, and Execute passes that document to
 * the database-level EnableEnterpriseCollaboration call. CanExecuteChanged subscribers are kept in
 * the delegate field k and invoked by RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Utils;
using DB = Autodesk.Revit.DB;
namespace Autodesk.Revit.UI.Collaborate.Commands
{
    partial class EnableEnterpriseCollaborationCommand : ICommand
    {
        private UIApplication _revitUIApplication = null;
        public EnableEnterpriseCollaborationCommand(UIApplication app)
        {
            this._revitUIApplication = app;
        }

        public bool CanExecute(object parameter)
        {
			// Unlike the cloud command, no further check is made on the document, so any open
			// document enables the command.
			if (_revitUIApplication.ActiveUIDocument == null)
			{
				return false;
			}

            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add 
            { 
                // Subscribe without locks: retry the combine until CompareExchange confirms that k
                // was not changed by another thread in between.
                EventHandler eventHandler = this.k; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.k, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2);
            }
            remove 
            { 
                EventHandler eventHandler = this.k; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.k, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2); 
            }
        }
        private EventHandler k;

        public void Execute(object parameter)
        {
			// Entry guard against possible invocations when a command is still enabled but
			// a document is not opened. Can happen during shutdown when projects get closed.
            if (this._revitUIApplication.ActiveUIDocument == null)
			{
				return;
			}

			var document = this._revitUIApplication.ActiveUIDocument.Document;
			// Exceptions from the enable call are not caught here; they propagate to whoever
			// invoked Execute.
			DB.Collaborate.CollaborateUtils.EnableEnterpriseCollaboration(document);
        }

        public void RaiseCanExecuteChanged()
        {
            if (this.k != null)
            {
                // Runs every subscribed handler synchronously with this command as sender; with no
                // subscribers nothing happens.
                this.k( this, EventArgs.Empty );
            }
        }
    }
}
