using System;
using System.IO;
using Newtonsoft.Json;
using Stubs.Cloud;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Points the cloud store at a fresh file holding the given JSON.</summary>
    internal static class Store
    {
        public static void Use(string json)
        {
            string path = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid() + ".json");
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable("CLOUD_STORE", path);
        }

        /// <summary>Uses a copy of a data file of the tests.</summary>
        public static void UseFile(string name)
        {
            Use(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location), "data", name)));
        }

        public static CloudData Read()
        {
            return JsonConvert.DeserializeObject<CloudData>(File.ReadAllText(Environment.GetEnvironmentVariable("CLOUD_STORE")));
        }
    }
}
