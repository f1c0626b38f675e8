/*
 * Turns notification channel messages into model sync status for a WorksharingActivityIndicator.
 * Execute first filters out errors. It then parses either one user's state dictionary or a
 * here-now list of user states into a synthetic model.sync message. While parsing, it updates
 * mSyncingUsers, which tracks the other users whose swc flag is true. handleModelSync combines the
 * message state with that set into a global state and reports it, with the syncing usernames, for
 * the handler's model URN. The base constructor receives true, so Execute runs from the
 * main-thread drain.
 */
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate.Notification;
using Autodesk.Revit.UI.Collaborate.WorksharingActivities;
using Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities
{
    public class WorksharingActivityMessageHandler : NotificationMessageHandler
    {
        /// <summary>
        /// Keys are uuids of other users currently syncing, and every stored value is true. The
        /// signed-in user is never added. GetSyncingUsernames reads names from these keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> mSyncingUsers = new ConcurrentDictionary<string, bool>();
        private WorksharingActivityIndicator mIndicator;
        private string mModelUrn;

        public WorksharingActivityMessageHandler(WorksharingActivityIndicator indicator, string modelUrn) : base(true)
        {
            this.mIndicator = indicator;
            this.mModelUrn = modelUrn;
        }

        public override void Execute(NotificationMessage message)
        {
            // exit early if there is a network issue - this will allow us to keep showing that the model is collaborating
            if (message.Error == NotificationErrors.NetworkIssue)
            {
                return;
            }

            // update UI if there is a channel expired error before returning - we should stop showing that the model is being collaborated on
            if(message.Error == NotificationErrors.ChannelExpired)
			{
                mIndicator.ReportChannelExpired(mModelUrn);
                return;
			}
			
            // Any other error is journaled and the message dropped.
            if (message.Error != NotificationErrors.None)
            {
                CollaborateUtils.JournalCollaborationStatus("WAMH", string.Format("{0} is not supported", message.Error));
                return;
            }

            // Only a hash of the channel id is written to the journal.
            int channelIdHash = message.ChannelId.GetHashCode();
            WorksharingActivityMessage activityMessage;

            try
            {
                // Overloads are chosen at compile time, so this type test is what routes here-now
                // messages to their own Process overload.
                if (message is NotificationHereNowMessage hereNowMessage)
                {
                    activityMessage = Process(hereNowMessage);
                }
                else
                {
                    activityMessage = Process(message);
                }
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationException("WAMH", string.Format("Parse Message from channel {0}", channelIdHash), e);
                return;
            }

            ModelSyncActivity modelSync = activityMessage.Activity as ModelSyncActivity;
            if (modelSync != null)
            {
                handleModelSync(modelSync, channelIdHash, activityMessage.UserId);
            }
            else
            {
                CollaborateUtils.JournalCollaborationStatus("WAMH", string.Format("Unsupported activity {0} in channel {1}", activityMessage.Activity.Type, channelIdHash));
            }
        }

        private void handleModelSync(ModelSyncActivity activity, int channelIdHash, string userId)
        {
            try
            {
                ModelSyncState globalSyncState = GetGlobalSyncState(userId, activity.State);
                // Both Process overloads set ModelUrn to mModelUrn, so this comparison holds for
                // every message they build.
                if (activity.ModelUrn == mModelUrn)
                {
                    mIndicator.UpdateModelSyncState(mModelUrn, globalSyncState, GetSyncingUsernames());
                }
                else
                {
                    CollaborateUtils.JournalCollaborationStatus("WAMH", string.Format("Expecting {0} while {1} in channel {2}", mModelUrn, activity.ModelUrn, channelIdHash));
                }
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationException("WAMH", "Update UI", e);
            }
        }

        private WorksharingActivityMessage Process(NotificationMessage message)
        {
            // Expects one user's state as a JSON object, e.g. {"swc":true,"uuid":"u1|Ann"}.
            Dictionary<string, object> state = JsonConvert.DeserializeObject<Dictionary<string, object>>(message.Message);
            // Missing keys give defaults: false for swc and null for uuid. A null uuid then throws
            // in ManageSyncingUsers, and Execute journals it as a parse failure.
            bool isSwcRunning = GetValueFromState<bool>(state, "swc");
            string uuid = GetValueFromState<string>(state, "uuid");
            ManageSyncingUsers(isSwcRunning, uuid);

            return new WorksharingActivityMessage
            {
                Activity = new ModelSyncActivity
                {
                    State = isSwcRunning ? ModelSyncState.SYNC_INPROGRESS : ModelSyncState.SYNC_COMPLETE,
                    Type = "model.sync",
                    Version = new Version("1.0.1.1"),
                    ModelUrn = mModelUrn
                },
                Version = new Version("1.0.1.1"),
                UserId = uuid
            };
        }

        private WorksharingActivityMessage Process(NotificationHereNowMessage message)
        {
            // Each UserState entry supplies a Uuid and a State dictionary.
            var swcState = JsonConvert.DeserializeObject<List<UserState>>(message.Message);
            bool swcActive = false;
            string syncyingUserId = string.Empty;

            // If several users have swc true, the last one listed becomes the UserId. Every entry
            // still updates mSyncingUsers.
            foreach (var user in swcState)
            {
                var isSwcForUser = GetValueFromState<bool>(user.State, "swc");
                if (isSwcForUser)
                {
                    swcActive = true;
                    syncyingUserId = user.Uuid;
                }

                ManageSyncingUsers(isSwcForUser, user.Uuid);
            }

            return new WorksharingActivityMessage
            {
                Activity = new ModelSyncActivity
                {
                    State = swcActive ? ModelSyncState.SYNC_INPROGRESS : ModelSyncState.SYNC_COMPLETE,
                    Type = "model.sync",
                    Version = new Version("1.0.1.1"),
                    ModelUrn = mModelUrn
                },
                Version = new Version("1.0.1.1"),
                UserId = syncyingUserId
            };
        }


        private void ManageSyncingUsers(bool isSwcRunning, string uuid)
        {
            //Ignore self:
            bool isSelf = uuid.Contains(ManageSSO.getLoginUserId());
            if (isSelf)
            {
                return;
            }

            if (isSwcRunning)
            {
                mSyncingUsers.AddOrUpdate(uuid, true, (key, oldValue) =>
                {
                    return true;
                }); //If we got an update with swc: true -> user is syncing
            }
            else
            {
                if (!mSyncingUsers.ContainsKey(uuid))
                {
                    return;
                }
                bool isInSync;
                mSyncingUsers.TryRemove(uuid, out isInSync); //If we got message that a user has swc: false it's not syncing anymore
            }
        }

        /// <summary>
        /// A completed sync, or the signed-in user's own, still reports in progress while any other
        /// tracked user is syncing.
        /// </summary>
        private ModelSyncState GetGlobalSyncState(string userId, ModelSyncState currentMessageState)
        {
            // A non-complete state from another user is returned as is. For example, a
            // SYNC_COMPLETE from user A while user B is still tracked yields SYNC_INPROGRESS.
            if (currentMessageState != ModelSyncState.SYNC_COMPLETE && !userId.Contains(ManageSSO.getLoginUserId()))
            {
                return currentMessageState;
            }

            //If the user is not syncing check if there is somebody else still in syncing state
            var otherActiveUsers = mSyncingUsers.Any(kv => kv.Value && kv.Key != userId);
            if (!otherActiveUsers)
            {
                return ModelSyncState.SYNC_COMPLETE;
            }
            else
            {
                return ModelSyncState.SYNC_INPROGRESS;
            }
        }

        private List<string> GetSyncingUsernames()
        {
            // Keys are expected as "id|name". A key that does not split into exactly two parts is
            // skipped; "u1|Ann" yields Ann.
            var usernames = new List<string>(mSyncingUsers.Count);
            foreach (var entry in mSyncingUsers.Where(kv => kv.Value))
            {
                var pair = entry.Key.Split('|');
                if (pair.Length == 2)
                {
                    usernames.Add(pair[1]);
                }
            }

            return usernames;
        }

        /// <summary>
        /// A missing key yields default(T). A present value goes through Convert.ChangeType, which
        /// throws if it cannot convert, e.g. the string "yes" to bool.
        /// </summary>
        private static T GetValueFromState<T>(Dictionary<string, object> state, string key) where T : IConvertible
        {
            if (!state.ContainsKey(key))
                return default;

            return (T)Convert.ChangeType(state[key], typeof(T));
        }
    }
}
