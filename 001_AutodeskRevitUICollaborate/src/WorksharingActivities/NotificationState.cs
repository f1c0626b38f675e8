/*
 * Builds the presence state whose "swc" flag the worksharing handler reads as sync in progress.
 */
using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities
{
	class NotificationState
	{
		public static Dictionary<string, object> GetSwcState(bool isSyncInProgress)
		{
			return new Dictionary<string, object>() { { "swc", isSyncInProgress } };
		}
	}
}
