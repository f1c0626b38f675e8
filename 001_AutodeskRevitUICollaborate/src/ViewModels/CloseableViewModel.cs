using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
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
        private static readonly HashSet<Type> s_helpBindings = new HashSet<Type>();

        /// <summary>
        /// Registers the Help command once for each kind of view model, application-wide on
        /// FrameworkElement but only for elements whose data context is that kind, so bindings do
        /// not pile up and Help elsewhere is left alone.
        /// </summary>
        protected void RegisterHelpBinding(ExecutedRoutedEventHandler executed)
        {
            Type type = GetType();
            if (s_helpBindings.Add(type))
            {
                CommandManager.RegisterClassCommandBinding(typeof(FrameworkElement), new CommandBinding(ApplicationCommands.Help, executed,
                    (x, y) => y.CanExecute = type.IsInstanceOfType(((FrameworkElement)x).DataContext)));
            }
        }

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
