using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Bcg.Configuration;
using Autodesk.Bcg.Net;
using Autodesk.Bcg.Net.Http;
using Autodesk.C4R.Client;
using Autodesk.C4R.Client.Analytics;
using Autodesk.C4R.Client.FeatureFlags;
using Autodesk.C4R.Client.FeatureFlags.Model;
using Autodesk.C4R.Client.Analytics.Model;
using Autodesk.C4R.Client.ModelRpc;
using Autodesk.C4R.Client.ModelRpc.Model;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.C4R;
using System.Threading.Tasks;
using Autodesk.Bcg.Diagnostics;
using SkyscraperClientHost.Util;
using Unity;
using System.Threading;

namespace SkyscraperClientHost
{
    /// <summary>
    /// Implements ISkyscraperClient for Revit: feature flag checks, analytics and model permission
    /// reads, all through the C4R clients obtained in Initialize. Until Initialize succeeds,
    /// IsEnabled returns the default value and LogAnalyticsRequest sends nothing.
    /// </summary>
    class SkyscraperClientHost : ISkyscraperClient
    {
        #region Private Members
        private bool m_initialized = false;
        private IFeatureFlagsClient m_featureFlagsClient;
        private IAnalyticsClient m_analyticsClient;
        private IModelRpcClient m_modelRpcClient;
        private bool m_isDebug = false; // default to production logging

        private static readonly string _namespaceNameDev = "urn:adsk.skyscraper.stg1";
        private static readonly string _namespaceNameStg = "urn:adsk.skyscraper.stg";
        private static readonly string _namespaceNamePrd = "urn:adsk.skyscraper.prd";
        private static readonly string _namespaceNameQA  = "urn:adsk.skyscraper.qa";

        private static string _currentNamespace;
        #endregion

        /// <summary>
        /// Performs initialization that is specific to this client (e.g. feature flag initialization).
        /// This expects the C4R Client endpoint to have been loaded.
        /// <para>
        /// This method returns a boolean flag indicating whether the client was initialized 
        /// successfully.
        /// </para>
        /// </summary>
        /// <returns>
        /// A boolean flag indicating whether the client was initialized successfully.
        /// </returns>
        public bool Initialize(ControlledApplication application)
        {
            // A second call returns false without registering again, so false also means "not
            // newly initialized".
            if (m_initialized)
            {
                return false;
            }

            try
            {
                // Build the tenant context based on version, master and build string from UPI
                //- The product line, release, build, and engineering master are recorded in upiconfig.xml
                string versionString = ReadContextTenantSuffix(application);

                Dictionary<string, object> analyticsProperties = new Dictionary<string, object>
                {
                    { "consumer_src", "REVIT" },
                    { "context_tenant", "C4R" + versionString }
                };

                // This only logs the configured gateway. m_isDebug starts false and is never set
                // true in this class.
                if (m_isDebug)
                {
                    EndpointElement gatewayEndpoint = Settings.EndpointSettings.Endpoints.GetEndpoint("Gateway");
                    if (gatewayEndpoint == null)
                    {
                        SimpleLog.Message("No gateway endpoint defined", "Gateway communication will default to production");
                    }
                    else
                    {
                        SimpleLog.Message("GatewayEndpoint", gatewayEndpoint.Host + "/" + gatewayEndpoint.Path);
                    }
                }
                // Login-pending, register empty credentials
                NullCredentials credentials = new NullCredentials();
                // The signer ignores the credentials it is given, so the credentials registered
                // alongside it can stay empty.
                SSOSigner ssoSigner = new SSOSigner();

                IUnityContainer container = Autodesk.Bcg.ApplicationServices.Context.Container;
                container.RegisterInstance<IWebServiceRequestSigner>("GatewaySigner", ssoSigner);
                container.RegisterInstance<IWebServiceCredentials>("GatewayCredentials", credentials);

                // Register the C4R Client application
                Autodesk.Bcg.ApplicationServices.Instance.RegisterApplication<C4RClientApplication>(analyticsProperties);
                m_featureFlagsClient = Autodesk.Bcg.ApplicationServices.Context.GetFeatureFlagsClient();
                m_analyticsClient = Autodesk.Bcg.ApplicationServices.Context.GetAnalyticsClient();
                m_modelRpcClient = Autodesk.Bcg.ApplicationServices.Context.GetModelRpcClient();

                // Set only after all three clients were obtained. An exception above leaves it
                // false, so IsEnabled and LogAnalyticsRequest use their fallbacks.
                m_initialized = true;

                // GuessAcmNamespace catches its own errors, so this step cannot turn a successful
                // initialization into false.
                _currentNamespace = GuessAcmNamespace();

                return true;
            }
            catch (Exception e)
            {
                SimpleLog.Message("SkyscraperClientHost", ExceptionMessageUtility.FullMessage(e));
                return false;
            }
        }

