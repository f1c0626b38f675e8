using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages
{
    public class ModelSyncActivity : WorksharingActivity
    {
        private static Version sImplementedVersion = new Version("1.0");

        public string ModelUrn { get; set; }
        public Guid ModelGuid { get; set; }
        public int ModelVersion { get; set; }
        public ModelSyncState State { get; set; }
        public int TargetVersion { get; set; }

        /// <summary>
        /// Same major/minor rule as the message envelope, applied to the activity's own Version.
        /// </summary>
        [OnDeserialized]
        internal void VerifySchemaVersion(StreamingContext context)
        {
            if (Version.Major != sImplementedVersion.Major || Version.Minor < sImplementedVersion.Minor)
                throw new NotSupportedException(string.Format("{0} is not supported.", Version));
        }
    }
}
