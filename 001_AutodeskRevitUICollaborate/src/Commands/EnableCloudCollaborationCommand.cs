/*
 * Holds the Revit UI application and the Revit main window handle for a WPF command whose
 * CanExecute answers from the active document. CanExecuteChanged subscribers live in the delegate
 * field j, which is updated without locks and invoked by RaiseCanExecuteChanged. Helper methods
 * show a duplicate-model-name message and make a WPF window owned by the stored handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate.Utils;
using View = Autodesk.Revit.UI.Collaborate.Views;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    partial class EnableCloudCollaborationCommand : ICommand
    {
        private UIApplication _revitUIApplication = null;
        private IntPtr _ownerWindowHandle;

        [DllImport( "user32.dll" )]
        static extern bool EnableWindow( IntPtr hWnd, bool bEnable );

        public EnableCloudCollaborationCommand(UIApplication app, IntPtr ownerWindowHandle)
        {
            this._revitUIApplication = app;
            this._ownerWindowHandle = ownerWindowHandle;
        }

        public bool CanExecute(object parameter)
        {
			// With no application or no open document there is nothing to check, so the command
			// reports disabled instead of dereferencing a null ActiveUIDocument; otherwise
			// CollaborateUtils.CanEnableCloudCollaboration decides.
			if (this._revitUIApplication == null || this._revitUIApplication.ActiveUIDocument == null)
			{
				return false;
			}

			var document = this._revitUIApplication.ActiveUIDocument.Document;
			return CollaborateUtils.CanEnableCloudCollaboration(document);
        }

        public event EventHandler CanExecuteChanged
        {
            add 
            { 
                // Compare-and-swap loop: combine the new handler into a snapshot of j, then store
                // it only if j still equals that snapshot; if another thread changed j in between,
                // retry with the value CompareExchange returned, so no concurrent subscription is
                // lost.
                EventHandler eventHandler = this.j; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.j, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2);
            }
            remove 
            { 
                // Same retry loop as add, using Delegate.Remove; removing a handler that was never
                // added leaves j unchanged.
                EventHandler eventHandler = this.j; 
                EventHandler eventHandler2; 
                do 
                { 
                    eventHandler2 = eventHandler; 
                    EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value); 
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.j, value2, eventHandler2); 
                } 
                while (eventHandler != eventHandler2); 
            }
        }
        private EventHandler j;

        private void ShowDuplicateModelNameError(string projectName)
        {
            // The project name is inserted into the format placeholders of the duplicated-name
            // message, which is then shown with a single OK button.
            string strContent = string.Format(CollaborateUIRes.ModelNameDuplicatedMessage, projectName);
            TaskDialogUtils.showTaskDialog(CollaborateUIRes.ModelNameDuplicatedTitle, strContent, "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
        }

        public void RaiseCanExecuteChanged()
        {
            if (this.j != null)
            {
                this.j( this, EventArgs.Empty );
            }
        }

        private void SetRevitWindowAsOwner(System.Windows.Window childWindow)
        {
            System.Windows.Interop.WindowInteropHelper oHelper = new System.Windows.Interop.WindowInteropHelper(childWindow);
            if (oHelper != null)
            {
                // An owned window stays above its owner in z-order and is minimized and closed
                // together with it, so the dialog cannot get lost behind the Revit window.
                oHelper.Owner = this._ownerWindowHandle;
            }
        }
    }
}
