using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PubnubApi;
using PubnubApi.Security.Crypto;
using PubnubApi.Security.Crypto.Cryptors;
using Newtonsoft.Json;

namespace Autodesk.Revit.UI.Collaborate.Notification
{
    internal class NotificationProxy : IDisposable
    {
        /// <summary>
        /// The proxy is used to link to the Notification Service and to process the 
        /// notification when it is raised.
        /// </summary>
        /// <param name="config">The configuration of the notification server.</param>
        /// <param name="messageCallback">The delegate which is invoked when message notification arrive</param>
        /// <param name="userId">The Collaborate User ID</param>
        /// <param name="username">The username of the Collaborate User</param>
        public NotificationProxy(PubNubConfig config, Action<NotificationMessage> messageCallback, string userId, string username)
        {
            mMessageCallback = messageCallback;
            InitPubNub(config, userId, username);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                CleanupPubNub();
        }

        /// <summary>
        /// Subscribe to listen messages from the specified channel.
        /// </summary>
        /// <param name="channelId">The channel hash</param>
        public void Subsribe(string channelId)
        {
            // Does nothing if initialisation never produced a client. The same holds for the other
            // calls guarded with ?.
            mPubNub?.Subscribe<string>().Channels(new[] { channelId }).Execute();
        }

        /// <summary>
        /// Subscribe to listen messages from the specified channel, and also listen the
        /// presence events, for example members leaving/joining the channel and state changes.
        /// </summary>
        /// <param name="channelId">The channel hash</param>
        public void SubscribeWithPresence(string channelId)
        {
            // Subscribe also gets presence events on the requested channel(s)
            mPubNub?.Subscribe<string>().Channels(new[] { channelId }).WithPresence().Execute();
        }

        /// <summary>
        /// Unsubscribe listening/receiving messages
        /// </summary>
        /// <param name="channelId">The channel hash</param>
        public void Unsubscribe(string channelId)
        {
            mPubNub?.Unsubscribe<string>().Channels(new[] { channelId }).Execute();
        }

        /// <summary>
        /// Set state to the specified channel and uuid.
        /// </summary>
        /// <param name="channelId">The channel hash</param>
        /// <param name="state">
        /// Key value pair state information of the member. If state is null, it will be removed and 
        /// the member is not shown in the hereNow() attendee list.
        /// </param>
        public void SetState(string channelId, Dictionary<string, object> state)
        {
            // Values are flattened to strings via ToString, so nested objects are not sent as
            // JSON. A null value throws NullReferenceException. A null state is sent as an empty
            // one, which removes the member's state.
            var stateWithoutJson = new Dictionary<string, object>(state?.Count ?? 0);
            foreach (KeyValuePair<string, object> kv in state ?? new Dictionary<string, object>())
            {
                stateWithoutJson.Add(kv.Key, kv.Value.ToString());
            }
            mPubNub?.SetPresenceState()
                .Channels(new[] { channelId })
                .State(stateWithoutJson)
                .ExecuteAsync()
                .ContinueWith(res => new PNSetStateResultExt((result, status) => { }));
        }

        private void InitPubNub(PubNubConfig config, string userId, string username)
        {
            //
            // PNConfiguration[userId|username]
            //
            // [userId|username] are required because when the client gets the "hereNow" event, 
            // it shows the member's display name as apart of the member's state information
            // instead of their raw uuid.
            //
            //https://www.pubnub.com/docs/dotnet-csharp/presence-state-api#client-id-and-state
            //
            var pnConfiguration = new PNConfiguration(new UserId(userId + "|" + username))
            {
                SubscribeKey = config.mNotificationSubscribeKey,
                CryptoModule = new CryptoModule(new LegacyCryptor(config.mNotificationCipherKey), 
                    new List<ICryptor> 
                    { 
                        new AesCbcCryptor(config.mNotificationCipherKey) 
                    }
                ),
                Secure = true,
                ReconnectionPolicy = PNReconnectionPolicy.EXPONENTIAL,
                // Timeout - Server will consider you offline after X sec
                PresenceTimeout = config.mTimeout
            };
            // The SDK's default origin is kept unless a non-blank override is given.
            if (!string.IsNullOrWhiteSpace(config.mOrigin))
            {
                pnConfiguration.Origin = config.mOrigin;
            }
            // Interval - PubNubSDK will attempt to send heartbeat signal Y times within the X
            pnConfiguration.SetPresenceTimeoutWithCustomInterval(config.mTimeout, config.mHeartbeatInterval);

            mPubNub = new Pubnub(pnConfiguration);
            mPubNubListener = new SubscribeCallbackExt(OnPubNubMessage, OnPubNubPresence, OnPubNubStatus);
            mPubNub.AddListener(mPubNubListener);
            // Created after the listener is added, while status callbacks run on SDK threads,
            // hence the concurrent map.
            mLastLogTimestamps = new ConcurrentDictionary<Tuple<string, PNOperationType, PNStatusCategory>, DateTime>();
        }

