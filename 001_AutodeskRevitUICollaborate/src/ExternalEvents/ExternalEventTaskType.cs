using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    // Enumeration of task type, used to indicate what commands should be performed by the DoIt function.
    public enum ExternalEventTaskType
    {
        /// <summary>
        /// Member order fixes the values 0, 1 and 2; reordering changes any stored or compared number.
        /// </summary>
        StartWorksharingAndCreateWorksets,
        SaveProjectToA360,
        SaveProjectToLocalCache
    }
}
