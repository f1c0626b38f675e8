/*
 * Deserializes a JSON envelope of messages and channel statuses. ChannelExpired is true if any
 * status is not "available" (case ignored), so an empty status list counts as not expired.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.UI.Collaborate.Notification
{
	public class NotificationMessageWrapper
	{
		public object[] Message { get; set; } = new object[0];

		public string[] ChannelStatus { get; set; } = new string[0];

		public bool ChannelExpired => ChannelStatus.Any(status => !string.Equals(status, "available", StringComparison.InvariantCultureIgnoreCase));

		public static NotificationMessageWrapper Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<NotificationMessageWrapper>(json);
		}
	}
}
