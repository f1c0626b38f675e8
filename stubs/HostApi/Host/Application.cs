// Stand-in for the host program's application API: the add-in entry points, the controlled
// application and its journal. The journal prints to standard output.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }
    public enum JournalingMode { UsingCommandData, NoCommandData }

    [AttributeUsage(AttributeTargets.Class)]
    public class JournalingAttribute : Attribute
    {
        public JournalingAttribute(JournalingMode mode) { Mode = mode; }
        public JournalingMode Mode { get; }
    }
    public enum RegenerationOption { Automatic, Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;
    using Autodesk.Revit.DB.ForgeDM;

    public enum ProductType { Unknown, MEP, Structure, Architecture, Revit, LT }

    public enum LanguageType
    {
        Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional,
        Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB
    }

    public class ControlledApplication
    {
        /// <summary>The host's version number, from the setting HOST_VERSION.</summary>
        public string VersionNumber { get; set; } = Environment.GetEnvironmentVariable("HOST_VERSION") ?? "2027";

        /// <summary>The host's language, from the setting HOST_LANGUAGE (a LanguageType name).</summary>
        public LanguageType Language { get; set; } = Enum.TryParse(Environment.GetEnvironmentVariable("HOST_LANGUAGE"), out LanguageType language) ? language : LanguageType.English_USA;

        /// <summary>The host's product, from the setting HOST_PRODUCT (LT for the light edition).</summary>
        public ProductType Product { get; set; } = Enum.TryParse(Environment.GetEnvironmentVariable("HOST_PRODUCT"), out ProductType product) ? product : ProductType.Revit;

        /// <summary>
        /// Writes only "journal: " and the comment to standard output, and ignores timeStamp. Revit
        /// instead writes the comment into the session's journal file, with a time stamp when
        /// timeStamp is true.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp)
        {
            Console.WriteLine("journal: " + comment);
        }

        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<LinkedResourceOpeningEventArgs> LinkedResourceOpening;
        public event EventHandler<LinkedResourceOpenedEventArgs> LinkedResourceOpened;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<WorksharedOperationProgressChangedEventArgs> WorksharedOperationProgressChanged;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<CloudSharedLocalIncompatibleEventArgs> CloudSharedLocalIncompatibleHandler;
        public event EventHandler<GetHubsRequestedEventArgs> GetHubsRequested;
        public event EventHandler<GetProjectsRequestedEventArgs> GetProjectsRequested;
        public event EventHandler<GetFolderContentsRequestedEventArgs> GetFolderContentsRequested;

        /// <summary>The UI events, shared by the UI applications over this session.</summary>
        public Autodesk.Revit.UI.UIEventHub UIEvents { get; } = new Autodesk.Revit.UI.UIEventHub();

        /// <summary>Raises one of the host's events by name, as the host does when it happens.</summary>
        public void Raise<T>(string eventName, object sender, T args) where T : EventArgs
        {
            // Revit's ControlledApplication has no such method. Here the event is found through
            // its private backing field, so eventName must be the exact name of one of the events
            // above, such as "DocumentSavedAs". With no handlers the delegate is null and nothing
            // runs. A handler's exception is rethrown as itself rather than wrapped in
            // TargetInvocationException.
            var field = typeof(ControlledApplication).GetField(eventName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            try
            {
                (field.GetValue(this) as Delegate)?.DynamicInvoke(sender, args);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    /// <summary>The host's session: the controlled application and the open documents.</summary>
    public class Application : ControlledApplication
    {
        /// <summary>
        /// In Revit, Application does not derive from ControlledApplication, and its Documents is a
        /// DocumentSet. Here it inherits all of ControlledApplication, events included, and holds a
        /// plain List.
        /// </summary>
        public List<Document> Documents { get; } = new List<Document>();
    }
}

namespace Autodesk.Revit.UI
{
    using System.Collections.Generic;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Events;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public ControlledApplication ControlledApplication { get; }
        /// <summary>
        /// Always IntPtr.Zero here, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get { return IntPtr.Zero; } }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add { ControlledApplication.UIEvents.ViewActivated += value; } remove { ControlledApplication.UIEvents.ViewActivated -= value; } }
        public event EventHandler<IdlingEventArgs> Idling { add { ControlledApplication.UIEvents.Idling += value; } remove { ControlledApplication.UIEvents.Idling -= value; } }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add { ControlledApplication.UIEvents.DialogBoxShowing += value; } remove { ControlledApplication.UIEvents.DialogBoxShowing -= value; } }

        /// <summary>The session's UI application.</summary>
        public UIApplication getUIApplication() { return UIApplication.Current; }

        /// <summary>The host's command bindings, by command name.</summary>
        public Dictionary<string, List<AddInCommandBinding>> Bindings { get; } = new Dictionary<string, List<AddInCommandBinding>>();

        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId commandId)
        {
            // Each call adds one more binding under the command's name, with no check. Revit
            // instead refuses a command that cannot be bound or that another add-in has already
            // bound.
            var binding = new AddInCommandBinding(commandId);
            if (!Bindings.TryGetValue(commandId.Name, out List<AddInCommandBinding> bindings))
            {
                Bindings[commandId.Name] = bindings = new List<AddInCommandBinding>();
            }
            bindings.Add(binding);
            return binding;
        }
    }

    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Any name gives an id here, whereas Revit gives null for a name that matches none of its
        /// commands.
        /// </summary>
        public static RevitCommandId LookupCommandId(string name) { return new RevitCommandId(name); }
        /// <summary>
        /// The name is "ID_" followed by the member's name, so ExitRevit gives "ID_ExitRevit".
        /// </summary>
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) { return new RevitCommandId("ID_" + command); }
    }

    public enum PostableCommand { ExitRevit }

    public class UIEventHub
    {
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public void RaiseViewActivated(UIApplication sender, Document document) { ViewActivated?.Invoke(sender, new ViewActivatedEventArgs(document)); }
        public void RaiseIdling(UIApplication sender) { Idling?.Invoke(sender, new IdlingEventArgs()); }

        /// <summary>Tells the add-ins a task dialog is about to show; the result an add-in set, or null.</summary>
        public int? RaiseTaskDialogShowing(string dialogId, string message)
        {
            var args = new TaskDialogShowingEventArgs(dialogId, message);
            DialogBoxShowing?.Invoke(UIApplication.Current, args);
            return args.OverriddenResult;
        }
    }

    public class AddInCommandBinding
    {
        internal AddInCommandBinding(RevitCommandId commandId) { RevitCommandId = commandId; }
        public RevitCommandId RevitCommandId { get; }
        public event EventHandler<ExecutedEventArgs> Executed;
        public event EventHandler<CanExecuteEventArgs> CanExecute;

        /// <summary>Asks the binding whether the command is enabled, as the host's ribbon does.</summary>
        public bool RaiseCanExecute(UIApplication application)
        {
            var args = new CanExecuteEventArgs();
            CanExecute?.Invoke(application, args);
            return args.CanExecute;
        }

        public void RaiseExecuted(UIApplication application) { Executed?.Invoke(application, new ExecutedEventArgs()); }
    }

    public struct Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
            Current = this;
        }

        /// <summary>The last UI application the host made.</summary>
        public static UIApplication Current { get; private set; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// A fixed 1920 by 1080 rectangle that callers may also set. In Revit the value is
        /// read-only and reports the main window's actual extents.
        /// </summary>
        public Rectangle MainWindowExtents { get; set; } = new Rectangle(0, 0, 1920, 1080);
        /// <summary>
        /// Always IntPtr.Zero here, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get { return IntPtr.Zero; } }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add { Application.UIEvents.ViewActivated += value; } remove { Application.UIEvents.ViewActivated -= value; } }
        public event EventHandler<IdlingEventArgs> Idling { add { Application.UIEvents.Idling += value; } remove { Application.UIEvents.Idling -= value; } }

        /// <summary>Commands posted to run after the current one; the host prints them.</summary>
        public void PostCommand(RevitCommandId commandId) { Console.WriteLine("posted command: " + commandId.Name); }

        /// <summary>The host's "who is syncing" indicator: it prints what it shows.</summary>
        public void UpdateWorksharingActivityIndicator(bool show, List<string> syncingUsernames)
        {
            Console.WriteLine("indicator: " + (show ? "shown" : "hidden") + (syncingUsernames != null && syncingUsernames.Count > 0 ? " (" + string.Join(", ", syncingUsernames) + ")" : ""));
        }

        public void UpdateWorksharingActivityIndicator(bool show) { UpdateWorksharingActivityIndicator(show, null); }
    }

    public enum ContextualHelpType { Url, ChmFile, ContextId, ResourceID }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }

        /// <summary>The host has no help browser here: it prints what it would open.</summary>
        public void Launch() { Console.WriteLine("help: " + HelpType + " " + HelpPath); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB;

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        /// <summary>The result the dialog closes with instead of showing, or null.</summary>
        public int? OverriddenResult { get; private set; }

        public bool OverrideResult(int result)
        {
            OverriddenResult = result;
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) { DialogId = dialogId; Message = message; }
        public string DialogId { get; }
        public string Message { get; }
    }

    public class CanExecuteEventArgs : EventArgs
    {
        public bool CanExecute { get; set; }
    }

    public class ExecutedEventArgs : EventArgs { }
}
