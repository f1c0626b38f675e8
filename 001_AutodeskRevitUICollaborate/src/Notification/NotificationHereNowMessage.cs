/*
 * Message subtype that the worksharing handler parses as a list of per-user states.
 */
namespace Autodesk.Revit.UI.Collaborate.Notification
{
	public class NotificationHereNowMessage : NotificationMessage
	{
		public bool IsHereNow => true;
	}
}
