/*
 * Base for activity payloads. Type selects the concrete class during JSON conversion.
 */
using System;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages
{
    public abstract class WorksharingActivity
    {
        public Version Version { get; set; }
        public string Type { get; set; }
    }
}
