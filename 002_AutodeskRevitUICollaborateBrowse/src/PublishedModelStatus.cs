/*
 * Data contract for the JSON that the publish and publish-info calls return; ScriptHelper parses
 * it and uses only ModelGuid to file each result in its status cache.
 */
using System.Runtime.Serialization;

namespace Autodesk.Revit.UI.CollaborateBrowser
{
    [DataContract]
    class PublishedModelStatus
    {
        [DataMember]
        public string ModelGuid { get; private set; }
        [DataMember]
        public string Publisher { get; private set; }
        [DataMember]
        public string Status { get; private set; }
        [DataMember]
        public string Time { get; private set; }
        [DataMember]
        public int Version { get; private set; }
    }
}
