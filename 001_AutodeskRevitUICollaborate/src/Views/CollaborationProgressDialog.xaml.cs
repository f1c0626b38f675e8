/*
 * Shows progress while the active document is turned into a cloud-collaborated model, using one
 * shared dialog. Callers set the document, model name, project and owner window handle through the
 * static setters. They must do this before the first read of Instance, because the constructor
 * reads these values at once and raises the external event for the first step. Closing the dialog
 * or pressing Continue removes pending events, re-enables the owner window, hides the dialog and
 * clears the shared instance, so the next read builds a fresh one. RunEventCommandsDirectly
 * instead runs the enable-worksharing and save steps synchronously.
 */
namespace Autodesk.Revit.UI.Collaborate.Views
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;

    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Collaborate;
    using Autodesk.Revit.DB.Collaborate.Interface;
    using Autodesk.Revit.UI.Collaborate.ExternalEvents;
    using Autodesk.Revit.UI.Collaborate.Utils;
    using Autodesk.UI.Windows;

    public partial class CollaborationProgressDialog : ChildWindow
    {
        Collaborate.ExternalEvents.ExternalEventMgr m_externalEventMgr;
        private static CollaborationProgressDialog m_instance;
        private static Document m_doc;
        private static string m_projName;
        private static IProject m_projInt;
        private static IntPtr m_ownerWindowHandle;

        private CollaborationProgressDialog()
        {
            InitializeComponent();
            this.Title = CollaborateUIRes.CollaborateOnA360WindowTitle;
            m_externalEventMgr = new ExternalEventMgr();
            RaiseCollaborationEvents();
        }

        public static CollaborationProgressDialog Instance
        {
            get
            {
                // if it's the first call, then we'll call the constructor to initialise the instance.
                if (m_instance == null)
                {
                    // The constructor reads m_doc straight away, so reading Instance before
                    // SetEventParams has been given a document throws a NullReferenceException.
                    m_instance = new CollaborationProgressDialog();
                }

                return m_instance;
            }
        }

        private void CollaborationProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU removes the title-bar system menu and its close button.
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_STYLE,
                NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE) & ~NativeMethods.WS_SYSMENU);
        }

        private void CollaborationProgressDialog_Closing(object sender, CancelEventArgs e)
        {
            DisableEvents();                    
            NativeMethods.EnableWindow(m_ownerWindowHandle, true); 
            m_instance.Hide();
            m_instance = null;
            // Cancelling the close keeps this window object hidden rather than closed. Because
            // m_instance has been cleared, this object is not handed out again.
            e.Cancel = true;           
        }
        
        private void CollaborationProgressDialog_ContinueButtonClicked(object sender, RoutedEventArgs e)
        {
            DisableEvents();            
            NativeMethods.EnableWindow(m_ownerWindowHandle, true);          
            m_instance.Hide();
            m_instance = null;            
        }


        public static void SetEventParams(Document doc, string modelName, IProject project)
        {
            m_doc = doc;
            m_projName = modelName;
            m_projInt = project;
        }

        public static void SetOwnerWindowHandle(IntPtr ownerWindowHandle)
        {
            m_ownerWindowHandle = ownerWindowHandle;
        }

        public ExternalEventMgr ExternalEventMgr
        { get { return m_externalEventMgr; } }

        public void DisableEvents()
        {
            m_externalEventMgr.RemoveAllEvents();
        }

        public void RunEventCommandsDirectly()
        {
            Storyboard progressBar = (Storyboard) this.Resources["Present_Results"];
            progressBar.Begin();
            // Worksharing is enabled before the save, and here both run on the calling thread.
            CollaborateUtils.EnableWorkshareForCloud(m_doc, m_projName, m_projInt);
            CollaborateUtils.SaveToCloud(m_doc, m_projName, m_projInt);
        }

        private void RaiseCollaborationEvents()
        {
            Object[] args = { m_doc, m_projName, m_projInt };

            // A workshared document skips the worksharing step: its panel is removed and the
            // window shrinks by that panel's height before the cloud save starts. Any other
            // document has worksharing and worksets set up first.
            if (m_doc.IsWorkshared)
            {
                this.Height -= WorksharePanel.Height;
                this.ProgressPanel.Children.Remove(this.WorksharePanel);
                Storyboard progressBar = (Storyboard)this.Resources["Setup"];
                progressBar.Begin();
                Storyboard spinner_1 = (Storyboard)this.Resources["Spin_Cloud"];
                spinner_1.Begin();
                m_externalEventMgr.Raise(ExternalEventTaskType.SaveProjectToA360, args);
            }
            else
            {
                Storyboard progressBar = (Storyboard)this.Resources["Setup"];
                progressBar.Begin();
                Storyboard spinner_1 = (Storyboard)this.Resources["Spin_Workshare"];
                spinner_1.Begin();
                m_externalEventMgr.Raise(ExternalEventTaskType.StartWorksharingAndCreateWorksets, args);
            }
        }
    }
}
