/*
 * Writes each message as "title: message" to the Revit journal through a static application
 * handle, which OnStartup sets; until then, messages are dropped.
 */
using Autodesk.Revit.ApplicationServices;

namespace SkyscraperClientHost
{
    class SimpleLog
    {
        public static ControlledApplication sm_Application = null;

        public static void Message(string title, string message, bool showDialog = false)
        {
            string printText = title + ": " + message;
            if (sm_Application != null)
            {
                sm_Application.WriteJournalComment(printText, true);
            }
        }
    }
}
