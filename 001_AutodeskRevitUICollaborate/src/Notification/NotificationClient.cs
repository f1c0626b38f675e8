/*
 * Routes notification messages from a NotificationProxy to per-channel handlers on Revit's main
 * thread. The proxy callback only enqueues each message into a concurrent queue. The UIApplication
 * Idling event, hooked in the constructor and unhooked in Dispose, drains that queue and calls
 * every handler registered for the message's channel. Subscribe and Unsubscribe keep one proxy
 * subscription per channel: it opens with the first token and closes when the last token is
 * removed. Init creates the static Instance and Cleanup disposes it.
 */
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate.Notification
{
	public class NotificationClient : IDisposable
	{
		private UIApplication mApp;
		private Dictionary<string, Dictionary<string, NotificationMessageHandler>> mMainThreadMessageHandlers;
		private ConcurrentQueue<NotificationMessage> mMainThreadMessageQueue;
		private NotificationProxy mProxy;
		public static NotificationClient Instance { get; private set; }
		public static void Init(UIApplication app, PubNubConfig config, string userId, string username)
		{
			Instance = new NotificationClient(app, config, userId, username);
		}

		public static void Cleanup()
		{
			if (Instance != null)
			{
				Instance.Dispose();
				Instance = null;
			}
		}

		public NotificationClient(UIApplication app, PubNubConfig config, string userId, string username)
		{
			mApp = app;
			mMainThreadMessageHandlers = new Dictionary<string, Dictionary<string, NotificationMessageHandler>>();
			mMainThreadMessageQueue = new ConcurrentQueue<NotificationMessage>();

			mProxy = new NotificationProxy(config, message =>
				{
					mMainThreadMessageQueue.Enqueue(message);
				},
				userId, username);

			// Idling runs on Revit's main thread. Without this hook, queued messages are never
			// delivered.
			mApp.Idling += HandleMainThreadMessages;
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				mApp.Idling -= HandleMainThreadMessages;
				mProxy.Dispose();
			}
		}

		public string Subscribe(string channelId, NotificationMessageHandler messageHandler)
		{
			if (!messageHandler.RunInMainThread)
				throw new NotSupportedException("Non-main thread message handlers are not supported");

			if (!mMainThreadMessageHandlers.ContainsKey(channelId))
			{
				mProxy.SubscribeWithPresence(channelId);
				mMainThreadMessageHandlers[channelId] = new Dictionary<string, NotificationMessageHandler>();
			}

			// Each call gets a fresh GUID token, so the same handler can be registered twice under
			// distinct keys. Callers pass the token back to Unsubscribe.
			string token = Guid.NewGuid().ToString();
			mMainThreadMessageHandlers[channelId][token] = messageHandler;

			return token;
		}

		public void Unsubscribe(string channel, string token)
		{
			if (mMainThreadMessageHandlers.ContainsKey(channel))
			{
				if (mMainThreadMessageHandlers[channel].ContainsKey(token))
					mMainThreadMessageHandlers[channel].Remove(token);

				// Removing the last token drops both the channel entry and its proxy subscription,
				// so a later Subscribe subscribes with presence again.
				if (mMainThreadMessageHandlers[channel].Count == 0)
				{
					mMainThreadMessageHandlers.Remove(channel);
					mProxy.Unsubscribe(channel);
				}
			}
		}

		public void SetState(string channelId, Dictionary<string, object> state)
		{
			if (mMainThreadMessageHandlers.ContainsKey(channelId))
				mProxy.SetState(channelId, state);
		}

		private void HandleMainThreadMessages(object sender, IdlingEventArgs args)
		{
			// Takes at most one message per Idling event. A message whose channel has no handlers
			// is dequeued and discarded.
			if (!mMainThreadMessageQueue.TryDequeue(out NotificationMessage message) || !mMainThreadMessageHandlers.ContainsKey(message.ChannelId))
				return;

			foreach (NotificationMessageHandler handler in mMainThreadMessageHandlers[message.ChannelId].Values)
				handler.Execute(message);
		}
	}
}