        /// <summary>
        /// C4R C2C requires a context_tenant field in every request for analytics.
        /// The assumption is a suffix like "-Release-Master-Build" will be provided.
        /// Read those values and return the appropriate suffix string.
        /// </summary>
        /// <param name="application"></param>
        /// <returns>context tenant suffix</returns>
        private static string ReadContextTenantSuffix(ControlledApplication application)
        {
            // Build the tenant context based on version, master and build string from UPI
            VersionConfig upiConfig = UPIUtilitySCH.GetUPIConfig();
            string versionString = "";
            // If there was no valid UPI config, populate with a best guess based on old constructs in a similar style
            string release = String.IsNullOrEmpty(upiConfig.Release.Trim()) ? application.VersionNumber : upiConfig.Release.Trim();
            string master = String.IsNullOrEmpty(upiConfig.Master.Trim()) ? "MUI64" : upiConfig.Master.Trim();
            // Substring(2) throws if release is shorter than two characters. The exception reaches
            // Initialize, which then returns false.
            string build = String.IsNullOrEmpty(upiConfig.Build.Trim()) ? release.Substring(2) + ".0.0.0" : upiConfig.Build.Trim();

            // If the version is present, put a dash and then the version string.
            if (!string.IsNullOrEmpty(release))
            {
                versionString += "-" + release;
            }

            if (!string.IsNullOrEmpty(master))
            {
                versionString += "-" + master;
            }

            if (!string.IsNullOrEmpty(build))
            {
                versionString += "-" + build;
            }

            return versionString;
        }

        private void HandleLogin()
        {
        }

        /// <summary>
        /// Get as many permissions and episode updates as have been pushed since latestEpisodeGuid. This data is schema generic, so it is up to you further marshall the data to load the permissoins instance.
        /// </summary>
        /// <param name="clientModelGuid">The <see cref="Guid" />of the current client model.</param>
        /// <param name="latestEpisodeGuid">The latest episode on this client.</param>
        /// <param name="majorVersion"></param>
        /// <param name="minorVersion"></param>
        /// <param name="localTransId">Next available local transaction id</param>
        /// <param name="userName"></param>
        /// <param name="noWaitOnContention"></param>
        /// <param name="projectId"></param>
        /// <param name="modelId"></param>
        /// <returns>The result of the contend update request.</returns>
        public RevitRpcReadAllPermissionsUpdatesResponse ReadAllPermissionsUpdates(
          Guid clientModelGuid, Guid latestEpisodeGuid, int majorVersion, int minorVersion, int localTransId, string userName,
          bool noWaitOnContention, Guid projectId, Guid modelId)
        {
            var request = new RpcReadAllPermissionsUpdatesRequest();
            request.CacheResponse = false;
            request.UseCachedResponse = false;

            // Set the client model guid from the passed in value
            request.ClientModelGuid = clientModelGuid;

            // Set the client's latest episode from the passed in value
            request.LatestEpisodeGuid = latestEpisodeGuid;

            // set the client's latest local transid from the passed in value
            request.LocalTransId = localTransId;

            // set the client's latest major version from the passed in value
            request.MajorVersion = majorVersion;

            // set the client's latest minor version from the passed in value
            request.MinorVersion = minorVersion;

            // set the username which acquried this lock
            request.UserName = userName;

            // set whether cloud server should block when there is lock contention
            request.NoWaitOnContention = noWaitOnContention;

            // set the projectId/modelId which we are checking out against
            request.ProjectId = projectId;
            request.ModelId = modelId;

            // Blocks the calling thread until the service replies, with no time limit, unlike
            // IsEnabled.
            var task = m_modelRpcClient.ReadAllPermissionsUpdatesAsync(request);
            var response = task.GetAwaiter().GetResult();
            // GetResult has already thrown if the task faulted or was cancelled, so this only logs
            // a non-success status.
            CheckRequestSuccess("SkyscraperClientHost.ReadAllPermissionsUpdates", "read all permissions updates", task);

            // Error precedence: the service's own Error.Code, else "ServiceFault" for any
            // non-success status, else empty for success.
            string error = "";
            if (response.Error != null && !string.IsNullOrEmpty(response.Error.Code))
            {
                error = response.Error.Code;
            }
            if (error == "" && !response.IsSuccessStatusCode)
            {
                error = "ServiceFault";
            }

            RevitRpcStatusResponse revitResponse = new RevitRpcStatusResponse((int)response.StatusCode, response.ReasonPhrase, error);
            // Updates is never passed on as null; an empty string is used when the service sent
            // none.
            if (response.Updates == null)
            {
                response.Updates = "";
            }
            return new RevitRpcReadAllPermissionsUpdatesResponse(response.PermissionsIdentityGuid, response.TransactionId, response.Updates, revitResponse);
        }

