/*
 * Shows a single progress window for opening a collaboration model, run on its own STA background
 * thread so it keeps painting while the calling thread is busy. Instance starts that thread and
 * blocks on a shared AutoResetEvent until the window object exists. The same event is later used
 * by EnsureClosed to wait for the timed close. The update methods, called from other threads, keep
 * the owner window disabled and queue their UI changes onto the window's dispatcher. When the main
 * progress reaches its maximum, the window shows a finish message and closes two seconds later;
 * closing or the close button re-enables the owner, clears the singleton and runs PostCloseAction.
 */
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI.Collaborate.Views;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Autodesk.Revit.UI.Collaborate.Views
{
    public partial class CollaborationOpenDialog : WPFFramework.ChildWindow
    {
        private const int IDCLOSE = 8;
        private System.Windows.Interop.WindowInteropHelper m_windowInteropHelper;
        /// <summary>
        /// The owner is the process main window, which stays disabled while this window is shown.
        /// </summary>
        private IntPtr OwnerHandle;
        private IntPtr Handle;
        /// <summary>
        /// Both the Closing handler and the close button invoke this without a null check, so it
        /// must be assigned before the window can close.
        /// </summary>
        public Action PostCloseAction;

        private System.Threading.Timer m_closerTimer;
        /// <summary>
        /// Name of the model reported last, so a change of model resets the load bar and message.
        /// </summary>
        private string m_lastModel;
        /// <summary>
        /// Set by EnsureClosed; timer_Elapsed signals m_event only while this is true.
        /// </summary>
        private bool m_waitingClose;
        private static CollaborationOpenDialog m_instance = null;
        /// <summary>
        /// Auto-reset, so each Set releases exactly one waiter: first the creating thread in
        /// CreateModelessWindowWorkerThread, later a caller of EnsureClosed.
        /// </summary>
        private static AutoResetEvent m_event = new AutoResetEvent(false); 

        /// <summary>
        /// The first call, and any call after the window has closed, blocks until a new worker
        /// thread has built the window.
        /// </summary>
        public static CollaborationOpenDialog Instance()
        {
            if (m_instance == null)
            {
                CreateModelessWindowWorkerThread();
            }
            return m_instance;
        }

        public void SetHostName(string hostName)
        {
            // Read once: the window thread clears m_instance when the window closes.
            var instance = m_instance;
            if (instance == null)
            {
                return;
            }
            // Each update disables the owner again, keeping the main window inert while progress
            // is shown.
            Utils.NativeMethods.EnableWindow(instance.OwnerHandle, false);
            instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.MainMsg.Text = string.Format((string)Resources["OpenHost"], hostName);
            }));
        }

        /// <summary>
        /// Closes only when the bar's value equals its maximum; because a progress bar coerces
        /// larger values down to its maximum, overshooting also triggers the close.
        /// </summary>
        public void UpdateMainProgress(double percent)
        {
            var instance = m_instance;
            if (instance == null)
            {
                return;
            }

            Utils.NativeMethods.EnableWindow(instance.OwnerHandle, false);
            instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.MainProgress.Value = percent;
                if (this.MainProgress.Value == this.MainProgress.Maximum)
                {
                    this.MainMsg.Text = (string)this.Resources["FinishOpen"];
                    this.CloseWindow();
                }
            }));

        }

        /// <summary>
        /// When the name differs from the last model, the load message and load bar are reset
        /// first. The download message then depends on host versus link and on full download versus
        /// update, and is formatted with the name, speed and remaining size.
        /// </summary>
        public void UpdateDownloadProgress(bool isHost, bool fullDownload, string name, double percent, double speed, double remainingSize)
        {
            var instance = m_instance;
            if (instance == null)
            {
                return;
            }

            Utils.NativeMethods.EnableWindow(instance.OwnerHandle, false);
            instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                string msg;
                if (m_lastModel == null || !m_lastModel.Equals(name))
                {
                    msg = isHost ? (string)this.Resources["LoadHost"] : (string)this.Resources["LoadLink"];
                    this.LoadMsg.Text = string.Format(msg, name);
                    this.LoadProgress.Value = this.LoadProgress.Minimum;
                }

                if (fullDownload)
                {
                    msg = isHost ? (string)this.Resources["DownloadHost"] : (string)this.Resources["DownloadLink"];
                }
                else
                {
                    msg = isHost ? (string)this.Resources["UpdateHost"] : (string)this.Resources["UpdateLink"];
                }

                this.DownloadMsg.Text = string.Format(msg, name, FormatUnit(speed), FormatUnit(remainingSize));
                this.DownloadProgress.Value = percent;
                // A completed download replaces the speed message with the finished text for a
                // host or a link.
                if (this.DownloadProgress.Value == this.DownloadProgress.Maximum)
                {
                    FinishDownload(isHost);
                }

                m_lastModel = name;
            }));

        }

        public void UpdateLoadProgress(bool isHost, string name, double percent)
        {
            var instance = m_instance;
            if (instance == null)
            {
                return;
            }

            Utils.NativeMethods.EnableWindow(instance.OwnerHandle, false);
            instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                // When loading starts for a new model, or before its download bar is full, the
                // download is first marked finished so the bar shows full during loading.
                if (m_lastModel == null || !m_lastModel.Equals(name) || this.DownloadProgress.Value != this.DownloadProgress.Maximum)
                {
                    FinishDownload(isHost);
                }
                string msg = isHost ? (string)this.Resources["LoadHost"] : (string)this.Resources["LoadLink"];
                this.LoadMsg.Text = string.Format(msg, name);
                this.LoadProgress.Value = percent;
                m_lastModel = name;
            }));

        }

        /// <summary>
        /// Plays the failure storyboard on the window thread; the message text is set separately
        /// through UpdateErrorMessage.
        /// </summary>
        public void showError()
        {
            var instance = m_instance;
            if (instance == null)
            {
                return;
            }

            instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                ((Storyboard)Resources["Failed"]).Begin();
            }));
        }

        public void UpdateErrorMessage(string msg)
        {
            var instance = m_instance;
            if (instance == null)
            {
                return;
            }

            instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.FailMsg.Text = msg;
            }));
        }

        private void FinishDownload(bool isHost)
        {
            this.DownloadMsg.Text = isHost ? (string)this.Resources["HostDLFin"] : (string)this.Resources["LinkDLFin"];
            this.DownloadProgress.Value = this.DownloadProgress.Maximum;
        }

        /// <summary>
        /// Divides by 1024 up to three times. For 1,572,864 the value becomes 1536 KB and then 1.5
        /// MB, giving "1.5MB". A value of exactly 1024 stays in bytes as "1024.0Byte", and GB is
        /// the largest unit.
        /// </summary>
        private string FormatUnit(double num)
        {
            string unit = "Byte";
            if (num > 1024)
            {
                num = num / 1024;
                unit = "KB";
            }
            if (num > 1024)
            {
                num = num / 1024;
                unit = "MB";
            }
            if (num > 1024)
            {
                num = num / 1024;
                unit = "GB";
            }
            return string.Format("{0:0.0}{1}", num, unit);
        }

        internal void CloseWindow()
        {

            // Sets the owner again, collapses and locks the details expander, then starts a
            // one-shot timer: a 2000 ms delay with a period of 0 fires once.
            m_windowInteropHelper.Owner = OwnerHandle;
            this.Expander.IsEnabled = false;
            this.Expander.IsExpanded = false;
            m_closerTimer = new System.Threading.Timer(timer_Elapsed, null, 2000, 0);
        }

        /// <summary>
        /// The timer fires on a thread pool thread, so the close is queued to the window
        /// dispatcher. The Closing handler then clears m_instance.
        /// </summary>
        internal void timer_Elapsed(object sender)
        {
            if (m_instance != null)
            {
                m_instance.Dispatcher.BeginInvoke((Action)(() =>
                {
                    m_instance.Close();
                    if (m_waitingClose)
                    {
                        // Releases a thread blocked in EnsureClosed, and only when one has
                        // registered.
                        m_event.Set();
                        m_waitingClose = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Blocks the calling thread until the timer-driven close runs. It only returns if
        /// CloseWindow has been started, or at once when the window has already closed or been
        /// cancelled.
        /// </summary>
        internal void EnsureClosed()
        {
            if (m_instance == null)
            {
                return;
            }
            m_waitingClose = true;
            m_event.WaitOne();
        }

        /// <summary>
        /// Private, so only WindowWorkerThread creates the window. EnsureHandle creates the native
        /// handle early so the owner can be set before the window is shown.
        /// </summary>
        private CollaborationOpenDialog()
        {
            InitializeComponent();

            Title = Autodesk.Revit.UI.Collaborate.CollaborateUIRes.OpenWindowTitle;

            OwnerHandle = Process.GetCurrentProcess().MainWindowHandle;
            m_windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(this);
            Handle = m_windowInteropHelper.EnsureHandle();
            m_windowInteropHelper.Owner = OwnerHandle;

            // The dialog's own window is enabled and brought to the front, while the owner is
            // disabled in ShowModelessDialog.
            Utils.NativeMethods.EnableWindow(Handle, true);
            Utils.NativeMethods.SetForegroundWindow(Handle);
            this.ShowInTaskbar = false;

            ((Storyboard)Resources["Setup"]).Begin();
        }

        private bool? ShowModelessDialog()
        {
            Utils.NativeMethods.EnableWindow(OwnerHandle, false);

            ShowAndWaitHelper showAndWaitHelper = new ShowAndWaitHelper(this);
            showAndWaitHelper.ShowAndWait();

            // Always returns true, whatever the outcome of the wait helper.
            return true;
        }

        public static void CreateModelessWindowWorkerThread()
        {
            // WPF windows need an STA thread. A background thread does not keep the process alive,
            // and the caller's UI culture is passed so localized resources match.
            Thread windowWorkerThread = new Thread(WindowWorkerThread);
            windowWorkerThread.SetApartmentState(ApartmentState.STA);
            windowWorkerThread.IsBackground = true;
            windowWorkerThread.Start(Thread.CurrentThread.CurrentUICulture);
            // Returns only after the worker has assigned m_instance and signaled, so Instance
            // never returns before the window object exists.
            m_event.WaitOne(); 
        }

        private static void WindowWorkerThread(object arg)
        {
            Thread.CurrentThread.CurrentUICulture = arg as System.Globalization.CultureInfo;
            m_instance = new CollaborationOpenDialog();
            m_event.Set();
            m_instance.ShowModelessDialog();
        }

        private void CollaborationOpenDialog_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr helpHandle = m_windowInteropHelper.Handle;
            // Clears the WS_SYSMENU style bit, removing the title bar's system menu and close box;
            // together with OnKeyDown this leaves the close button as the user's only way out.
            Utils.NativeMethods.SetWindowLong(helpHandle, Utils.NativeMethods.GWL_STYLE, Utils.NativeMethods.GetWindowLong(helpHandle, Utils.NativeMethods.GWL_STYLE) & ~Utils.NativeMethods.WS_SYSMENU);
        }

        private void CollaborationOpenDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Utils.NativeMethods.EnableWindow(this.Handle, false);
            Utils.NativeMethods.EnableWindow(this.OwnerHandle, true);
            // Clearing the singleton makes the update methods no-ops and makes the next Instance
            // call build a new window on a new thread.
            m_instance = null;

            PostCloseAction();
        }

        private void CollaborationOpenDialog_ExpanderChanged(object sender, RoutedEventArgs e)
        {
            if (Expander.IsExpanded)
            {
                Expander.Header = (string)Resources["FewerDetail"];
                ExpanderContents.Visibility = Visibility.Visible;
            }
            else
            {
                Expander.Header = (string)Resources["MoreDetail"];
                ExpanderContents.Visibility = Visibility.Collapsed;
            }
        }

        private void CollaborationOpenDialog_CloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Utils.NativeMethods.EnableWindow(this.Handle, false);
            Utils.NativeMethods.EnableWindow(this.OwnerHandle, true);
            // Hides instead of closing, so the Closing handler does not run; the same owner
            // re-enable, singleton reset and post-close action are repeated here.
            m_instance.Hide();
            m_instance = null;

            PostCloseAction();
        }

        protected override bool OnContextHelp()
        {
            ContextualHelp help = new ContextualHelp(ContextualHelpType.ResourceID, CollaborateUIRes.TroubleShootingHelpResourceId);
            help.Launch();
            return true;
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            e.Handled = this.OnContextHelp();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key, so it is checked through SystemKey and swallowed
            // before the base handler can close the window.
            if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4)
            {
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
