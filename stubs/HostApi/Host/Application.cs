// Stand-in for the host program's application API: the add-in entry points, the controlled
// application and its journal. The journal prints to standard output.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }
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

        public void WriteJournalComment(string comment, bool timeStamp)
        {
            Console.WriteLine("journal: " + comment);
        }
    }

    /// <summary>The host's session: the controlled application and the open documents.</summary>
    public class Application : ControlledApplication
    {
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

        /// <summary>The host's command bindings, by command name.</summary>
        public static Dictionary<string, List<AddInCommandBinding>> Bindings { get; } = new Dictionary<string, List<AddInCommandBinding>>();

        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId commandId)
        {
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
        public static RevitCommandId LookupCommandId(string name) { return new RevitCommandId(name); }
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

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public Rectangle MainWindowExtents { get; set; } = new Rectangle(0, 0, 1920, 1080);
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
    public class CanExecuteEventArgs : EventArgs
    {
        public bool CanExecute { get; set; }
    }

    public class ExecutedEventArgs : EventArgs { }
}
