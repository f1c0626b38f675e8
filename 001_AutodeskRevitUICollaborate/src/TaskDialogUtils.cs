/*
 * Builds and shows Revit task dialogs for the collaboration UI and returns the button the user
 * pressed as a TaskDialogResult. The four open and close relinquish or restore methods pass their
 * own resource strings to showChoiceDialog, which puts the model name into the instruction and
 * offers two command links plus Cancel. The two operate methods go through showTaskDialog with a
 * lone Close button, so they only inform the user. Callers branch on the returned result.
 */
using System;

namespace Autodesk.Revit.UI.Collaborate
{
    public static class TaskDialogUtils
    {
        /// <summary>
        /// Generic dialog where the caller picks the common buttons and which one is the default.
        /// AllowCancellation lets the user dismiss it without pressing a button. TitleAutoPrefix
        /// false keeps the title exactly as passed.
        /// </summary>
        public static TaskDialogResult showTaskDialog(String title, String instruction, String content,
            TaskDialogCommonButtons commonButton, TaskDialogResult defButton)
        {
            TaskDialog taskDialogLeaveCloud = new TaskDialog(title)
            {
                MainInstruction = instruction,
                MainContent = content,
                AllowCancellation = true,
                CommonButtons = commonButton,
                DefaultButton = defButton,
                TitleAutoPrefix = false
            };

            return taskDialogLeaveCloud.Show();
        }

        public static TaskDialogResult showOpenRelinquishDialog(string modelName)
        {
            // The instruction resource is used as a format string with the model name as its only
            // argument. Any brace in it that is not a valid placeholder makes string.Format throw.
            return showChoiceDialog(CollaborateUIRes.OpenRelinquishTitle, CollaborateUIRes.OpenRelinquishInstruction, CollaborateUIRes.OpenRelinquishContent, modelName,
                CollaborateUIRes.OpenRelinquishSaveMain, CollaborateUIRes.OpenRelinquishSaveSupport, CollaborateUIRes.OpenRelinquishDiscardMain, CollaborateUIRes.OpenRelinquishDiscardSupport);
        }

        public static TaskDialogResult showOpenRestoreDialog(string modelName)
        {
            return showChoiceDialog(CollaborateUIRes.OpenRestoreTitle, CollaborateUIRes.OpenRestoreInstruction, CollaborateUIRes.OpenRestoreContent, modelName,
                CollaborateUIRes.OpenRestoreSaveMain, CollaborateUIRes.OpenRestoreSaveSupport, CollaborateUIRes.OpenRestoreDiscardMain, CollaborateUIRes.OpenRestoreDiscardSupport);
        }

        public static TaskDialogResult showCloseRelinquishDialog(string modelName)
        {
            return showChoiceDialog(CollaborateUIRes.CloseRelinquishTitle, CollaborateUIRes.CloseRelinquishInstruction, CollaborateUIRes.CloseRelinquishContent, modelName,
                CollaborateUIRes.CloseRelinquishSaveMain, CollaborateUIRes.CloseRelinquishSaveSupport, CollaborateUIRes.CloseRelinquishDiscardMain, CollaborateUIRes.CloseRelinquishDiscardSupport);
        }

        public static TaskDialogResult showCloseRestoreDialog(string modelName)
        {
            return showChoiceDialog(CollaborateUIRes.CloseRestoreTitle, CollaborateUIRes.CloseRestoreInstruction, CollaborateUIRes.CloseRestoreContent, modelName,
                CollaborateUIRes.CloseRestoreSaveMain, CollaborateUIRes.CloseRestoreSaveSupport, CollaborateUIRes.CloseRestoreDiscardMain, CollaborateUIRes.CloseRestoreDiscardSupport);
        }

        /// <summary>
        /// Only a Close button is offered, so the result carries no choice and callers need not
        /// inspect it.
        /// </summary>
        public static TaskDialogResult showOperateRelinquishDialog()
        {
            return showTaskDialog(CollaborateUIRes.OperateRelinquishTitle, CollaborateUIRes.OperateRelinquishInstruction, CollaborateUIRes.OperateRelinquishContent,
                TaskDialogCommonButtons.Close, TaskDialogResult.Close);
        }

        public static TaskDialogResult showOperateRestoreDialog()
        {
            return showTaskDialog(CollaborateUIRes.OperateRestoreTitle, CollaborateUIRes.OperateRestoreInstruction, CollaborateUIRes.OperateRestoreContent,
                TaskDialogCommonButtons.Close, TaskDialogResult.Close);
        }

        /// <summary>
        /// The incompatible local file dialogs: command link 1 keeps the changes (relinquish), 2
        /// discards them (restore); Cancel or closing the dialog cancels.
        /// </summary>
        private static TaskDialogResult showChoiceDialog(string title, string instruction, string content, string modelName,
            string relinquishMain, string relinquishSupport, string restoreMain, string restoreSupport)
        {
            // Cancel is the default button, so the choice that changes nothing is the preselected
            // one.
            TaskDialog taskDialog = new TaskDialog(title)
            {
                MainInstruction = string.Format(instruction, modelName),
                MainContent = content,
                AllowCancellation = true,
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel,
                TitleAutoPrefix = false
            };
            // Callers read CommandLink1 as keep and CommandLink2 as discard, so swapping these ids
            // would swap the meaning of the user's answer.
            taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, relinquishMain, relinquishSupport);
            taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, restoreMain, restoreSupport);
            return taskDialog.Show();
        }
    }
}
