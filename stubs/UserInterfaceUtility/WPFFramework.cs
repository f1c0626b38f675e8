// Stand-in for the host's WPF framework: a dependency-object view model base, a delegate command
// and a child window with F1 help.
using System;
using System.Windows;
using System.Windows.Input;

namespace Autodesk.Revit.WPFFramework
{
    public class ViewModel : DependencyObject
    {
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action<object> m_execute;
        private readonly Func<object, bool> m_canExecute;

        public DelegateCommand(Action<object> execute) : this(execute, null) { }

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            m_execute = execute;
            m_canExecute = canExecute;
        }

        private EventHandler m_canExecuteChanged;

        /// <summary>Raised when asked to, and whenever WPF suggests asking commands again.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { m_canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { m_canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) { return m_canExecute == null || m_canExecute(parameter); }

        public void Execute(object parameter) { m_execute(parameter); }

        public void RaiseCanExecuteChanged() { m_canExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }

    public class ChildWindow : Window
    {
        /// <summary>Shows the window's help; true when help was shown.</summary>
        protected virtual bool OnContextHelp()
        {
            return false;
        }
    }
}
