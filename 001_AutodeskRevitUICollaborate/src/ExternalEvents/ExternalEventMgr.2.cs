using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    using Autodesk.Bcg;
    using Autodesk.Bcg.Diagnostics;
    /// <summary>
    /// Keeps one Revit external event, its handler and its parameter slot per task type. Only the
    /// three types registered in the constructor can be raised.
    /// </summary>
    public partial class ExternalEventMgr
    {
        /// <summary>
        /// Shared by both handlers, so the save step can reuse the correlation id set by the
        /// worksharing step.
        /// </summary>
        public static LogItem externalEventLogItem = ApplicationServices.Context.GetNewLogItem();

    }
}
