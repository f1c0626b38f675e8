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
    public class ControlledApplication
    {
        /// <summary>The host's version number, from the setting HOST_VERSION.</summary>
        public string VersionNumber { get; set; } = Environment.GetEnvironmentVariable("HOST_VERSION") ?? "2027";

        public void WriteJournalComment(string comment, bool timeStamp)
        {
            Console.WriteLine("journal: " + comment);
        }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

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
    }
}