        private void CleanupPubNub()
        {
            // The listener is detached, then every subscription is left and the client destroyed,
            // which stops its subscribe loop, heartbeats and connections.
            mPubNub?.RemoveListener(mPubNubListener);
            mPubNub?.UnsubscribeAll<string>();
            mPubNub?.Destroy();
        }

        private void OnPubNubMessage<T>(Pubnub pubnub, PNMessageResult<T> message)
        {
            try
            {
                // A wrapper can either mark the channel as expired or carry several messages, and
                // each is relayed as a separate callback.
                var wrapper = NotificationMessageWrapper.Deserialize(message.Message.ToString());
                if (wrapper.ChannelExpired)
                {
                    mMessageCallback(new NotificationMessage
                    {
                        ChannelId = message.Channel,
                        Message = string.Empty,
                        Error = NotificationErrors.ChannelExpired,
                    });
                }
                else
                {
                    foreach (var msg in wrapper.Message)
                    {
                        mMessageCallback(new NotificationMessage
                        {
                            ChannelId = message.Channel,
                            Message = msg.ToString(),
                            Error = NotificationErrors.None,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the callback are caught here too, so one failing message
                // does not break the subscribe loop.
                Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationException("NP", $"Fail to relay a message from channel {message.Channel.GetHashCode()}", ex);
            }
        }

        private void OnPubNubPresence(Pubnub pubnub, PNPresenceEventResult presence)
        {
            var joinLeaveMsg = new Dictionary<string, object>
            {
                { "uuid", presence.Uuid },
            };
            switch (presence.Event)
            {
                case "join":
                    mMessageCallback(new NotificationMessage
                    {
                        ChannelId = presence.Channel,
                        Message = JsonConvert.SerializeObject(joinLeaveMsg),
                        Error = NotificationErrors.None,
                    });
                    break;
                case "leave":
                    if (presence.State != null)
                    {
                        // State from a leave event is enriched in place with the uuid. Without
                        // state, only the uuid is sent, the same as join and timeout.
                        presence.State.Add("uuid", presence.Uuid);
                    }
                    mMessageCallback(new NotificationMessage
                    {
                        ChannelId = presence.Channel,
                        Message = JsonConvert.SerializeObject(presence.State ?? joinLeaveMsg),
                        Error = NotificationErrors.None,
                    });
                    break;
                case "state-change":
                    // Unlike leave, this assumes state-change always carries state and throws on
                    // null.
                    presence.State.Add("uuid", presence.Uuid);
                    mMessageCallback(new NotificationMessage
                    {
                        ChannelId = presence.Channel,
                        Message = JsonConvert.SerializeObject(presence.State),
                        Error = NotificationErrors.None,
                    });
                    break;
                // A timeout is reported exactly like a join, with only the uuid, so the receiver
                // must decide membership from context.
                case "timeout":
                    mMessageCallback(new NotificationMessage
                    {
                        ChannelId = presence.Channel,
                        Message = JsonConvert.SerializeObject(joinLeaveMsg),
                        Error = NotificationErrors.None,
                    });
                    break;
                default:
                    break;
            }
        }

        private void OnPubNubStatus(Pubnub pubnub, PNStatus status)
        {
            NotificationErrors err = NotificationErrors.None;
            bool bForceLog = false;
            switch (status.Operation)
            {
                case PNOperationType.PNSubscribeOperation:
                case PNOperationType.PNUnsubscribeOperation:
                    switch (status.Category)
                    {
                        case PNStatusCategory.PNConnectedCategory:
                            // On connect, the current occupants and their state are fetched for
                            // the affected channels so the client can build its member list
                            // without waiting for join events.
                            pubnub.HereNow()
                                .Channels(status.AffectedChannels.ToArray())
                                .IncludeUUIDs(true)
                                .IncludeState(true)
                                .ExecuteAsync()
                                .ContinueWith(result =>
                                {
                                    // result.Result throws if the HereNow task faulted. Nothing
                                    // observes this continuation, so such a failure is silent.
                                    foreach (var kv in result.Result.Result.Channels)
                                    {
                                        var userStates = new List<UserState>();
                                        foreach (var occupant in kv.Value.Occupants)
                                        {
                                            // Occupants without state are skipped, so a member
                                            // whose state was cleared does not appear in the list.
                                            if (occupant.State != null)
                                            {
                                                // The cast assumes the SDK returns state as
                                                // Dictionary<string, object>. Any other shape throws
                                                // inside the continuation.
                                                userStates.Add(new UserState(occupant.Uuid, (Dictionary<string, object>)occupant.State));
                                            }
                                        }
                                        // A channel with no stateful occupants produces no message
                                        // at all, rather than an empty list.
                                        if (userStates.Count > 0)
                                        {
                                            mMessageCallback(new NotificationHereNowMessage()
                                            {
                                                ChannelId = kv.Key,
                                                Message = JsonConvert.SerializeObject(userStates),
                                                Error = NotificationErrors.None,
                                            });
                                        }
                                    }
                                });
                                // Setting this right after the async call logs the connect
                                // immediately, before HereNow has completed.
                                bForceLog = true;
                            break;
                        case PNStatusCategory.PNReconnectedCategory:
                        case PNStatusCategory.PNDisconnectedCategory:
                            bForceLog = true;
                            break;
                        case PNStatusCategory.PNNetworkIssuesCategory:
                        case PNStatusCategory.PNTimeoutCategory:
                        case PNStatusCategory.PNUnexpectedDisconnectCategory:
                        case PNStatusCategory.PNTLSConnectionFailedCategory:
                            // Any of these categories is reported to every affected channel as
                            // NetworkIssue. Other categories only reach the log.
                            err = NotificationErrors.NetworkIssue;
                            break;
                    }
                    break;
                case PNOperationType.PNHeartbeatOperation:
                    // Heartbeat failures also count as network issues, since a lost heartbeat
                    // means the server will time this member out.
                    if(status.Error)
                    {
                        err = NotificationErrors.NetworkIssue;
                    }
                    break;
            }
            if (err != NotificationErrors.None)
            {
                foreach (string channelId in status.AffectedChannels)
                {
                    mMessageCallback(new NotificationMessage
                    {
                        ChannelId = channelId,
                        Message = string.Empty,
                        Error = err,
                    }); 
                }
            }
            LogPubNubStatus(status, bForceLog);
        }

        private void LogPubNubStatus(PNStatus status, bool forceLog)
        {
            // Don't log many status (connected, disconnected, timeout) to avoid spamming the message server.
            // Force to log the status which requires some actions to investigate.
            if (!forceLog && !status.Error)
            {
                return;
            }

            //
            // Log each channel about the status of pubnub in channel's perspective.
            // If there are any duplicate logs, don't log any, because we don't want the single error(pubnub status) 
            // turns into multiple log items.
            //
            //---Example 1---
            //  If a client is subscribed to multiple channel A, B and C.
            //  When the network is avaible, pubnub triggers status callback with A, B and C channels within one call back;
            //  When the network isn't avaible, pubnub triggers multiple status callbacks for A, B and C channels equally.
            //  In this case, we will log pubnub status correctly when the network issue occurred and recovered, instead of 
            //  multiple log items about pubnub status from those 3 channels.
            //
            //---Example 2---
            //  If a client is subscribed to multiple channel A, B and C.
            //  When the network is avaible, pubnub triggers status callback with A, B and C channels within one call back;
            //  When the network isn't avaible, pubnub triggers status callback with B and C within the first call back,
            //  then with A and C within the second call back.
            //
            foreach (string channelId in status.AffectedChannels)
            {
                // Key is (channel, operation, category), so the same category on a different
                // channel or operation is throttled separately, and entries are never removed.
                var rawLog = new Tuple<string, PNOperationType, PNStatusCategory>(channelId, status.Operation, status.Category);
                // protect from spamming the service because there are too many logs which have the same status
                if (!forceLog)
                {
                    var now = DateTime.Now;
                    // A repeat of the same key within sSameLogInterval (one minute) is dropped.
                    // For example, a NetworkIssues status on channel A at 10:00:00 is logged, and
                    // again at 10:00:40 it is skipped.
                    if (mLastLogTimestamps.TryGetValue(rawLog, out var lastTime) && now - lastTime < sSameLogInterval)
                    {
                        rawLog = null;
                    }
                    else
                    {
                        // The timestamp is refreshed only when a log is written. Suppressed
                        // repeats do not extend the window, so a steady stream is logged about
                        // once per minute.
                        mLastLogTimestamps.AddOrUpdate(rawLog, now, (k, v) => now);
                    }
                }
                if (rawLog != null)
                {
                    // The channel is journaled by its string hash code rather than its id.
                    string strLog = $"({rawLog.Item1.GetHashCode()}, {rawLog.Item2}, {rawLog.Item3})";
                    Autodesk.Revit.DB.Collaborate.CollaborateUtils.JournalCollaborationStatus("NP", status.Error ? strLog + ": " + status.ErrorData?.Information : strLog);
                }
            }
        }

        private Action<NotificationMessage> mMessageCallback;
        private Pubnub mPubNub;
        private SubscribeCallbackExt mPubNubListener;
        private ConcurrentDictionary<Tuple<string, PNOperationType, PNStatusCategory>, DateTime> mLastLogTimestamps;
        static TimeSpan sSameLogInterval = new TimeSpan(0, 1, 0);
    }

    public class PubNubConfig
    {
        public string mOrigin { get; set; }
        public string mNotificationSubscribeKey { get; set; }
        public string mNotificationCipherKey { get; set; }

        public int mTimeout { get; set; }
        public int mHeartbeatInterval { get; set; }

        public PubNubConfig()
        {
            mOrigin = null;
            mNotificationSubscribeKey = String.Empty;
            mNotificationCipherKey = String.Empty;
            mTimeout = 60;
            mHeartbeatInterval = 29;
        }

        public bool IsValid()
        {
            // Origin and timing have usable defaults, but without both keys no connection can be
            // made.
            return !string.IsNullOrEmpty(mNotificationSubscribeKey) && !string.IsNullOrEmpty(mNotificationCipherKey);
        }
    }
}
