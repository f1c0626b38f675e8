/*
 * Asks the user, through a Revit task dialog with two command links, whether to save the model
 * before going on, and returns true only when the save-and-continue link is picked.
 */
using System;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    public partial class SaveLocalFileCommand : ICommand
    {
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

            // Only the first command link counts as consent; any other result, such as the second
            // link, returns false.
            if ((int)TaskDialogCommandLinkId.CommandLink1 == (int)tdResult)
                return true;

            return false;
        }
    }
}
