using System;
using System.Windows;
using SkyscraperClientHost.Model;
using SkyscraperClientHost.ViewModel;

namespace SkyscraperClientHost.View
{
    /// <summary>
    /// Interaction logic for TheView.xaml
    /// </summary>
    public partial class TheView : Window
    {
        TheViewModel m_viewModel = null;
        public TheView()
        {
            InitializeComponent();
            m_viewModel = new TheViewModel();
            this.DataContext = m_viewModel;

            // This is one way to allow the ViewModel to close the form without knowing it
            // involves a WPF dependency - it passes the close action into the view model
            // from the moment after whatever happens takes place.
            // This could be DialogResult, Close, or others.
            if (m_viewModel.CloseAction == null)
            {
                // Assigned only when none is set. OK and Cancel both invoke CloseAction, so they
                // would throw if it stayed null.
                m_viewModel.CloseAction = new Action(() => { Close(); });
            }
        }

        public TheModel Model
        {
            get
            {
                // Holds the dialog input only after OK. After Cancel it keeps its initial values:
                // a null name and Enabled.
                return m_viewModel.Model;
            }
        }

        public TheViewModel ViewModel
        {
            get
            {
                return m_viewModel;
            }
        }
    }
}
