/*
 * Backs a WPF dialog that asks for a feature name and an Enabled or Disabled default. The view
 * binds to the view model's properties, which raise PropertyChanged on every set, and radio
 * buttons use BoolInverter to map the enum to checked states. The OK command copies both values
 * into a TheModel instance and invokes CloseAction; Cancel only invokes CloseAction, so the model
 * keeps its unset defaults. CloseAction must be assigned by the view before either command runs.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using SkyscraperClientHost.Model;


namespace SkyscraperClientHost.ViewModel
{
    public class BoolInverter : IValueConverter
    {
        /// <summary>
        /// Returns true when the bound enum equals the parameter parsed as the same enum type: with
        /// value Disabled, parameter "Disabled" gives true and "Enabled" gives false. A missing
        /// parameter or an undefined value gives UnsetValue.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string strVal = parameter as string;
            if (strVal == null)
            {
                return System.Windows.DependencyProperty.UnsetValue;
            }

            if (!Enum.IsDefined(value.GetType(), value))
            {
                return System.Windows.DependencyProperty.UnsetValue;
            }

            // A parameter that is not a member name makes Enum.Parse throw.
            object enumValue = Enum.Parse(value.GetType(), strVal);

            return enumValue.Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string strVal = parameter as string;
            if (strVal == null)
            {
                return System.Windows.DependencyProperty.UnsetValue;
            }
            // An unchecked radio button leaves the choice to the one that was checked.
            if (value is bool isChecked && !isChecked)
            {
                return Binding.DoNothing;
            }
            // A checked button, or any non-bool value, writes back the parameter's enum member.
            return Enum.Parse(targetType, strVal);
        }
    }

    //ENUMS must be outside the model class
    public enum DefaultValueType
    {
        Enabled,
        Disabled
    }

    public class TheViewModel : INotifyPropertyChanged
    {
        private ICommand m_ok;
        private ICommand m_cancel;
        private string m_featureName;
        private DefaultValueType m_defaultValue;
        private TheModel m_model;
        /// <summary>
        /// Starts with a fixed feature name and Disabled; these sets fire PropertyChanged, though
        /// nothing has subscribed yet.
        /// </summary>
        public TheViewModel()
        {
            m_model = new TheModel();
            string defaultFeatureName = "urn:adsk.skyscraper:fs.feature:group.all1";
            FeatureName = defaultFeatureName;
            DefaultValue = DefaultValueType.Disabled;
        }


        #region INotifyPropertyChanged Members
        void SetPropertyChanged(String propertyName)
        {
            // Skipped when nothing has subscribed; otherwise the property name lets bindings
            // refresh just that property.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // This is how we notify the view of changes from the viewmodel/model
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        /// <summary>
        /// Feature Name will be bound to the TextBox.Text value when the form launches.
        /// </summary>
        public string FeatureName
        {
            get
            {
                return m_featureName;
            }
            set
            {
                m_featureName = value;
                SetPropertyChanged("FeatureName");
            }
        }
        /// <summary>
        /// Default Value will be bound to the Radio button selection when the form launches.
        /// </summary>
        public DefaultValueType DefaultValue
        {
            get
            {
                return m_defaultValue;
            }
            set
            {
                m_defaultValue = value;
                SetPropertyChanged("DefaultValue");
            }
        }

        public ICommand OK
        {
            get
            {
                // Created on first read and cached, so bindings always get the same command
                // instance.
                return m_ok ?? (m_ok = new CommandHandler(() => ClickOKAction()));
            }
        }

        public ICommand Cancel
        {
            get
            {
                return m_cancel ?? (m_cancel = new CommandHandler(() => ClickCancelAction()));
            }
        }

        void ClickOKAction()
        {
            // Any value other than Disabled maps to Enabled.
            m_model.DefaultValue = DefaultValue == DefaultValueType.Disabled ? DefaultValueTypeModel.Disabled : DefaultValueTypeModel.Enabled;
            m_model.FeatureName = FeatureName;

            // Tell the form to close from the viewModel.
            CloseAction.Invoke();
        }

        void ClickCancelAction()
        {
            CloseAction.Invoke();
        }

        public Action CloseAction { get; set; }

        public TheModel Model { get { return m_model; } }
    }

    /// <summary>
    /// Wraps an action as a command that can always execute; CanExecuteChanged drops its
    /// subscribers, so WPF never re-queries it.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private Action m_action;

        public CommandHandler(Action action)
        {
            m_action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            // Not used in prototype
            add { }
            remove { }
        }

        // Must be implemented 
        public void Execute(object parameter)
        {
            // The command parameter is ignored.
            m_action();
        }

        // Must be implemented 
        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
