using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages
{
    public class WorksharingActivityMessage
    {
        /// <summary>
        /// Version of the message in MAJOR.MINOR.PATCH.Revision format.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Unique message identifier used to track the full lifecycle of an activity associated with an Event.
        /// </summary>
        public string XRequestId { get; set; }

        /// <summary>
        /// The user ID of the person or service that is publishing the message.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Human-readable Username, similar to "Display Name" but username.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Date and time represented using ISO 8601 format in UTC Time.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// The ID of the project that the action is being performed in for web services.
        /// </summary>
        public string ProjectId { get; set; }

        /// <summary>
        /// The GUID of the project that the action is being performed in.
        /// </summary>
        public Guid ProjectGuid { get; set; }

        /// <summary>
        /// The version of the project that the event was triggered from.
        /// </summary>
        public string ProjectVersion { get; set; }

        /// <summary>
        /// Object that holds various fields about the activity.
        /// </summary>
        public WorksharingActivity Activity { get; set; }

        public static WorksharingActivityMessage Deserialize(string json)
        {
            // Times are read as UTC so Time keeps the same meaning whatever the local zone.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DateFormatHandling = DateFormatHandling.IsoDateFormat
            };
            settings.Converters.Add(new WorksharingActivityJsonConverter());
            WorksharingActivityMessage message = JsonConvert.DeserializeObject<WorksharingActivityMessage>(json, settings);

            return message;
        }

        private static Version sImplementedVersion = new Version("1.0");

        /// <summary>
        /// Runs after deserialization. Major must equal 1 and Minor must be at least 0, so 1.5
        /// passes and 2.0 throws. A missing Version throws NullReferenceException.
        /// </summary>
        [OnDeserialized]
        internal void VerifySchemaVersion(StreamingContext context)
        {
            if (Version.Major != sImplementedVersion.Major || Version.Minor < sImplementedVersion.Minor)
                throw new NotSupportedException(string.Format("{0} is not supported.", Version));
        }
    }
}
