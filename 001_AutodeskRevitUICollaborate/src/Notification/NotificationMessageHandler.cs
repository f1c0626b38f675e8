/*
 * Base for channel handlers. NotificationClient rejects a handler whose RunInMainThread is false
 * and calls Execute from its Idling drain.
 */
namespace Autodesk.Revit.UI.Collaborate.Notification
{
	public abstract class NotificationMessageHandler
	{
		public NotificationMessageHandler(bool runInMainThread)
		{
			RunInMainThread = runInMainThread;
		}
		public abstract void Execute(NotificationMessage message);

		public bool RunInMainThread { get; private set; }
	}
}