        /// <summary>
        /// Tests if the feature is enabled for given namespace and user.
        /// </summary>
        /// <param name="featureName">Name of the feature.</param>
        /// <param name="namespaceName">Name of the namespace.</param>
        /// <param name="userId">User id.</param>
        /// <param name="defaultValue">Default value to return in case a server error occurs.</param>
        /// <returns>
        /// A boolean flag indicating whether the feature is enabled or not
        /// </returns>
        public bool IsEnabled(string featureName, string namespaceName, string userId, bool defaultValue)
        {
            string debug = featureName + " " + namespaceName + " " + userId + " " + defaultValue.ToString();
            SimpleLog.Message("SkyscraperClientHost.IsEnabled", "Input arguments: " + debug);

            FeatureFlagsEnabledRequest request = new FeatureFlagsEnabledRequest(featureName, namespaceName, defaultValue);

            // Fail silently and return default value
            if (!m_initialized)
            {
                SimpleLog.Message("SkyscraperClientHost.IsEnabled", "C4R not initialized, returning default value.", m_isDebug);
                return defaultValue;
            }

            Task<FeatureFlagsEnabledResponse> task = null;
            try
            {
                task = m_featureFlagsClient.IsEnabledAsync(request);
                // Waits at most 10,000 ms. Wait returns true when the task finished, so a false
                // result here means the wait ran out and the default is returned. The request
                // itself is not cancelled.
                bool timedout = task.Wait(10000); // wait up to 10 seconds
                if (!timedout)
                {
                    SimpleLog.Message("SkyscraperClientHost.IsEnabled", "Timeout error, returning default value: " + defaultValue.ToString(), m_isDebug);
                    return defaultValue;
                }
                // Wait throws for a faulted or cancelled task, which lands in the catch below.
                // This check handles a completed response whose status is not a success.
                bool check = CheckRequestSuccess("SkyscraperClientHost.IsEnabled", "is enabled", task);
                if (!check)
                {
                    SimpleLog.Message("SkyscraperClientHost.IsEnabled", "Error encountered, returning default value: " + defaultValue.ToString(), m_isDebug);
                    return defaultValue;
                }
            }
            catch (Exception e)
            {
                string message = "Exception: " + ExceptionMessageUtility.FullMessage(e);
                SimpleLog.Message("SkyscraperClientHost.IsEnabled", message, m_isDebug);
                return defaultValue;
            }
            // Reached only after the task completed and passed the status check.
            return task.Result.IsEnabled;
        }

        /// <summary>
        /// Log analytic events (name/value pairs) to the cloud.
        /// </summary>
        /// <param name="analyticsProperties"></param>
        public void LogAnalyticsRequest(IDictionary<string, string> analyticsProperties)
        {
            // m_isDebug is forced false during this call and restored from isDebug afterwards, so
            // these log lines never ask for a dialog.
            bool isDebug = m_isDebug;
            m_isDebug = false;

            if (analyticsProperties != null)
            {
                StringBuilder sb = new StringBuilder();
                // Properties are logged before the initialization check, so they reach the journal
                // even when nothing is sent.
                foreach (string key in analyticsProperties.Keys)
                {
                    sb.AppendLine(key + ": " + analyticsProperties[key]);
                }
                string debugpring = "AnalyticsProperties:" + Environment.NewLine + sb.ToString();
                SimpleLog.Message("SkyscraperClientHost.LogAnalyticsRequest", debugpring, m_isDebug);
            }

            // Fail silently, we don't want the page to crash
            if (!m_initialized)
            {
                SimpleLog.Message("SkyscraperClientHost.LogAnalyticsRequest", "C4R client not initialized, returning...", m_isDebug);
                return;
            }

            if (analyticsProperties == null)
            {
                m_isDebug = isDebug;
                return;
            }

            // transfer to Dictionary
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (string key in analyticsProperties.Keys)
            {
                dict.Add(key, analyticsProperties[key]);
            }

            var request = new LogAnalyticsRequest(dict);

            //  Always failing silently and logging, no need to wait
            m_analyticsClient.LogAnalytics(request).ContinueWith(
                t =>
                {
                    // This continuation runs only for a faulted task, because completed and
                    // cancelled tasks are both excluded below. It runs on the thread that
                    // completes the task.
                    string message = "";
                    if (t.Exception != null)
                    {
                        // Only the AggregateException's own message is logged, not the messages of
                        // its inner exceptions.
                        message = "Exception: " + t.Exception.Message;
                    }
                    SimpleLog.Message("SkyscraperClientHost.LogAnalytics", message, m_isDebug);
                },
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously
            );

            m_isDebug = isDebug;
        }

