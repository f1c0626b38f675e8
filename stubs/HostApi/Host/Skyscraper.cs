// Stand-in for the host's registry of the feature-flag, analytics and model-permission client.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.C4R
{
    public interface ISkyscraperClient
    {
        bool Initialize(ControlledApplication application);
        RevitRpcReadAllPermissionsUpdatesResponse ReadAllPermissionsUpdates(Guid clientModelGuid, Guid latestEpisodeGuid,
            int majorVersion, int minorVersion, int localTransId, string userName, bool noWaitOnContention, Guid projectId, Guid modelId);
        bool IsEnabled(string featureName, string namespaceName, string userId, bool defaultValue);
        void LogAnalyticsRequest(IDictionary<string, string> analyticsProperties);
        GetBimHubsResponse GetHubs();
    }

    public static class Skyscraper
    {
        /// <summary>The client registered by an add-in, or null.</summary>
        public static ISkyscraperClient Client { get; private set; }

        public static void RegisterClient(ISkyscraperClient client)
        {
            if (Client != null)
            {
                throw new InvalidOperationException("A Skyscraper client is already registered.");
            }
            Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public static void UnregisterClient()
        {
            Client = null;
        }

        /// <summary>Sends one analytics value under the facet through the registered client.</summary>
        public static void AddAnalyticsData(string facet, string value)
        {
            Client?.LogAnalyticsRequest(new Dictionary<string, string> { { facet, value } });
        }
    }

    public static class SkyscraperFacetConstants
    {
        public const string ConcurrentSync = "concurrent_sync";
    }

    public class RevitRpcStatusResponse
    {
        public RevitRpcStatusResponse(int statusCode, string reason, string error)
        {
            StatusCode = statusCode;
            Reason = reason;
            Error = error;
        }
        public int StatusCode { get; }
        public string Reason { get; }
        public string Error { get; }
    }

    public class RevitRpcReadAllPermissionsUpdatesResponse
    {
        public RevitRpcReadAllPermissionsUpdatesResponse(Guid permissionsIdentityGuid, int transactionId, string updates, RevitRpcStatusResponse status)
        {
            PermissionsIdentityGuid = permissionsIdentityGuid;
            TransactionId = transactionId;
            Updates = updates;
            Status = status;
        }
        public Guid PermissionsIdentityGuid { get; }
        public int TransactionId { get; }
        public string Updates { get; }
        public RevitRpcStatusResponse Status { get; }
    }

    public enum BimResponseCode { OK, Error }

    public class BimHub
    {
        public BimHub(string id, string name, string accountId)
        {
            Id = id;
            Name = name;
            AccountId = accountId;
        }
        public string Id { get; }
        public string Name { get; }
        public string AccountId { get; }
    }

    public class GetBimHubsResponse
    {
        public GetBimHubsResponse(BimResponseCode code, List<BimHub> hubs)
        {
            Code = code;
            Hubs = hubs;
        }
        public BimResponseCode Code { get; }
        public List<BimHub> Hubs { get; }
    }
}
