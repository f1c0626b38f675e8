using System;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate.Notification;
using Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities
{
    /// <summary>
    /// This is an activity message handler to handle worksharing activities reported for a cloud model
    /// </summary>
    public class WorksharingActivityMessageHanlder : NotificationMessageHandler
    {
        /// <summary>
        /// The indicator
        /// </summary>
        private WorksharingActivityIndicator mIndicator;

        /// <summary>
        /// The URN of cloud model. It is used to verify if one received message needs to be handled
        /// </summary>
        private string mModelUrn;

        public WorksharingActivityMessageHanlder(WorksharingActivityIndicator indicator, string modelUrn) : base(true)
        {
            mIndicator = indicator;
            mModelUrn = modelUrn;
        }

        /// <summary>
        /// Execute the message to report an activity
        /// </summary>
        /// <param name="message">a notification message</param>
        public override void Execute(NotificationMessage message)
        {
            ///"message.Error" is to report an error of underly communication, such as heart-beat, connection status, etc.
            if (message.Error == NotificationErrors.NetworkIssue)
            {
                /// there is no network. We do not need to report or handle anything.
                return;
            }
            else if (message.Error == NotificationErrors.ChannelExpired)
            {
                /// the underly communication channel(PubNub) is expired.
                mIndicator.ReportChannelExpired(mModelUrn);
                // After reporting the expired channel, no message content is processed.
                return;
            }
            else if (message.Error != NotificationErrors.None)
            {
                /// there is other underly communication issue. 
                CollaborateUtils.JournalCollaborationStatus("WAMH", $"{message.Error} is not supported");
                return;
            }

            /// "message.Message" is to handle a Revit specific activity, such as model synchroniztion activity. 
            WorksharingActivityMessage w_message = null;
            // Only the hash code of the channel id goes into the journal entries below, never the
            // id itself.
            var hash = message.ChannelId.GetHashCode();
            try
            {
                /// It is to parse message for Revit specific activity
                w_message = WorksharingActivityMessage.Deserialize(message.Message);
            }
            catch (Exception ex)
            {
                // A message that cannot be parsed is journaled and dropped, so one bad message
                // never stops later ones from being handled.
                CollaborateUtils.JournalCollaborationException("WAMH", $"Parse Message from channel {hash}", ex);
                return;
            }

            /// It is to handle a model synchronization activity
            if (w_message.Activity is ModelSyncActivity)
            {
                /// It is to handle model synchronization activity, such as starting to synchorize, out of date, synchronized, etc.
                handleModelSync(w_message.Activity as ModelSyncActivity, hash);
            }
            else
            {
                CollaborateUtils.JournalCollaborationStatus("WAMH", $"Unsupported activity {w_message.Activity.Type} in channel {hash}");
            }
        }

        /// <summary>
        /// Runs only for messages that parsed cleanly, and it catches its own exceptions, so a
        /// failure while updating the indicator is journaled and never escapes Execute.
        /// </summary>
        private void handleModelSync(ModelSyncActivity activity, int channelIdHash)
        {
            try
            {
                // Despite its name, this holds the model URN carried by the activity, not a hash.
                var hash = activity.ModelUrn;

                // The URN is compared with ordinary string equality, so any difference in case or
                // formatting counts as a different model and the update is skipped.
                if (hash == mModelUrn)
                {
                    mIndicator.UpdateModelSyncState(mModelUrn, activity.State);
                }
                else
                {
                    // A message for another model on this channel is journaled rather than shown,
                    // so the indicator reflects only the model this handler was built for.
                    CollaborateUtils.JournalCollaborationStatus("WAMH", $"Expecting {mModelUrn} while {hash} in channel {channelIdHash}");
                }
            }
            catch (Exception ex)
            {
                CollaborateUtils.JournalCollaborationException("WAMH", $"Update UI", ex);
            }
        }
    }
}
