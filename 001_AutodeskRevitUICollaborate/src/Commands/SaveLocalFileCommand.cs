/*
 * Decides whether the active Revit document still needs saving and, on Execute, saves it the way
 * its state requires: Save As for a document never saved, synchronize with central for a modified
 * central model, a plain save otherwise. The same condition gates CanExecute and the start of
 * Execute, so a caller can run Execute and then ask CanExecute again to learn whether the document
 * was left unsaved. Revit save errors other than a cancellation are reported in a task dialog.
 */
using System;
using System.Windows.Input;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.Revit.DB.Collaborate;
using ApplicationException=Autodesk.Revit.Exceptions.ApplicationException;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace Autodesk.Revit.UI.Collaborate.Commands
{
	public partial class SaveLocalFileCommand : ICommand
	{
		private UIApplication _revitUIApplication;
		public SaveLocalFileCommand(UIApplication revitUIApplication)
		{
			_revitUIApplication = revitUIApplication;
		}

		public bool CanExecute(object parameter)
		{
			if (!(this._revitUIApplication != null) || !(this._revitUIApplication.ActiveUIDocument.Document != null))
			{
				return false;
			}

			// True while a save is still needed, e.g. a new model never written to disk, or a
			// saved one with IsModified set; a saved, unchanged document gives false.
			return (CollaborateUtils.DocumentWasNeverSaved(_revitUIApplication.ActiveUIDocument.Document) || this._revitUIApplication.ActiveUIDocument.Document.IsModified);
		}

		public event EventHandler CanExecuteChanged
		{
			add 
			{
				EventHandler eventHandler = this.h;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.h, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = this.h;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.h, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}
		private EventHandler h;

		public void Execute(object parameter)
		{
			if (!CanExecute(parameter))
			{
				return;
			}
			// When showModelNotSavedDialog returns false nothing is saved, and the document keeps
			// the state that made CanExecute true.
			if (!showModelNotSavedDialog())
			{
				return;
			}

			try
			{
				Document document = _revitUIApplication.ActiveUIDocument.Document;
				if (CollaborateUtils.DocumentWasNeverSaved(document))
				{
                    UISaveAsOptions saveAsOptions = new UISaveAsOptions();
					// The user picks the path, and ShowOverwriteWarning asks before an existing
					// file is replaced.
					saveAsOptions.ShowOverwriteWarning = true;
					_revitUIApplication.ActiveUIDocument.SaveAs(saveAsOptions);
				}
				else if (document.IsModified)
				{
                    if (document.IsCentralModel)
                    {
                        TransactWithCentralOptions transactWithCentralOptions = new TransactWithCentralOptions();
                        SynchronizeWithCentralOptions synchronizeOptions = new SynchronizeWithCentralOptions();
                        synchronizeOptions.Comment = "Synchronized before starting Collaboration Initiation.";
                        // A central model is saved by synchronizing it, with a fixed comment
                        // recorded for this step.
                        document.SynchronizeWithCentral(transactWithCentralOptions, synchronizeOptions);
                    }
                    else
                    {
                        document.Save();
                    }
				}
			}
			catch (ApplicationException eex)
			{
				// A user cancellation ends silently; other Revit errors get a dialog, and
				// exceptions outside Revit's ApplicationException are not caught.
				bool isCancelException = eex is Autodesk.Revit.Exceptions.OperationCanceledException;
				if (!isCancelException)
				{
					showModelCannotBeSaved(eex);
				}
			}
		}

		/// <summary>
		/// Listeners are notified whichever way CanExecute now answers.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			if (h != null)
			{
				h(this, EventArgs.Empty);
			}
		}

		private static void showModelCannotBeSaved(Autodesk.Revit.Exceptions.ApplicationException e)
		{
			UI.TaskDialog dlg = new UI.TaskDialog(CollaborateUIRes.ModelFileIsReadonlyTitle);
			// A FileAccessException gets the fixed read-only message; any other error shows its
			// own Message text.
			if (e is Autodesk.Revit.Exceptions.FileAccessException)
			{
				dlg.MainInstruction = CollaborateUIRes.ModelFileIsReadonlyMessage;
			}
			else 
			{
				dlg.MainInstruction = e.Message;
			}
			dlg.MainContent = "";
			dlg.Show();
		}
	}
}
