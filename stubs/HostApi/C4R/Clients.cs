// Replacement for the outside cloud client library: the client application and the feature-flag,
// analytics and model-permission clients. Each request is signed through the signer registered
// in the container as "GatewaySigner" and answered from the cloud store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Bcg;
using Autodesk.Bcg.Configuration;
using Autodesk.Bcg.Net;
using Autodesk.Bcg.Net.Http;
using Autodesk.C4R.Client.Analytics;
using Autodesk.C4R.Client.Analytics.Model;
using Autodesk.C4R.Client.FeatureFlags;
using Autodesk.C4R.Client.FeatureFlags.Model;
using Autodesk.C4R.Client.ModelRpc;
using Autodesk.C4R.Client.ModelRpc.Model;
using Stubs.Cloud;
using Unity;

namespace Autodesk.C4R.Client
{
    public class C4RClientApplication : IServiceApplication
    {
        public void Register(ApplicationContext context, Dictionary<string, object> properties)
        {
            var gateway = new GatewayClient(context.Container);
            context.Container.RegisterInstance<IFeatureFlagsClient>(new FeatureFlagsClient(gateway));
            context.Container.RegisterInstance<IAnalyticsClient>(new AnalyticsClient(gateway, properties));
            context.Container.RegisterInstance<IModelRpcClient>(new ModelRpcClient(gateway));
        }
    }

    public static class ApplicationContextExtensions
    {
        public static IFeatureFlagsClient GetFeatureFlagsClient(this ApplicationContext context) { return context.Container.Resolve<IFeatureFlagsClient>(); }
        public static IAnalyticsClient GetAnalyticsClient(this ApplicationContext context) { return context.Container.Resolve<IAnalyticsClient>(); }
        public static IModelRpcClient GetModelRpcClient(this ApplicationContext context) { return context.Container.Resolve<IModelRpcClient>(); }
    }

    internal class GatewayClient : IWebServiceClientConfig
    {
        private readonly IUnityContainer m_container;

        public GatewayClient(IUnityContainer container) { m_container = container; }

        public string ServiceName { get { return "Gateway"; } }

        /// <summary>Signs a request for the path and answers it from the store.</summary>
        public async Task<TResponse> SendAsync<TResponse>(HttpMethod method, string path, Func<IRequestMetadata, CloudData, TResponse> answer, bool changes = false)
            where TResponse : RestServiceResponse
        {
            EndpointElement endpoint = Settings.EndpointSettings.Endpoints.GetEndpoint("Gateway");
            string host = endpoint == null ? "gateway.invalid" : endpoint.Host;
            string prefix = endpoint == null || string.IsNullOrEmpty(endpoint.Path) ? "" : endpoint.Path.Trim('/') + "/";
            var metadata = new RequestMetadata(method, new Uri("https://" + host + "/" + prefix + path));
            var signer = m_container.Resolve<IWebServiceRequestSigner>("GatewaySigner");
            var credentials = m_container.Resolve<IWebServiceCredentials>("GatewayCredentials") as FixedCredentials;
            await signer.SignAsync(metadata, this, credentials);
            TResponse response = CloudStore.Use(data => answer(metadata, data), changes);
            response.Request = new RestServiceRequest(metadata);
            return response;
        }
    }
}

namespace Autodesk.C4R.Client.FeatureFlags.Model
{
    public class FeatureFlagsEnabledRequest
    {
        public FeatureFlagsEnabledRequest(string featureName, string namespaceName, bool defaultValue)
        {
            FeatureName = featureName;
            NamespaceName = namespaceName;
            DefaultValue = defaultValue;
        }
        public string FeatureName { get; }
        public string NamespaceName { get; }
        public bool DefaultValue { get; }
    }

    public class FeatureFlagsEnabledResponse : RestServiceResponse
    {
        public bool IsEnabled { get; set; }
    }
}

namespace Autodesk.C4R.Client.FeatureFlags
{
    public interface IFeatureFlagsClient
    {
        Task<FeatureFlagsEnabledResponse> IsEnabledAsync(FeatureFlagsEnabledRequest request);
    }

    internal class FeatureFlagsClient : IFeatureFlagsClient
    {
        private readonly GatewayClient m_gateway;

        public FeatureFlagsClient(GatewayClient gateway) { m_gateway = gateway; }

        /// <summary>A feature that the store doesn't list for the namespace answers 404.</summary>
        public Task<FeatureFlagsEnabledResponse> IsEnabledAsync(FeatureFlagsEnabledRequest request)
        {
            return m_gateway.SendAsync(HttpMethod.Get, "featureflags/" + Uri.EscapeDataString(request.NamespaceName ?? "") + "/" + Uri.EscapeDataString(request.FeatureName ?? ""),
                (metadata, data) =>
                {
                    Dictionary<string, bool> flags;
                    bool enabled;
                    if (request.NamespaceName != null && request.FeatureName != null
                        && data.FeatureFlags.TryGetValue(request.NamespaceName, out flags) && flags.TryGetValue(request.FeatureName, out enabled))
                    {
                        return new FeatureFlagsEnabledResponse { IsEnabled = enabled };
                    }
                    return new FeatureFlagsEnabledResponse { StatusCode = HttpStatusCode.NotFound, ReasonPhrase = "Not Found", IsEnabled = request.DefaultValue };
                });
        }
    }
}

