/*
 * Declares the notification error kinds and a user's state. The state pairs a uuid with a
 * dictionary of named values, and the constructor sets both once.
 */
using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate.Notification
{
    /// <summary>
    /// Enumeration representing notification exceptions.
    /// </summary>
    public enum NotificationErrors 
    { 
        None,
        NetworkIssue,
        ChannelExpired
    }

    internal class UserState
    {
        public string Uuid { get; }
        public Dictionary<string, object> State { get; }
        public UserState(string uuid, Dictionary<string, object> state)
        {
            Uuid = uuid;
            State = state;
        }
    }
}
