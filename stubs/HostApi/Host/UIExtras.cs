// Stand-in for more of the host's UI API: external events, task dialogs, Save As, journal replay
// and external resource UI servers. A task dialog prints its text and reads the chosen button
// from the next input line; at the end of input it answers as if closed.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>An event an add-in raises; the host calls its handler when it is next idle.</summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> s_raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler m_handler;
        private bool m_disposed;

        private ExternalEvent(IExternalEventHandler handler) { m_handler = handler; }

        /// <summary>
        /// This stub creates the event anywhere, whereas Revit allows an external event to be
        /// created only within a valid API context, such as a command or an event handler.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        public bool IsPending { get { lock (s_raised) { return s_raised.Contains(this); } } }

        public ExternalEventRequest Raise()
        {
            lock (s_raised)
            {
                if (m_disposed)
                {
                    return ExternalEventRequest.Denied;
                }
                if (s_raised.Contains(this))
                {
                    return ExternalEventRequest.Pending;
                }
                s_raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (s_raised)
            {
                m_disposed = true;
                s_raised.Remove(this);
            }
        }

        /// <summary>Runs the raised events' handlers, as the host does when idle.</summary>
        public static void RunPending(UIApplication app)
        {
            List<ExternalEvent> raised;
            lock (s_raised)
            {
                raised = s_raised.ToList();
                s_raised.Clear();
            }
            foreach (ExternalEvent e in raised)
            {
                Console.WriteLine("external event: " + e.m_handler.GetName());
                e.m_handler.Execute(app);
            }
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public class TaskDialog
    {
        private readonly List<Tuple<TaskDialogCommandLinkId, string, string>> m_links = new List<Tuple<TaskDialogCommandLinkId, string, string>>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string Id { get; set; } = "";
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public bool AllowCancellation { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { AddCommandLink(id, mainContent, null); }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent)
        {
            m_links.Add(Tuple.Create(id, mainContent, supportingContent));
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();
        }

        /// <summary>
        /// Prints the dialog and reads the answer: a command link's number (1 to 4) or a button's
        /// name (Ok, Yes, No, Cancel, Retry, Close). The end of input closes the dialog.
        /// </summary>
        public TaskDialogResult Show()
        {
            int? overridden = UIApplication.Current?.Application.UIEvents.RaiseTaskDialogShowing(Id, MainInstruction);
            if (overridden.HasValue)
            {
                return (TaskDialogResult)overridden.Value;
            }
            Console.WriteLine("dialog: " + (TitleAutoPrefix ? "Host - " : "") + Title);
            Console.WriteLine("  " + MainInstruction);
            if (!string.IsNullOrEmpty(MainContent))
            {
                Console.WriteLine("  " + MainContent);
            }
            foreach (var link in m_links)
            {
                Console.WriteLine("  [" + ((int)link.Item1 - 1000) + "] " + link.Item2 + (string.IsNullOrEmpty(link.Item3) ? "" : " - " + link.Item3));
            }
            var buttons = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .Where(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b)).ToList();
            if (buttons.Count > 0)
            {
                Console.WriteLine("  buttons: " + string.Join(", ", buttons));
            }
            string answer = Console.ReadLine();
            TaskDialogResult result = TaskDialogResult.Close;
            if (answer != null && int.TryParse(answer.Trim(), out int number) && m_links.Any(l => (int)l.Item1 == 1000 + number))
            {
                result = (TaskDialogResult)(1000 + number);
            }
            else if (answer != null && !int.TryParse(answer.Trim(), out _) && Enum.TryParse(answer.Trim(), true, out TaskDialogCommonButtons button) && buttons.Contains(button))
            {
                result = (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), button.ToString());
            }
            Console.WriteLine("dialog result: " + result);
            return result;
        }
    }

    public class UISaveAsOptions
    {
        public bool ShowOverwriteWarning { get; set; }
    }

    public partial class UIDocument
    {
        /// <summary>The host's Save As dialog: reads the file path from the next input line; an empty line cancels.</summary>
        public void SaveAs(UISaveAsOptions options)
        {
            // The ShowOverwriteWarning option is ignored here, so an existing file is overwritten
            // without asking. Revit warns before overwriting when that option is set.
            Console.WriteLine("save as: file path?");
            string path = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("Save As was cancelled.");
            }
            Document.SaveAs(path.Trim());
        }
    }

    public static class BrowserUtility
    {
        /// <summary>True while the host replays a journal, from the setting JOURNAL_REPLAY.</summary>
        public static bool IsJournalReplaying() { return Environment.GetEnvironmentVariable("JOURNAL_REPLAY") == "1"; }
    }

    public enum ExternalResourceUIBrowseResultType { Success, Cancelled, Error }

    public interface IExternalResourceUIServer : IExternalServer
    {
        Guid GetDBServerId();
        void HandleBrowseResult(ExternalResourceUIBrowseResultType resultType, string browsingItemPath);
        void HandleLoadResourceResults(Document document, IList<ExternalResourceLoadData> loadData);
    }
}