namespace Autodesk.C4R.Client.Analytics.Model
{
    public class LogAnalyticsRequest
    {
        public LogAnalyticsRequest(Dictionary<string, object> properties) { Properties = properties; }
        public Dictionary<string, object> Properties { get; }
    }
}

namespace Autodesk.C4R.Client.Analytics
{
    public interface IAnalyticsClient
    {
        Task LogAnalytics(LogAnalyticsRequest request);
    }

    internal class AnalyticsClient : IAnalyticsClient
    {
        private readonly GatewayClient m_gateway;
        private readonly Dictionary<string, object> m_applicationProperties;

        public AnalyticsClient(GatewayClient gateway, Dictionary<string, object> applicationProperties)
        {
            m_gateway = gateway;
            m_applicationProperties = applicationProperties ?? new Dictionary<string, object>();
        }

        /// <summary>Records the event with the application's properties and the signing user.</summary>
        public Task LogAnalytics(LogAnalyticsRequest request)
        {
            return m_gateway.SendAsync(HttpMethod.Post, "analytics", (metadata, data) =>
            {
                var properties = new Dictionary<string, object>(m_applicationProperties);
                foreach (var property in request.Properties)
                {
                    properties[property.Key] = property.Value;
                }
                string user;
                metadata.Headers.TryGetValue("x-ads-ctx-user", out user);
                data.Analytics.Add(new AnalyticsRecord { Properties = properties, User = user, Signed = metadata.Headers.ContainsKey("Authorization") });
                return new RestServiceResponse();
            }, changes: true);
        }
    }
}

namespace Autodesk.C4R.Client.ModelRpc.Model
{
    public class ServiceError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class RpcReadAllPermissionsUpdatesRequest
    {
        public bool CacheResponse { get; set; }
        public bool UseCachedResponse { get; set; }
        public Guid ClientModelGuid { get; set; }
        public Guid LatestEpisodeGuid { get; set; }
        public int LocalTransId { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public string UserName { get; set; }
        public bool NoWaitOnContention { get; set; }
        public Guid ProjectId { get; set; }
        public Guid ModelId { get; set; }
    }

    public class RpcReadAllPermissionsUpdatesResponse : RestServiceResponse
    {
        public ServiceError Error { get; set; }
        public string Updates { get; set; }
        public Guid PermissionsIdentityGuid { get; set; }
        public int TransactionId { get; set; }
    }
}

namespace Autodesk.C4R.Client.ModelRpc
{
    public interface IModelRpcClient
    {
        Task<RpcReadAllPermissionsUpdatesResponse> ReadAllPermissionsUpdatesAsync(RpcReadAllPermissionsUpdatesRequest request);
    }

    internal class ModelRpcClient : IModelRpcClient
    {
        private readonly GatewayClient m_gateway;

        public ModelRpcClient(GatewayClient gateway) { m_gateway = gateway; }

        /// <summary>The store's update for the model; a model with none answers 404.</summary>
        public Task<RpcReadAllPermissionsUpdatesResponse> ReadAllPermissionsUpdatesAsync(RpcReadAllPermissionsUpdatesRequest request)
        {
            // This stub reads only ProjectId and ModelId from the request. The cache, version,
            // user, transaction and contention fields have no effect on the answer, and the last
            // matching update in the store wins.
            return m_gateway.SendAsync(HttpMethod.Post, "modelrpc/" + request.ProjectId + "/" + request.ModelId + "/permissions", (metadata, data) =>
            {
                PermissionUpdate update = data.PermissionUpdates.LastOrDefault(u => u.ProjectId == request.ProjectId && u.ModelId == request.ModelId);
                if (update == null)
                {
                    return new RpcReadAllPermissionsUpdatesResponse { StatusCode = HttpStatusCode.NotFound, ReasonPhrase = "Not Found" };
                }
                return new RpcReadAllPermissionsUpdatesResponse
                {
                    StatusCode = (HttpStatusCode)update.Status,
                    ReasonPhrase = ((HttpStatusCode)update.Status).ToString(),
                    Error = string.IsNullOrEmpty(update.ErrorCode) ? null : new ServiceError { Code = update.ErrorCode },
                    Updates = update.Updates,
                    PermissionsIdentityGuid = update.PermissionsIdentityGuid,
                    TransactionId = update.TransactionId
                };
            });
        }
    }
}
