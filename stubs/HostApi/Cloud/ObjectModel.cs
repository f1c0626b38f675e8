// Stand-in for the outside cloud model management client's object model: projects, their
// external services, and models with versions and publish state. The cloud store holds these.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Autodesk.RevitServer.Management.Client.ObjectModel
{
    public class ExternalService
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>A Dictionary&lt;string, object&gt;, such as the hub id under "hubId".</summary>
        [JsonIgnore]
        public object Data { get; set; } = new Dictionary<string, object>();

        [JsonProperty("Data")]
        private Dictionary<string, object> StoredData
        {
            get { return Data as Dictionary<string, object>; }
            set { Data = value; }
        }
    }

    public class ModelVersion
    {
        public int Version { get; set; }
        public string User { get; set; }
        public DateTime Time { get; set; }
        public string Comment { get; set; }
    }

    public class PublishInfo
    {
        public string ModelGuid { get; set; }
        public string Publisher { get; set; }
        public string Status { get; set; }
        public string Time { get; set; }
        public int Version { get; set; }
    }

    public class Model
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string LogicalPath { get; set; }
        public string LastUserEdited { get; set; }
        public DateTime LastTimeModified { get; set; }
        /// <summary>Who may borrow elements of the model.</summary>
        public string[] Users { get; set; } = new string[0];
        public DateTime? DeletedTime { get; set; }
        public string DeletedBy { get; set; }
        public string LineageURN { get; set; }
        public string ModelType { get; set; } = "multiuser";
        public bool NeedsPublish { get; set; }
        public List<ModelVersion> Versions { get; set; } = new List<ModelVersion>();
        public PublishInfo Published { get; set; }
    }

    public class Project
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Version { get; set; } = 1;
        public bool NeedsUpgrade { get; set; }
        public IEnumerable<ExternalService> ExternalServices { get; set; } = new List<ExternalService>();
        public List<Model> Models { get; set; } = new List<Model>();
    }
}
