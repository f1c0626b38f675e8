// Stand-in for the outside web-service client library: endpoint settings, request signing,
// responses and the application container.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Unity;

namespace Autodesk.Bcg.Configuration
{
    public class EndpointElement
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public string Path { get; set; }
    }

    public class EndpointCollection
    {
        /// <summary>
        /// The endpoint named by the setting ENDPOINT_&lt;NAME&gt; ("host/path"), or null when it is not set.
        /// </summary>
        public EndpointElement GetEndpoint(string name)
        {
            string value = Environment.GetEnvironmentVariable("ENDPOINT_" + name.ToUpperInvariant());
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            int slash = value.IndexOf('/');
            return new EndpointElement
            {
                Name = name,
                Host = slash < 0 ? value : value.Substring(0, slash),
                Path = slash < 0 ? "" : value.Substring(slash + 1)
            };
        }
    }

    public class EndpointSettingsSection
    {
        public EndpointCollection Endpoints { get; } = new EndpointCollection();
    }

    public static class Settings
    {
        public static EndpointSettingsSection EndpointSettings { get; } = new EndpointSettingsSection();
    }
}

namespace Autodesk.Bcg.Net
{
    public interface IRequestMetadata
    {
        HttpMethod Method { get; }
        Uri RequestUri { get; }
        IDictionary<string, string> Headers { get; }
        string CorrelationId { get; }
    }

    public class RequestMetadata : IRequestMetadata
    {
        public RequestMetadata(HttpMethod method, Uri requestUri)
        {
            Method = method;
            RequestUri = requestUri;
        }
        public HttpMethod Method { get; }
        public Uri RequestUri { get; }
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public string CorrelationId { get; } = Guid.NewGuid().ToString();
    }

    public interface IWebServiceClientConfig
    {
        string ServiceName { get; }
    }

    public interface IWebServiceCredentials { }

    public class FixedCredentials : IWebServiceCredentials { }

    public class NullCredentials : FixedCredentials { }

    public interface IWebServiceRequestSigner
    {
        Task SignAsync(IRequestMetadata data, IWebServiceClientConfig config, FixedCredentials credentials);
    }
}

namespace Autodesk.Bcg.Net.Http
{
    using Autodesk.Bcg.Net;

    public class RestServiceRequest
    {
        public RestServiceRequest(IRequestMetadata metadata) { Metadata = metadata; }
        public IRequestMetadata Metadata { get; }
    }

    public class RestServiceResponse
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public bool IsSuccessStatusCode { get { return (int)StatusCode >= 200 && (int)StatusCode < 300; } }
        public string ReasonPhrase { get; set; }
        public RestServiceRequest Request { get; set; }
    }
}

namespace Autodesk.Bcg.Diagnostics
{
    public static class ExceptionRenderer
    {
        public static string DescribeException(Exception exception)
        {
            var text = new System.Text.StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                text.Append(e.GetType().FullName).Append(": ").AppendLine(e.Message);
            }
            return text.ToString();
        }
    }
}

namespace Autodesk.Bcg
{
    /// <summary>An application that the service registry sets up in the shared container.</summary>
    public interface IServiceApplication
    {
        void Register(ApplicationContext context, Dictionary<string, object> properties);
    }

    public class ApplicationContext
    {
        public IUnityContainer Container { get; } = new UnityContainer();

        public Autodesk.Bcg.Diagnostics.LogItem GetNewLogItem() { return new Autodesk.Bcg.Diagnostics.LogItem(); }
    }

    public class ApplicationRegistry
    {
        public void RegisterApplication<T>(Dictionary<string, object> properties) where T : IServiceApplication, new()
        {
            new T().Register(ApplicationServices.Context, properties);
        }
    }

    public static class ApplicationServices
    {
        public static ApplicationContext Context { get; } = new ApplicationContext();
        public static ApplicationRegistry Instance { get; } = new ApplicationRegistry();
    }
}

namespace Autodesk.Bcg.Diagnostics
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Autodesk.Revit.C4R;

    /// <summary>
    /// An analytics record: its properties are sent through the client registered with the host's
    /// Skyscraper registry when it is logged.
    /// </summary>
    public class LogItem
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly List<string> m_facets = new List<string>();

        public T GetProperty<T>(string name) { return m_properties.TryGetValue(name, out object value) ? (T)value : default(T); }
        public void SetProperty(string name, object value) { m_properties[name] = value; }

        /// <summary>
        /// The overwrite argument is ignored in this stub, here and in the three setters below:
        /// every call replaces any value already stored under the key.
        /// </summary>
        public void SetContextCall(string call, bool overwrite = true) { SetProperty("context_call", call); }
        public void SetContextJob(string job, bool overwrite = true) { SetProperty("context_job", job); }
        public void SetApiCategory(string category, bool overwrite = true) { SetProperty("api_category", category); }
        public void SetStatus(string status, bool overwrite = true) { SetProperty("status", status); }
        public void SetModelGuid(string modelGuid) { SetProperty("model_guid", modelGuid); }
        public void SetProjectGuid(string projectGuid) { SetProperty("project_guid", projectGuid); }
        public void SetCorrelationId(string correlationId) { SetProperty("skybase_correlation_id", correlationId); }
        public void SetNumberOfCollaborators(int count) { SetProperty("number_of_collaborators", count); }
        public void SetNumberOfElements(int count) { SetProperty("number_of_elements", count); }
        public void SetModelSize(long size) { SetProperty("model_size", size); }
        public void AddIncludedFacet(string facet) { if (!m_facets.Contains(facet)) { m_facets.Add(facet); } }

        public void LogAnalytics()
        {
            var properties = m_properties.ToDictionary(p => p.Key, p => Convert.ToString(p.Value));
            if (m_facets.Count > 0)
            {
                properties["facets"] = string.Join(",", m_facets);
            }
            Skyscraper.Client?.LogAnalyticsRequest(properties);
        }
    }

    /// <summary>Times a step of a log item; Record stores the elapsed milliseconds under a name.</summary>
    public class LogTimer : IDisposable
    {
        private readonly LogItem m_item;
        private readonly Stopwatch m_watch = new Stopwatch();

        public LogTimer(LogItem item) { m_item = item; }

        public void Start() { m_watch.Start(); }
        public void Stop() { m_watch.Stop(); }
        public void Record(string name = "elapsed_ms") { m_item.SetProperty(name, m_watch.ElapsedMilliseconds); }
        public void Dispose() { m_watch.Stop(); }
    }
}
