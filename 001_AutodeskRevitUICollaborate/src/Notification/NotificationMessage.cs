/*
 * Carries one channel's message text, or an error code, to handlers.
 */
namespace Autodesk.Revit.UI.Collaborate.Notification
{
	public class NotificationMessage
	{
		public string ChannelId { get; set; }

		public string Message { get; set; }

		public NotificationErrors Error { get; set; }

	}
}