        private IList<BimHub> MapJsonApiHubs(IList<BimHub> fluentHubs)
        {
            List<BimHub> jsonApiHubs = new List<BimHub>();
            foreach (BimHub hub in fluentHubs)
            {
                string id = null;
                string name = null;
                string accountId = null;

                jsonApiHubs.Add(new BimHub(id, name, accountId));
            }

            return jsonApiHubs;
        }

        public GetBimHubsResponse GetHubs()
        {
            GetBimHubsResponse jsonResponse = new GetBimHubsResponse(BimResponseCode.OK, new List<BimHub> { new BimHub("jsonApiData1", "jsonApi-extracted name1", "jsonApi-extracted id1"), new BimHub("jsonApiData2", "jsonApi-extracted name2", "jsonApi-extracted id2")});
            return jsonResponse;
        }

        /// <summary>
        /// Picks the namespace from the Gateway host name by case-insensitive substring, checked in
        /// the order dev, staging, qa. Any other host, a missing endpoint or host, or an error
        /// gives the production namespace. For example, a host containing both "dev" and "qa" maps
        /// to the dev namespace.
        /// </summary>
        private static string GuessAcmNamespace()
        {
            try
            {
                EndpointElement gatewayEndpoint = Settings.EndpointSettings.Endpoints.GetEndpoint("Gateway");
                if (gatewayEndpoint == null || gatewayEndpoint.Host == null)
                {
                    return _namespaceNamePrd;
                }
                if (gatewayEndpoint.Host.ToLower().Contains("dev"))
                {
                    return _namespaceNameDev;
                }
                if (gatewayEndpoint.Host.ToLower().Contains("staging"))
                {
                    return _namespaceNameStg;
                }
                if (gatewayEndpoint.Host.ToLower().Contains("qa"))
                {
                    return _namespaceNameQA;
                }
                return _namespaceNamePrd;
            }
            catch (Exception e)
            {
                SimpleLog.Message("SkyscraperClientHost", "Error getting gateway endpoint. " + e.Message);
                return _namespaceNamePrd;
            }
        }

        /// <summary>
        /// Helper method that can be used to check a WebService response and bubble up errors using
        /// this component's private logging methods.
        /// </summary>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="caller">The method which is calling like "SkyscraperClientHost.MethodName"</param>
        /// <param name="action">The method which is calling like "... mucking with widgets."</param>
        /// <param name="task"></param>
        /// <returns>boolean result indicating error status</returns>
        public static bool CheckRequestSuccess<TResponse>(string caller, string action, Task<TResponse> task) where TResponse : RestServiceResponse
        {
            // Logs the reason and returns false for cancelled, faulted or non-success responses. A
            // null response counts as success.
            if (task.IsCanceled)
            {
                SimpleLog.Message(caller, "Unable to " + action + ", request cancelled.");
                return false;
            }
            else if (task.IsFaulted)
            {
                if (task.Exception != null)
                {
                    // The inner exception is preferred because a faulted task wraps the real error
                    // in an AggregateException.
                    Exception exception = task.Exception;
                    if (task.Exception.InnerException != null)
                    {
                        exception = task.Exception.InnerException;
                    }
                    SimpleLog.Message(caller, "Unable to " + action + ", " + exception.GetType().FullName + ": '" + exception.Message + "'");
                }
                else
                {
                    SimpleLog.Message(caller, "Unable to " + action + ", task fauled.");
                }
                return false;
            }

            TResponse response = task.Result;
            if (response != null && !response.IsSuccessStatusCode)
            {
                if (response.Request != null && response.Request.Metadata != null)
                {
                    // The correlation id is included whenever request metadata is present, so the
                    // failure can be matched to that request.
                    SimpleLog.Message(caller, string.Format("CorrelationId: {0} - Unable to {1}, status is {2}.", response.Request.Metadata.CorrelationId, action, response.StatusCode));
                }
                else
                {
                    SimpleLog.Message(caller, string.Format("Unable to {0}, status is {1}.", action, response.StatusCode));
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null until Initialize succeeds. It is shared by all instances because the field is
        /// static.
        /// </summary>
        public static string CurrentNamespace { get { return _currentNamespace; } }
    }
}
