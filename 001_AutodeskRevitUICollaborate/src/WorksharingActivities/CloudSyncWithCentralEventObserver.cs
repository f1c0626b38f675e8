/*
 * Keeps a cloud model's sync-with-central indicator up to date from subscription messages. Each
 * model-sync message first updates the set of other users who are syncing, using the message's
 * list of all activities. It then works out a combined state and passes it to the
 * WorksharingActivityIndicator together with those users' display names. Entries for the signed-in
 * user are never stored. Errors are journaled, except network errors, which are ignored. An
 * expired channel is also reported to the indicator.
 */
using Autodesk.Revit.DocumentExtensions.Eventing;
using Autodesk.Revit.DocumentExtensions.Eventing.Events;
using Autodesk.Revit.CloudWorksharing.DocumentManagement;
using Autodesk.Revit.CloudWorksharing.Shared;
using Autodesk.Revit.DB.Collaborate;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities
{
    public class CloudSyncWithCentralEventObserver : ISyncWithCentralEventObserver
    {
        /// <summary>
        /// The indicator receives every state update and channel-expiry report for the model named
        /// by mModelUrn.
        /// </summary>
        private WorksharingActivityIndicator mIndicator { get; }
        private string mModelUrn { get; }
        /// <summary>
        /// Created fresh in the constructor, so each observer instance has a distinct id.
        /// </summary>
        public Guid ObserverId { get; private set; }

        //Track syncing users
        private readonly ConcurrentDictionary<string, bool> mSyncingUsers = new ConcurrentDictionary<string, bool>();

        public CloudSyncWithCentralEventObserver(WorksharingActivityIndicator indicator, string modelUrn)
        {
            mIndicator = indicator;
            mModelUrn = modelUrn;
            ObserverId = Guid.NewGuid();
        }

        // Called for any error from the subscription service
        public void OnErrorAsync(EventingError err)
        {
            // A network error returns early. An expired-channel error is reported and then also
            // written to the journal, because it continues to the line after the if.
            if (err is EventingNetworkError)
            {
                // Ignore network errors
                return;
            }
            else if (err is EventingChannelExpiredError)
            {
                mIndicator.ReportChannelExpired(mModelUrn);
            }

            CollaborateUtils.JournalCollaborationStatus("WAMH", $"Unsupported error {err.GetType()}");
        }

        // Called when subscription service get a new message
        public void OnEventAsync(SyncWithCentralEvent evt)
        {
            // The set of syncing users is updated before the state is computed, so
            // GetGlobalSyncState sees every user in the current message.
            if (evt.Message.Activity is ModelSyncActivity modelSync)
            {
                foreach (var (uuid, isSyncing) in evt.Message.AllActivities)
                {
                    ManageSyncingUsers(isSyncing, uuid);
                }
                handleModelSync(modelSync, evt.Message.UserId);
            }
            else
            {
                CollaborateUtils.JournalCollaborationStatus("WAMH", "Unsupported activity " + evt.Message.Activity.Type + " in on model " + mModelUrn);
            }
        }



        private void handleModelSync(ModelSyncActivity activity, string userId)
        {
            // Exceptions from computing the state or updating the UI are journaled and not passed
            // on to the subscription service.
            try
            {
                ModelSyncState globalState = GetGlobalSyncState(userId, activity.State);

                mIndicator.UpdateModelSyncState(mModelUrn, globalState, GetSyncingUsernames());
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationException("WAMH", "Update UI", e);
            }
        }

        /// <summary>
        /// If the user UUID is in the syncing list, keep track of the list length.
        /// 
        /// This logic's purpose is to support multiuser scenarios, tracking whether
        /// someone else is syncing if this one isn't, and knowing when all other 
        /// synchronizers have finished.
        /// </summary>
        private void ManageSyncingUsers(bool isSwcRunning, string uuid)
        {
            // A substring match against the login id skips the signed-in user's own entries, so
            // they never count as another syncing user.
            var shouldRemove = uuid.Contains(ManageSSO.getLoginUserId());
            if (shouldRemove)
            {
                return;
            }

            bool valueReturned;
            if(isSwcRunning)
            {
                // Only true is ever stored. Users who stop syncing are removed rather than set to
                // false, so the dictionary holds exactly the users who are currently syncing.
                mSyncingUsers.AddOrUpdate(uuid, true, (key, oldValue) => { return true; });
            }
            else
            {
                // Key exists in dictionary
                if (mSyncingUsers.ContainsKey(uuid))
                {
                    mSyncingUsers.TryRemove(uuid, out valueReturned);
                }
            }
        }
		
        private ModelSyncState GetGlobalSyncState(string userId, ModelSyncState currentMessageState)
        {
            // Only a Sync state, or the signed-in user's own sync, is refined; every other state
            // passes through.
            if (currentMessageState != ModelSyncState.Sync && !userId.Contains(ManageSSO.getLoginUserId()))
            {
                return currentMessageState;
            }

            // The user in the message is excluded. Example: if A sends Sync while B is still in
            // the dictionary, the result is Syncing; once B is removed, it is Sync.
            var anyUserActivelySyncing = mSyncingUsers.Any(kv => kv.Value && kv.Key != userId);
            return anyUserActivelySyncing ? ModelSyncState.Syncing : ModelSyncState.Sync;
        }

        /// <summary>
        /// Keys are expected in the form "id|name". Keys that do not split into exactly two parts
        /// are skipped, so the list can be shorter than the number of syncing users.
        /// </summary>
        private List<string> GetSyncingUsernames()
        {
            List<string> usernames = new List<string>(mSyncingUsers.Count);
            foreach(var kv in mSyncingUsers.Where(kv => kv.Value))
            {
                var splits = kv.Key.Split('|');

                if(splits.Length == 2)
                {
                    usernames.Add(splits[1]);
                } 
            }

            return usernames;
        }
    }
}
