// Replacement for the cloud services the add-ins call: one store, loaded from the JSON file that
// the setting CLOUD_STORE names, changed by the calls and written back. Without the setting the
// store starts empty and is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    public class PermissionUpdate
    {
        public Guid ProjectId { get; set; }
        public Guid ModelId { get; set; }
        public Guid PermissionsIdentityGuid { get; set; }
        public int TransactionId { get; set; }
        public string Updates { get; set; }
        public string ErrorCode { get; set; }
        public int Status { get; set; } = 200;
    }

    public class AnalyticsRecord
    {
        public Dictionary<string, object> Properties { get; set; }
        public string User { get; set; }
        public bool Signed { get; set; }
    }

    /// <summary>What a user may do in the cloud.</summary>
    public class UserAccess
    {
        public bool Collaboration { get; set; }
        public bool CloudModels { get; set; }
    }

    public class CloudData
    {
        /// <summary>Access by user name; a user not listed has none.</summary>
        public Dictionary<string, UserAccess> Access { get; set; } = new Dictionary<string, UserAccess>();
        /// <summary>The hubs with their projects, folders and model items.</summary>
        public List<StoreHub> Hubs { get; set; } = new List<StoreHub>();
        /// <summary>The collaboration projects with their models.</summary>
        public List<Project> Projects { get; set; } = new List<Project>();

        /// <summary>Feature flags by namespace, then by feature name.</summary>
        public Dictionary<string, Dictionary<string, bool>> FeatureFlags { get; set; } = new Dictionary<string, Dictionary<string, bool>>();
        public List<PermissionUpdate> PermissionUpdates { get; set; } = new List<PermissionUpdate>();
        public List<AnalyticsRecord> Analytics { get; set; } = new List<AnalyticsRecord>();

        [JsonExtensionData]
        private IDictionary<string, JToken> m_other = new Dictionary<string, JToken>();
    }

    public static class CloudStore
    {
        /// <summary>The signed-in user's access, or none.</summary>
        public static UserAccess AccessOfUser(CloudData data)
        {
            string user = ManageSSO.getLoginUserId();
            return user != null && data.Access.TryGetValue(user, out UserAccess access) ? access : new UserAccess();
        }

        public static Project FindProject(CloudData data, Guid projectId)
        {
            return data.Projects.Find(p => p.Id == projectId) ?? throw new KeyNotFoundException("No project " + projectId + ".");
        }

        public static Model FindModel(CloudData data, Guid projectId, Guid modelId)
        {
            return FindProject(data, projectId).Models.Find(m => m.Id == modelId) ?? throw new KeyNotFoundException("No model " + modelId + " in project " + projectId + ".");
        }

        private static readonly object s_gate = new object();
        private static CloudData s_memory;

        private static string FilePath { get { return Environment.GetEnvironmentVariable("CLOUD_STORE"); } }

        /// <summary>Runs a call against the store; a call that changes it writes it back.</summary>
        public static T Use<T>(Func<CloudData, T> call, bool changes = false)
        {
            lock (s_gate)
            {
                string path = FilePath;
                CloudData data = !string.IsNullOrEmpty(path) && File.Exists(path)
                    ? JsonConvert.DeserializeObject<CloudData>(File.ReadAllText(path)) ?? new CloudData()
                    : s_memory ?? (s_memory = new CloudData());
                T result = call(data);
                if (changes && !string.IsNullOrEmpty(path))
                {
                    File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
                }
                return result;
            }
        }
    }
}
