// Replacement for the cloud services the add-ins call: one store, loaded from the JSON file that
// the setting CLOUD_STORE names, changed by the calls and written back. Without the setting the
// store starts empty and is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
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

    public class CloudData
    {
        /// <summary>Feature flags by namespace, then by feature name.</summary>
        public Dictionary<string, Dictionary<string, bool>> FeatureFlags { get; set; } = new Dictionary<string, Dictionary<string, bool>>();
        public List<PermissionUpdate> PermissionUpdates { get; set; } = new List<PermissionUpdate>();
        public List<AnalyticsRecord> Analytics { get; set; } = new List<AnalyticsRecord>();

        [JsonExtensionData]
        private IDictionary<string, JToken> m_other = new Dictionary<string, JToken>();
    }

    public static class CloudStore
    {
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
