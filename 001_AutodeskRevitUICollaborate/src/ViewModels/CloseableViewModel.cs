using System;
using Autodesk.Revit.WPFFramework;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    // base class for ViewModels that has to close Views
    public abstract class CloseableViewModel : ViewModel
    {
        #region Events
        // an event to notify View to close itself
        public event EventHandler<CloseViewEventArgs> RequestClose;
        #endregion Events

        #region Methods
        /// <summary>
        /// Does nothing when no view is subscribed. Views such as CreateCloudProjectDialog turn
        /// IsOK into their DialogResult.
        /// </summary>
        protected void OnRequestClose(bool isOK)
        {
            if (RequestClose != null)
            {
                CloseViewEventArgs args = new CloseViewEventArgs();
                args.IsOK = isOK;
                RequestClose(this, args);
            }
        }
        #endregion Methods
    }

    // parameters to pass when closing a View
    public class CloseViewEventArgs : EventArgs
    {
        #region Properties
        public bool IsOK { get; set; }
        #endregion Properties
    }
}
