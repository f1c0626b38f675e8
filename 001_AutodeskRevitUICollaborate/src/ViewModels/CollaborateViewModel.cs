/*
 * Backs the dialog where the user chooses whether to collaborate in the cloud.
 * UseCloudCollaboration holds that choice and HasR360Access holds whether cloud access is
 * available. Construction first resets both flags, then creates OKCommand, registers the Help
 * handler once for this view-model type and settles HasR360Access from the single sign-on state.
 * OK may check the entitlement again and then closes the view with a true result through the base
 * class.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.WPFFramework;
using Autodesk.Revit.UI;
using System.Windows.Input;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public class CollaborateViewModel : CloseableViewModel
    {
        private UIApplication _revitUIApplication;

        public CollaborateViewModel(UIApplication app)
        {
            _revitUIApplication = app;
            InitializeProperties();
            SetupCommands();
        }

        #region Private Methods
        private void InitializeProperties()
        {
            UseCloudCollaboration = false;
            HasR360Access = false;
        }

        private void SetupCommands()
        {
            OKCommand =
                new DelegateCommand(this.OKButtonCommand);

            // Setup for Help popup links on single instance of window!
            RegisterHelpBinding(
            (x, y) =>
            {
                // Help is routed from whichever element raised it, and that element's Name picks
                // the topic. Any other name, including an empty one, falls back to the general
                // collaboration help, the same topic used for ChooseMethodHelpLink.
                ContextualHelp help;

                switch (((FrameworkElement)x).Name)
                {
                    case "InviteUsersHelpLink":
                        help = new ContextualHelp(ContextualHelpType.Url, CollaborateUIRes.InviteUsersHelp);
                        break;
                    case "A360ProjectHelpLink":
                        help = new ContextualHelp(ContextualHelpType.Url, CollaborateUIRes.A360ProjectHelpResourceId);
                        break;
                    case "ChooseMethodHelpLink":
                        help = new ContextualHelp(ContextualHelpType.Url, CollaborateUIRes.CollaborateHelpResourceId);
                        break;
                    default:
                        help = new ContextualHelp(ContextualHelpType.Url, CollaborateUIRes.CollaborateHelpResourceId);
                        break;
                }

                help.Launch();
            }
            );

            //Workaround for Entitlement Server timeout issue. If user tries to login, then clicks elsewhere, we have los of control without SSO.
            if (ManageSSO.isLoginValid())
            {
                // With a valid login, the entitlement service decides whether cloud access is
                // offered.
                HasR360Access = EntitlementUtils.HasSkyscraperEntitlement();
            }
            else
            {
                // Without a valid login, access is assumed here. OKButtonCommand asks the
                // entitlement service again if the cloud option is chosen while the login is still
                // not valid.
                HasR360Access = true;
            }
        }

        public DelegateCommand OKCommand { get; set; }

        public void OKButtonCommand(object obj)
        {
            //Workaround for Entitlement Server timeout issue. If user tried to login, then clicks elsewhere, we have los of control without SSO.
            if (UseCloudCollaboration && !ManageSSO.isLoginValid())
            {
                HasR360Access = EntitlementUtils.HasSkyscraperEntitlement();
            }

            OnRequestClose(true);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Only a change to UseCloudCollaboration refreshes the OK command's state. Changes to
            // HasR360Access or any other property go to the base class alone.
            base.OnPropertyChanged(e);

            // nullcheck due to WPF load time
            if (e.Property == UseCloudCollaborationProperty)
            {              
                if (OKCommand != null)
                    OKCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Both properties register without metadata, so they default to false, and their changes
        /// reach the view model through the OnPropertyChanged override above.
        /// </summary>
        public static readonly DependencyProperty UseCloudCollaborationProperty = DependencyProperty.Register("UseCloudCollaboration", typeof(bool), typeof(CollaborateViewModel));
        public bool UseCloudCollaboration
        {
            get { return (bool)GetValue(UseCloudCollaborationProperty); }
            set { SetValue(UseCloudCollaborationProperty, value); }
        }

        public static readonly DependencyProperty HasR360AccessProperty = DependencyProperty.Register("HasR360Access", typeof(bool), typeof(CollaborateViewModel));
        public bool HasR360Access
        {
            get { return (bool)GetValue(HasR360AccessProperty); }
            set { SetValue(HasR360AccessProperty, value); }
        }

        #endregion
    }
}
