using System.Windows;
using System.Windows.Threading;

namespace Autodesk.Revit.UI.Collaborate.Utils
{
    /// <summary>
    /// Shows a window modelessly and returns only when it closes, running the window's thread's
    /// messages meanwhile.
    /// </summary>
    internal class ShowAndWaitHelper
    {
        private readonly Window mWindow;
        private DispatcherFrame mFrame;

        public ShowAndWaitHelper(Window window)
        {
            mWindow = window;
        }

        public void ShowAndWait()
        {
            mFrame = new DispatcherFrame();
            mWindow.Closed += (sender, e) => mFrame.Continue = false;
            mWindow.Show();
            Dispatcher.PushFrame(mFrame);
        }
    }
}
