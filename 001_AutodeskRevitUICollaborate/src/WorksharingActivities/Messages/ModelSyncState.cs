/*
 * Lists three model sync states: start, in progress and complete.
 */
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages
{
    public enum ModelSyncState
    {
        SYNC_START,
        SYNC_INPROGRESS,
        SYNC_COMPLETE,
    }
}
