/*
 * Gives the scripts of an embedded web page methods to browse cloud projects and models, manage
 * models and versions, and publish them, mostly returning JSON strings. One shared instance holds
 * a management client and a versioning client; most methods turn string ids into Guids, forward to
 * a client and block on any async task. When the Forge DM feature is enabled, projects and models
 * come from hubs through ForgeClientHelper; otherwise they come from the management client.
 * Publish requests run through delegate BeginInvoke, and the completion callback stores JSON or an
 * exception per model id in a locked static dictionary that the page reads once per entry through
 * getPublishModelStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

using Autodesk.C4R.Client.Forge.Model.Generic;

using Autodesk.RevitServer.Management.Client.ObjectModel;
using Project = Autodesk.RevitServer.Management.Client.ObjectModel.Project;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Services;

using Autodesk.Revit.UI.CollaborateBrowser.Services;

namespace Autodesk.Revit.UI.CollaborateBrowser
{
    // ReSharper disable MemberCanBePrivate.Global
    // ReSharper disable UnusedMember.Global
    // ReSharper disable UnusedParameter.Global
    // ReSharper disable UnusedMember.Local
    // ReSharper disable UnusedAutoPropertyAccessor.Local
    // ReSharper disable UnusedAutoPropertyAccessor.Global

    /// <summary>
    /// This object is used to provide interfaces that web pages in revit application can call to communicate back to revit.
    /// </summary>
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class ScriptHelper
    {
        /// <summary>
        /// Inserted into the translation file name by loadTranslations, so set it before that call;
        /// a null value formats as empty and gives CollaboratorBrowserStrings_.json.
        /// </summary>
        public string CurrentLanguage { get; set; }

        /// <summary>
        /// Guards PublishedModelStatus, which the async completion callback writes on a worker
        /// thread while page calls read, remove and clear entries.
        /// </summary>
        private static object lockObj = new object();
        /// <summary>
        /// Keyed by model id string; a success entry holds the JSON with a null exception, a
        /// failure entry holds a null string with the exception, and getPublishModelStatus removes
        /// an entry when it returns it.
        /// </summary>
        private static Dictionary<string, Tuple<string, Exception>> PublishedModelStatus = new Dictionary<string, Tuple<string, Exception>>();

        /// <summary>
        /// Packs a hub id and a project id into one JSON string so a Forge DM project can travel
        /// through the page as a single Id; getProjectModelData parses it back whenever the id is
        /// not a Guid.
        /// </summary>
        [DataContract]
        private class MashedHubProjectId
        {
            [DataMember]
            public string HubId { get; set; }

            [DataMember]
            public string ProjectId { get; set; }

            public string Serialize()
            {
                return ServiceHelper.convertJSON(this);
            }

            public static MashedHubProjectId Parse(string value)
            {
                return ServiceHelper.parseJSON<MashedHubProjectId>(value);
            }
        }

        /// <summary>
        /// Project entry sent by getProjects; Type is "ForgeDm" or "A360", and Id is either a
        /// serialized MashedHubProjectId or the project Guid string, which getProjectModelData
        /// tells apart with Guid.TryParse.
        /// </summary>
        [DataContract]
        private class JavascriptProject
        {
            [DataMember]
            public string Id { get; set; }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string Type { get; set; }

            [DataMember]
            public string HubId { get; set; }

            [DataMember]
            public string ProjectId { get; set; }

            [DataMember]
            public string ProjectUrl { get; set; }
        }

        /// <summary>
        /// Model entry built by the Forge DM paths of getProjectModelData, getModel and
        /// relinquishElements and serialized to JSON for the page.
        /// </summary>
        [DataContract]
        private class JavascriptModel
        {
            [DataMember]
            public Guid Id { get; set; }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string LogicalPath { get; set; }

            [DataMember]
            public string LastUserEdited { get; set; }

            [DataMember]
            public DateTime LastTimeModified { get; set; }

            [DataMember]
            public string[] Users { get; set; }

            [DataMember]
            public DateTime? DeletedTime { get; set; }

            [DataMember]
            public string DeletedBy { get; set; }

            [DataMember]
            public Guid ProjectId { get; set; }

            [DataMember]
            public string ModelType { get; set; }

            /// <summary>
            /// Copies the model's own fields; the project Guid and the model type come from the
            /// caller because they are taken from enumeration info or page arguments, not from the
            /// Model.
            /// </summary>
            public static JavascriptModel Create(Model model, Guid projectGuid, string modelType)
            {
                return new JavascriptModel()
                {
                    Id = model.Id,
                    Name = model.Name,
                    LogicalPath = model.LogicalPath,
                    LastUserEdited = model.LastUserEdited,
                    LastTimeModified = model.LastTimeModified,
                    Users = model.Users,
                    DeletedTime = model.DeletedTime,
                    DeletedBy = model.DeletedBy,
                    ProjectId = projectGuid,
                    ModelType = modelType
                };
            }
        }

        /// <summary>
        /// These delegate types let the two blocking versioning calls run through BeginInvoke;
        /// AsyncCall_IsCompeleted tells them apart by the Tuple type stored as async state.
        /// </summary>
        private delegate string StartPublishingModelLatestVersion(string projectId, string modelId);

        private delegate string StartGettingModelVersionPublishInfo(string projectId, string modelId, int version);

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards, so both
        /// service clients and CurrentLanguage are shared by every caller.
        /// </summary>
        public static ScriptHelper GetInstance()
        {
            if (instance == null)
            {
                instance = new ScriptHelper();
            }
            return instance;
        }

        /// <summary>
        /// Private so that instances come only from GetInstance; the two clients built here serve
        /// every later call.
        /// </summary>
        private ScriptHelper()
        {
            client = new ManagementServiceClient();
            versioningClient = new VersioningServiceClient();
        }

        #region members defined in JS

        private ManagementServiceClient client;
        private VersioningServiceClient versioningClient;

        #endregion

        #region Public methods defined in JS

        /// <summary>
        /// Launch help system through Contextual Help from a JavaScript event.
        /// </summary>
        public void launchHelp(string contextId)
        {
            // The page's contextId is used as a URL-type contextual help id.
            ContextualHelp contextualHelp = 
                new ContextualHelp(ContextualHelpType.Url, contextId);
            contextualHelp.Launch();
        }
     
        public void requestLogin()
        {
            // The result of Login is discarded, so the page learns nothing from this call about
            // whether the login succeeded.
            AdWebServicesBaseUI sso = AdWebServicesBaseUI.GetInstance();
            sso.Login();
        }

        public bool checkAccess()
        {
            return client.checkAccess();
        }

        /// <summary>
        /// Get projects list
        /// </summary>
        public string getProjects()
        {
            // The feature flag chooses the source: hubs and projects through ForgeClientHelper
            // when enabled, the management client's project list when not.
            var willIncludeForgeDm = CollaborateHelper.GetInstance().IsForgeDmFeatureEnabled();

            List<JavascriptProject> projectsList = new List<JavascriptProject>();

            // Get project list
            if (willIncludeForgeDm)
            {
                Task<IEnumerable<Hub>> getHubsTask = ForgeClientHelper.GetHubs();
                // Blocks until the hub list arrives; ConfigureAwait(false) keeps the continuation
                // off the caller's synchronization context, so the wait does not need the calling
                // thread to be free.
                IEnumerable<Hub> hubs = getHubsTask.ConfigureAwait(false).GetAwaiter().GetResult();
                // Only hubs whose id begins with "b." are kept; the rest are dropped before
                // projects are requested.
                var hubIds = hubs.Select(x => x.Id).Where(id => id.StartsWith("b.")); 
                
                // Each result tuple pairs a hub id with the project information found in that hub.
                Task<IEnumerable<Tuple<string, IEnumerable<ForgeClientHelper.ProjectInformation>>>> projectsTask 
                    = ForgeClientHelper.GetHubProjects(hubIds, true);

                var projTuple = projectsTask.ConfigureAwait(false).GetAwaiter().GetResult();

                foreach (var tuple in projTuple)
                {
                    var hubId = tuple.Item1;

                
                    foreach (var info in tuple.Item2)
                    {
                        var forgeProject = info.Project;
                        // Hub id and project id are packed into one JSON Id here so that
                        // getProjectModelData can recover both from the single string the page
                        // sends back.
                        var mash = new MashedHubProjectId {HubId = hubId, ProjectId = forgeProject.Id};

                        var proj = new JavascriptProject
                        {
                            Id = mash.Serialize(),
                            Name = forgeProject.Name,
                            Type = "ForgeDm",
                            HubId = hubId,
                            ProjectId = forgeProject.Id,
                            ProjectUrl = info.ProjectUrl,
                        };
                        projectsList.Add(proj);
                    }
                }
            }
            else
            {
                // Enumerate A360 and also BIM360 Team
                Task<IEnumerable<Project>> projectsTask = client.getProjectsAsync();
                var projects = projectsTask.ConfigureAwait(false).GetAwaiter().GetResult();

                foreach (Project project in projects)
                {
                    // Single() throws unless the project has exactly one external service, so a
                    // project with none or several aborts the whole listing.
                    ExternalService externalService = project.ExternalServices.Single();
                    // Data is cast to a string-keyed dictionary and its "hubId" entry is read; a
                    // missing key throws KeyNotFoundException.
                    string hubId = (string) ((Dictionary<string, object>) externalService.Data)["hubId"];

                    // For A360 the Id is the project Guid string, ProjectId is the external
                    // service id, and the URL is built by inserting the hub id and then the
                    // service id into Constants.A360ProjectUrlSchema.
                    JavascriptProject proj = new JavascriptProject
                    {
                        Id = project.Id.ToString(),
                        Name = project.Name,
                        Type = "A360",
                        HubId = hubId,
                        ProjectId = externalService.Id,
                        ProjectUrl = string.Format(Constants.A360ProjectUrlSchema, hubId, externalService.Id)
                    };
                    projectsList.Add(proj);
                }
            }
            
            //Convert list to JSON string
            return ServiceHelper.convertJSON(projectsList);
        }

        /// <summary>
        /// Get projects list that need upgrade
        /// </summary>
        public string getUpgradeProjects()
        {
            return client.getUpgradeProjects();
        }

        /// <summary>
        /// Returns an array of model names that need to publish due to ftr changes, or need to force to create version
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <returns>An array of model names that need to publish due to ftr changes, or need to force to create version</returns>
        public string getModelsNeedingPublish(string projectId)
        {
            // new Guid throws FormatException when projectId is not a Guid, so this method takes
            // only Guid ids, not a serialized hub/project pair.
            Guid g = new Guid(projectId);
                

            IEnumerable<Guid> modelIds = versioningClient.getModelsNeedingPublish(g);

            IDictionary<Guid, string> modelNames = client.getProjectModelNames(g);

            IList<string> modelIDNames = new List<string>();
            // Ids are mapped to names through the project's name dictionary; an id with no entry
            // is skipped, so the list can be shorter than the set of ids, and it is empty when
            // none match.
            foreach (var modelId in modelIds)
            {
                string name;
                if (modelNames.TryGetValue(modelId, out name))
                {
                    modelIDNames.Add(name);
                }
            }

            // Serialized with the declared type IEnumerable<string>, which yields a JSON array of
            // names.
            return ServiceHelper.convertJSON(typeof(IEnumerable<string>), modelIDNames);
        }

        /// <summary>
        /// Checks the given feature flag.
        /// </summary>
        public bool checkFeatureFlag(string featureFlagName, bool defaultResult)
        {
            // Blocks through Result; if the flag task faults, the caller gets an
            // AggregateException.
            var result = CollaborateHelper.GetInstance().CheckFeatureFlag(featureFlagName, defaultResult, null).Result;
            return result;
        }

        /// <summary>
        /// Upgrades the given project.
        /// </summary>
        public string upgradeProject(string guidString)
        {
            // A non-Guid string throws FormatException before the client is called.
            Guid guid = new Guid(guidString);
            return client.upgradeProject(guid);
        }

        /// <summary>
        /// Get project model data
        /// </summary>
        public string getProjectModelData(string guidStringOrMashedHubProjectId)
        {
            // An id that parses as a Guid is an A360 project and goes straight to the management
            // client; any other string is treated as a serialized MashedHubProjectId, and Parse
            // fails if it is not one.
            Guid guid;

            // Handle A360
            if (System.Guid.TryParse(guidStringOrMashedHubProjectId, out guid))
            {
                return client.getProjectModelsData(guid);
            }

            // Handle ForgeDm
            var hasCloudModelAccess = client.checkCloudModelsAccess();

            // Models are fetched through a ParallelTaskQueue created with 12; its callback turns
            // each enqueued model info into a getModelAsync request, and Dequeue later hands back
            // the info paired with that request's task.
            var getModelsQueue = ParallelTaskQueue.Create(12,
                new ParallelTaskQueue<ForgeClientHelper.ModelInformation, Task<Model>>.CreateTaskCallback(
                    (model, token) => client.getModelAsync(model.ProjectGuid, model.ModelGuid)));
                

            // Enumerate all model guids in project
            var guids = ScriptHelper.MashedHubProjectId.Parse(guidStringOrMashedHubProjectId);
            // Each model found during enumeration is enqueued from this callback as it arrives.
            Task getProjectModelsTask = ForgeClientHelper.GetProjectModelGuids(guids.HubId,
                guids.ProjectId,
                model => getModelsQueue.Enqueue(model));

            // Wait for model guids to arrive.
            getProjectModelsTask.ConfigureAwait(false).GetAwaiter().GetResult();

            // Collect all models as their requests complete.
            var allTasks = new List<Tuple<ForgeClientHelper.ModelInformation, Model>>();

            // Enumeration has finished by now, so this loop drains a queue that no longer grows.
            while (!getModelsQueue.IsEmpty)
            {
                // The queue gets drained through this loop
                var tuple = getModelsQueue.Dequeue().ConfigureAwait(false).GetAwaiter().GetResult();
                // Without cloud model access, "singleuser" models are skipped, and in Revit LT
                // "multiuser" models are skipped; both checks run before the task outcome is
                // examined, so failures of skipped models are never journaled.
                var modelInfo = tuple.Item1;

                // But we also accumulate all results until later on
                if (!hasCloudModelAccess && modelInfo.ModelType == "singleuser")
                {
                    continue;
                }
                if (CollaborateBrowserApplication.IsRevitLT() && (modelInfo.ModelType == "multiuser"))
                {
                    continue;
                }
                    
                var task = tuple.Item2;
                // A cancelled or faulted request is journaled and left out, so one failed model
                // does not fail the whole listing; task.Result is read only after both checks
                // pass.
                if (task.IsCanceled)
                {
                    CollaborateBrowserApplication.JournalComments("ModelBrowser",
                        $"Unable to get model {modelInfo.ModelGuid} (project {modelInfo.ProjectGuid}), task cancelled.");
                    continue;
                }
                if (task.IsFaulted)
                {
                    // The first inner exception of the task's AggregateException is journaled with
                    // its full type name and message.
                    var exception = task.Exception.InnerException;
                    CollaborateBrowserApplication.JournalComments("ModelBrowser",
                        $"Unable to get model {modelInfo.ModelGuid} (project {modelInfo.ProjectGuid}), {exception.GetType().FullName}: '{exception.Message}'");
                    continue;                        
                }

                allTasks.Add(Tuple.Create(modelInfo, task.Result));

            }

            // Filter all results and throw away leaf models (we only want the root of the lineage)
            List<Tuple<ForgeClientHelper.ModelInformation, Model>> collectedResults = new List<Tuple<ForgeClientHelper.ModelInformation, Model>>();
            foreach (var tuple in allTasks)
            {
                var modelInfo = tuple.Item1;
                var model = tuple.Item2;

                    
                // The enumerated LineageURN, turned into text, must equal the fetched model's
                // LineageURN string exactly; any difference in text drops the model.
                if (modelInfo.LineageURN.ToString() == model.LineageURN)
                {
                    // Let Javascript (ModelBrowser.js) know what display name it should use for this item
                    model.Name = modelInfo.ModelName;

                    collectedResults.Add(Tuple.Create(modelInfo, model));
                }
            }

            // Now serialize all models and send to client
            var results = new List<JavascriptModel>();
            foreach (var tuple in collectedResults)
            {
                var modelInfo = tuple.Item1;
                var model = tuple.Item2;

                // Project Guid and model type come from the enumeration info paired with each
                // model.
                results.Add(JavascriptModel.Create(model, modelInfo.ProjectGuid, modelInfo.ModelType));
            }

            
            // Yields a JSON array, empty when no model survives the filters.
            string result = ServiceHelper.convertJSON(results);

            return result;
        }

        /// <summary>
        /// Get model properties
        /// </summary>
        public string getModel(string projectId, string modelId, string modelName, string modelType)
        {
            // With Forge DM enabled, the model is fetched and serialized here so that a non-blank
            // modelName can replace its name; otherwise the management client returns its own
            // JSON.
            var willIncludeForgeDm = CollaborateHelper.GetInstance().IsForgeDmFeatureEnabled();

            if (willIncludeForgeDm)
            {
                var pguid = new Guid(projectId);
                Model model = client.getModelAsync(pguid, new Guid(modelId)).ConfigureAwait(false).GetAwaiter().GetResult();

                if (!String.IsNullOrWhiteSpace(modelName))
                {
                    model.Name = modelName;
                }

                return ServiceHelper.convertJSON(JavascriptModel.Create(model, pguid, modelType));
            }

            {
                return client.getModel(new Guid(projectId), new Guid(modelId));
            }
        }

        /// <summary>
        /// Rename model
        /// </summary>
        public string renameModel(string projectId, string modelId, string name)
        {
            // Both ids must be Guid strings; otherwise new Guid throws FormatException before the
            // rename request is made.
            return client.renameModel(new Guid(projectId), new Guid(modelId), name);
        }

        /// <summary>
        /// Delete model
        /// </summary>
        public void deleteModel(string projectId, string modelId)
        {
            client.deleteModel(new Guid(projectId), new Guid(modelId));
        }

        /// <summary>
        /// Set users whom allowed to edit model
        /// </summary>
        public string relinquishElements(string projectId, string modelId, string users, String modeltype)
        {
            // An empty string gives an empty array, where Split would give one empty element; for
            // example "a,b" gives ["a","b"] and "" gives []. Spaces after commas stay in the
            // names.
            string[] userArr = users.Length == 0 ? new string[0] : users.Split(',');
            
            // With Forge DM enabled, the updated Model is serialized with the caller's type;
            // otherwise the client's own result string is returned.
            var willIncludeForgeDm = CollaborateHelper.GetInstance().IsForgeDmFeatureEnabled();
            if (willIncludeForgeDm)
            {
                var pguid = new Guid(projectId);
                Model model = client.setModelBorrowingUsersAsync(pguid,
                    new Guid(modelId),
                    userArr).ConfigureAwait(false).GetAwaiter().GetResult();
                    
                return ServiceHelper.convertJSON(JavascriptModel.Create(model, pguid, modeltype));
            }

            {
                return client.setModelBorrowingUsers(new Guid(projectId), new Guid(modelId), userArr);
            }
        }

        /// <summary>
        /// Recover model from trash
        /// </summary>
        public void recoverModel(string projectId, string modelId)
        {
            client.recoverModel(new Guid(projectId), new Guid(modelId));
        }

        /// <summary>
        /// Get model versions
        /// </summary>
        public string getModelVersions(string projectId, string modelId, int orderBy, int offset, int limit)
        {
            // orderBy, offset and limit pass through unchanged, so paging is left entirely to the
            // versioning service.
            return versioningClient.getModelVersions(new Guid(projectId), new Guid(modelId), orderBy, offset, limit);
        }

        /// <summary>
        /// Roll model back to specified version
        /// </summary>
        public void restoreToModelVersion(string projectId, string modelId, int restoreToVersion)
        {
            versioningClient.restoreToModelVersion(new Guid(projectId), new Guid(modelId), restoreToVersion);
        }

        /// <summary>
        /// Get model last version publish info
        /// </summary>
        public string getAllModelsPublishInfo(string projectId)
        {
            return versioningClient.getAllModelsPublishInfo(new Guid(projectId));
        }

        /// <summary>
        /// Start to get specified version publish info asynchronously
        /// </summary>
        public void getModelVersionPublishInfo(string projectId, string modelId, int version)
        {
            // Returns at once; the delegate runs startGettingModelVersionPublishInfo through
            // BeginInvoke, and its result or exception ends up in PublishedModelStatus for
            // getPublishModelStatus to collect.
            StartGettingModelVersionPublishInfo startMethod = startGettingModelVersionPublishInfo;
            // The model id and the delegate travel as async state so the callback can call
            // EndInvoke on the same delegate and file a failure under this id even when no JSON
            // exists.
            var tuple = new Tuple<string, StartGettingModelVersionPublishInfo>(modelId, startMethod);
            AsyncCallback callback = AsyncCall_IsCompeleted;

            startMethod.BeginInvoke(projectId, modelId, version, callback, tuple);
        }

        /// <summary>
        /// Start publish specified model last version
        /// </summary>
        public void publishModelLatestVersion(string projectId, string modelId)
        {
            // Same pattern as getModelVersionPublishInfo with the publish delegate; the state
            // Tuple's type lets the shared callback know which delegate to end.
            StartPublishingModelLatestVersion startMethod = startPublishingModelLatestVersion;
            var tuple = new Tuple<string, StartPublishingModelLatestVersion>(modelId, startMethod);
            AsyncCallback callback = AsyncCall_IsCompeleted;
            
            startMethod.BeginInvoke(projectId, modelId, callback, tuple);
        }

        /// <summary>
        /// Get publishing model target version info
        /// </summary>
        /// <param name="modelId">model id</param>
        /// <returns>publish model target version info</returns>
        public string getPublishModelStatus(string modelId)
        {
            // Each entry is read once: a stored exception is removed and rethrown, stored JSON is
            // removed and returned, and null means no result has arrived yet or it was already
            // read or cleared.
            lock (lockObj)
            {
                if (PublishedModelStatus.ContainsKey(modelId))
                {
                    string resultString;
                    var exception = PublishedModelStatus[modelId].Item2;
                    if (exception != null)
                    {
                        PublishedModelStatus.Remove(modelId);
                        throw exception;//Rethrow
                    }
                    else
                    {
                        resultString = PublishedModelStatus[modelId].Item1;
                        PublishedModelStatus.Remove(modelId);
                    }
                    return resultString;
                }

                return null;
            }
        }

        public void clearPublishedModelStatus()
        {
            // Drops every pending result, so completions already stored are lost; any exception
            // here is swallowed.
            try
            {
                lock (lockObj)
                {
                    PublishedModelStatus.Clear();
                }
            }
            catch
            {
                // ignored
            }
        }

        public void OpenLink(string url)
        {
            ServiceHelper.OpenURL(url);
        }

        /// <summary>
        /// A360 links go through ServiceHelper.OxygenRedirectToUrl, while OpenLink and
        /// openBim360ProjectLink both call ServiceHelper.OpenURL.
        /// </summary>
        public void openA360ProjectLink(string projectUrl)
        {
            ServiceHelper.OxygenRedirectToUrl(projectUrl);
        }

        public void openBim360ProjectLink(string projectUrl)
        {
            ServiceHelper.OpenURL(projectUrl);
        }

        public string loadTranslations()
        {
            // The path is BrowserResources\js beside the executing assembly; for example, with
            // CurrentLanguage "de-DE" and the assembly in directory D, it is
            // D\BrowserResources\js\CollaboratorBrowserStrings_de-DE.json. A missing file makes
            // ReadAllText throw.
            string executionDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var translateFilePath = String.Format(@"\BrowserResources\js\CollaboratorBrowserStrings_{0}.json",
                CurrentLanguage);
            string jsonTranslationFilePath = String.Format(@"{0}{1}", executionDirectory, translateFilePath);
            string jsonTranslations = File.ReadAllText(jsonTranslationFilePath);

            return jsonTranslations;
        }

        #endregion

        /// <summary>
        /// Called when client loads, tell the server to start keeping track of published status for all models
        /// </summary>
        /// <param name="projectId">project id</param>
        public void getAllPublishedStatus(string projectId)
        {
            // Runs the full project model query and does not use the JSON it returns; it takes the
            // same id forms, a Guid or a serialized hub/project pair.
            getProjectModelData(projectId);
        }

        #region Private helpers

        /// <summary>
        /// Calls VersioningService.publishModelLatestVersion
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <param name="modelId">model id</param>
        /// <returns>The publishing model target version info</returns>
        private string startPublishingModelLatestVersion(string projectId, string modelId)
        {
            // Runs on a pool thread through BeginInvoke; any exception, including FormatException
            // from new Guid, surfaces at EndInvoke in AsyncCall_IsCompeleted.
            string resultString = versioningClient.publishModelLatestVersion(new Guid(projectId), new Guid(modelId));

            return resultString;
        }

        /// <summary>
        /// Calls VersioningService.getModelVersionPublishInfo
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <param name="modelId">model id</param>
        /// <param name="version">version</param>
        /// <returns>The publishing model target version info</returns>
        private string startGettingModelVersionPublishInfo(string projectId, string modelId, int version)
        {
            // Same as the publish call: runs through BeginInvoke, and errors reach the callback at
            // EndInvoke.
            string resultString = versioningClient.getModelVersionPublishInfo(new Guid(projectId), new Guid(modelId), version);

            return resultString;
        }

        /// <summary>
        /// Callback for startPublishingModelLatestVersion and startGettingModelVersionPublishInfo
        /// </summary>
        /// <param name="ret">IAsyncResult</param>
        private void AsyncCall_IsCompeleted(IAsyncResult ret)
        {
            // A null result records nothing.
            if (ret == null)
                return;

            // Declared outside try so the catch can file the failure under the model id; if it is
            // still null when an error occurs, the error is dropped.
            string modelId = null;

            try
            {
                string publishedModelStatusJSON;

                // The state Tuple's type shows which delegate started the call; any state that is
                // not the publish tuple is treated as the publish-info tuple.
                var tuple1 = ret.AsyncState as Tuple<string, StartPublishingModelLatestVersion>;
                if (tuple1 != null)
                {
                    modelId = tuple1.Item1;

                    // EndInvoke returns the delegate's string or rethrows the exception it raised,
                    // which then goes to the catch.
                    publishedModelStatusJSON = tuple1.Item2.EndInvoke(ret);
                }
                else
                {
                    var tuple2 = ret.AsyncState as Tuple<string, StartGettingModelVersionPublishInfo>;

                    modelId = tuple2.Item1;

                    publishedModelStatusJSON = tuple2.Item2.EndInvoke(ret);
                }

                // The entry is keyed by the ModelGuid parsed from the JSON, not by the requested
                // modelId, so getPublishModelStatus finds it only when the page passes that exact
                // string.
                var publishModelStatus = ServiceHelper.parseJSON<PublishedModelStatus>(publishedModelStatusJSON);

                lock (lockObj)
                {
                    PublishedModelStatus[publishModelStatus.ModelGuid] = new Tuple<string, Exception>(publishedModelStatusJSON, null);
                }
            }
            catch (Exception ex)
            {
                if (modelId != null)
                {
                    lock (lockObj)
                    {
                        // The exception is stored under the requested modelId, replacing any
                        // earlier entry, so the next getPublishModelStatus call for that id
                        // rethrows it.
                        PublishedModelStatus[modelId] = new Tuple<string, Exception>(null, ex);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Backing field for GetInstance; null until the first call.
        /// </summary>
        static ScriptHelper instance;
    }
}
