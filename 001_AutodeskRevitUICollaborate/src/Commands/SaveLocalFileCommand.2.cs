using System;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    /// <summary>
    /// Saves the active document before collaboration starts. A never-saved model gets Save As, a
    /// central model is synchronized, and any other model is saved.
    /// </summary>
    public class SaveLocalFileCommand : ICommand
    {
        private UIApplication _revitUIApplication;

        public SaveLocalFileCommand(UIApplication revitUIApplication)
        {
            _revitUIApplication = revitUIApplication;
        }

        #region Implementation of ICommand

        /// <summary>
        /// Enabled only when there is unsaved work: the model was never saved or has changes.
        /// Assumes ActiveUIDocument is not null.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _revitUIApplication != null &&
                _revitUIApplication.ActiveUIDocument.Document != null &&
                (CollaborateUtils.DocumentWasNeverSaved(_revitUIApplication.ActiveUIDocument.Document) ||
                _revitUIApplication.ActiveUIDocument.Document.IsModified);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // Checked again because Execute can be called directly, not only through a bound
            // control.
            if (CanExecute(parameter))
            {
                // Only an explicit save-and-continue choice proceeds. Any other answer cancels.
                if (!showModelNotSavedDialog())
                    return;

                try
                {
                    Document doc = _revitUIApplication.ActiveUIDocument.Document;
                    if (CollaborateUtils.DocumentWasNeverSaved(doc))
                    {
                        UISaveAsOptions uiOptions = new UISaveAsOptions();
                        uiOptions.ShowOverwriteWarning = true;
                        _revitUIApplication.ActiveUIDocument.SaveAs(uiOptions);
                    }
                    else if (doc.IsModified)
                    {
                        // A central model is saved by synchronizing with central rather than by
                        // Save.
                        if (doc.IsCentralModel)
                        {
                            TransactWithCentralOptions swcOptions =
                                new TransactWithCentralOptions();
                            SynchronizeWithCentralOptions syncOptions =
                                new SynchronizeWithCentralOptions();
                            syncOptions.Comment = "Synchronized before starting Collaboration Initiation.";

                            // verbose, but type-safe and documenting clearly
                            doc.SynchronizeWithCentral(swcOptions, syncOptions
                            );
                        }
                        else
                        {
                            doc.Save();
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    // A user cancel is silent and other Revit API errors are shown. Exceptions
                    // outside Revit's ApplicationException are not caught here.
                    bool cancelled = (ex is Autodesk.Revit.Exceptions.OperationCanceledException);
                    if (!cancelled)
                    {
                        showModelCannotBeSaved(ex);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// To maintyain CanExecute state due to possible changes in ModelIndentity or to Boolean IsModified property of the document
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // trick to call delegate.CanExecute
            bool canExecuteResult = CanExecute(null);

            // Listeners are notified only while CanExecute is true.
            if (canExecuteResult && CanExecuteChanged != null)
                CanExecuteChanged(this, EventArgs.Empty);
        }

        private static bool showModelNotSavedDialog()
        {
            string windowTitle = CollaborateUIRes.CollaborateWindowTitle + " - " + CollaborateUIRes.ModelNotSavedTitle;
            TaskDialog taskDialog = new TaskDialog(windowTitle);
            taskDialog.TitleAutoPrefix = false;
            taskDialog.MainInstruction = CollaborateUIRes.ModelNotSavedMessage;
            taskDialog.MainContent = "" /* empty*/ ;

            taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, CollaborateUIRes.SaveModelAndContinue);
            taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, CollaborateUIRes.DontSaveModelAndCancel);

            TaskDialogResult tdResult = taskDialog.Show();

            // Only the first command link returns true. The second link and closing the dialog
            // both return false.
            if ((int)TaskDialogCommandLinkId.CommandLink1 == (int)tdResult)
                return true;

            return false;
        }

        private static void showModelCannotBeSaved(Autodesk.Revit.Exceptions.ApplicationException e)
        {
            TaskDialog taskDialog = new TaskDialog(CollaborateUIRes.ModelFileIsReadonlyTitle);

            // File access errors get the read-only message. Any other error shows its own message.
            if (e is FileAccessException)
                taskDialog.MainInstruction = CollaborateUIRes.ModelFileIsReadonlyMessage;
            else
                taskDialog.MainInstruction = e.Message;

            taskDialog.MainContent = "" /* empty*/ ;

            taskDialog.Show();
        }
    }
}
