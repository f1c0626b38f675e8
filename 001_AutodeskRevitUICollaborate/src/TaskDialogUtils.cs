using System;

namespace Autodesk.Revit.UI.Collaborate
{
    public static class TaskDialogUtils
    {
        /// <summary>
        /// Shows a cancellable task dialog without the automatic title prefix and returns which
        /// button closed it.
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
    }
}
