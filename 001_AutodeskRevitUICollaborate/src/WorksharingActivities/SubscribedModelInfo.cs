/*
 * Holds per-model subscription data: the model and project ids, the id of the sync observer
 * attached to the model, and the last sync state with the UTC time it was recorded. An empty
 * observer id means no observer is attached. UpdateSyncState changes the state and time together.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DocumentExtensions.Eventing.Events;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities
{
    internal class SubscribedModelInfo
    {
        public Guid ModelGuid { get; private set; }

        public Guid ProjectId { get; }

        public Guid ObserverId { get; private set; }

        public ModelSyncState LastSyncActivityState { get; private set; }

        public DateTime LastSyncActivityTime { get; private set; }

        /// <summary>
        /// Starts with no observer. The state defaults to Sync and is timestamped at creation.
        /// </summary>
        public SubscribedModelInfo(Guid modelGuid, Guid projectId, ModelSyncState state = ModelSyncState.Sync)
        {
            ModelGuid = modelGuid;
            ProjectId = projectId;

            ObserverId = Guid.Empty;
            LastSyncActivityState = state;
            LastSyncActivityTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Guid.Empty is the marker for no observer, so passing Guid.Empty to UpdateObserver
        /// detaches it.
        /// </summary>
        public bool HasObserver => ObserverId != Guid.Empty;

        public void UpdateObserver(Guid observerId)
        {
            ObserverId = observerId;
        }

        /// <summary>
        /// Stamps the time even when the state is unchanged, so the time shows when the most recent
        /// update arrived.
        /// </summary>
        public void UpdateSyncState(ModelSyncState state)
        {
            LastSyncActivityState = state;
            LastSyncActivityTime = DateTime.UtcNow;
        }
    }
}
