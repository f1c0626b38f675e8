// Stand-in for the host's internal collaboration API: collaboration utilities over the document
// and the cloud store, projects and models, the debug settings, entitlements (the licence
// service always refuses), the resource server and the cloud cache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using A360ExternalResources;
using Autodesk.Bcg.Diagnostics;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Stubs.Cloud;
using ObjectModel = Autodesk.RevitServer.Management.Client.ObjectModel;

namespace Autodesk.Revit.DB.Collaborate.Interface
{
    public class IExternalService
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public object Data { get; set; }
    }

    public class IProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public IEnumerable<IExternalService> ExternalServices { get; set; } = new List<IExternalService>();
    }

    public class IModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    [Flags]
    public enum Entitlements { None = 0, SkyscraperEntitlement = 1 }

    public static class ManagementClientWrapper
    {
        /// <summary>The licence service: it always refuses, so no entitlement is granted.</summary>
        public static Task<Entitlements> GetEntitlementsAsync()
        {
            Console.WriteLine("licence service: no entitlement");
            return Task.FromResult(Entitlements.None);
        }

        /// <summary>Registers the project with the collaboration service; answers it with its id.</summary>
        public static Task<IProject> AddProjectAsync(IProject project) { return Task.Run(() => CollaborateUtils.AddCloudProject(project)); }
    }
}

namespace Autodesk.Revit.DB.Collaborate.Manager.Interface
{
    public static class Constants
    {
        public const string ExternalServicesHubId = "hubId";
        public const string ExternalServicesFolderId = "folderId";
    }

    public static class ManagementClientInterface
    {
        /// <summary>The project format version for a host version: the last two digits, as in 2027 → 27.</summary>
        public static long GetProjectVersion(string hostVersion) { return long.Parse(hostVersion) % 100; }
    }
}

namespace A360ExternalResources
{
    /// <summary>The host's cloud resource server: it keeps the errors of the resources it loads.</summary>
    public class A360ResourceServer : IExternalServer
    {
        public static Guid ServerId = new Guid("5F3C2B8E-7A1D-4C6E-9B0F-2D8A6E4C1B37");
        private readonly List<Exception> m_exceptions = new List<Exception>();

        public void ReportException(Exception exception) { lock (m_exceptions) { m_exceptions.Add(exception); } }

        public IEnumerable<Exception> GetAndClearAllExceptions()
        {
            lock (m_exceptions)
            {
                var all = m_exceptions.ToList();
                m_exceptions.Clear();
                return all;
            }
        }

        public Guid GetServerId() { return ServerId; }
        public ExternalServiceId GetServiceId() { return ExternalServices.BuiltInExternalServices.ExternalResourceService; }
        public string GetName() { return "Cloud resource server"; }
        public string GetVendorId() { return "ADSK"; }
        public string GetDescription() { return "Loads linked resources from the cloud."; }
    }
}

namespace Autodesk.Revit.DB.Collaborate
{
    public static class DebugModeInterface
    {
        public static bool CloudCollaborationEnabled { get; private set; }

        public static void turnOnEnableCloudCollaboration() { CloudCollaborationEnabled = true; }

        /// <summary>The setting KEEP_TEAM_BUTTON=1 keeps the team command.</summary>
        public static bool getKeepTeamButton() { return Environment.GetEnvironmentVariable("KEEP_TEAM_BUTTON") == "1"; }

        /// <summary>The ribbon setting: COLLABORATION_IN_RIBBON=0 turns the collaboration commands off.</summary>
        public static bool getEnableCollaborationInRibbon() { return Environment.GetEnvironmentVariable("COLLABORATION_IN_RIBBON") != "0"; }

        public static bool getRegressionTestCloudBasedWorkflow() { return Environment.GetEnvironmentVariable("REGRESSION_TEST_CLOUD") == "1"; }
    }

    public static class CollaborateInitialionInterface
    {
        public static bool IsInitiating { get; private set; }

        public static void setCollaborateInitialionFlag(bool initiating) { IsInitiating = initiating; }

        public static void clearAllEditors() { Console.WriteLine("host: cleared all editors"); }
    }

    public static class LocalCloudCache
    {
        public static string getRootPath() { return Path.Combine(Path.GetTempPath(), "CollaborationCache"); }

        /// <summary>Where the local copy of a project's cloud model is kept.</summary>
        internal static string ModelPath(Guid projectId, Guid modelId) { return Path.Combine(getRootPath(), projectId.ToString(), modelId + ".rvt"); }
    }

    public class ProjectNameComparer : IComparer<IProject>
    {
        public int Compare(IProject a, IProject b) { return string.Compare(a?.Name, b?.Name, StringComparison.CurrentCultureIgnoreCase); }
    }

    public static class SynchronousManagementClientAccess
    {
        public static IEnumerable<IModel> GetModels(Guid projectId)
        {
            return CloudStore.Use(data => CloudStore.FindProject(data, projectId).Models.Select(m => new IModel { Id = m.Id, Name = m.Name }).ToList());
        }
    }

    public static class CollaborateDBApplication
    {
        private static readonly A360ResourceServer s_resourceServer = new A360ResourceServer();

        public static CloudResourceManager CloudResourceManager { get { return CloudResourceManager.GetInstance(); } }

        /// <summary>The resource server is registered while a cloud model's view is active.</summary>
        public static void ManageA360ResourceServerRegistration(Application application, Document document)
        {
            var service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);
            bool registered = service.IsRegisteredServerId(A360ResourceServer.ServerId);
            if (document != null && document.IsModelInCloud && !registered)
            {
                service.AddServer(s_resourceServer);
            }
            else if ((document == null || !document.IsModelInCloud) && registered)
            {
                service.RemoveServer(A360ResourceServer.ServerId);
            }
        }
    }

    public static partial class CollaborateUtils
    {
        private static readonly char[] s_invalidNameCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', ';', '{', '}', '[', ']' };

        private static void Journal(string text)
        {
            ControlledApplication application = UIApplication.Current?.Application;
            if (application != null)
            {
                application.WriteJournalComment(text, true);
            }
            else
            {
                Console.WriteLine("journal: " + text);
            }
        }

        public static void JournalCollaborationStatus(this Application application, string caller, string status) { Journal("Collaborate: " + caller + ": " + status); }

        public static void JournalCollaborationStatus(string caller, string status) { Journal("Collaborate: " + caller + ": " + status); }

        public static void JournalCollaborationException(this Application application, string caller, string message, Exception exception)
        {
            JournalCollaborationException(caller, message, exception);
        }

        public static void JournalCollaborationException(string caller, string message, Exception exception)
        {
            Journal("Collaborate: " + caller + ": " + message + exception?.GetType().Name + ": " + exception?.Message);
        }

        public static bool IsNoCollaborationEnabled(Document document) { return !document.IsWorkshared; }

        /// <summary>Workshared on a server, not yet in the cloud.</summary>
        public static bool IsEnterpriseCollaborationEnabled(Document document) { return document.IsWorkshared && !document.IsModelInCloud; }

        public static bool CanEnableCloudCollaboration(Document document) { return document != null && !document.IsModelInCloud && document.CanEnableWorksharing(); }

        public static bool DocumentWasNeverSaved(Document document) { return string.IsNullOrEmpty(document.PathName); }

        public static string DocumentFileName(this Document document)
        {
            return string.IsNullOrEmpty(document.PathName) ? document.Title : Path.GetFileNameWithoutExtension(document.PathName.Replace('\\', '/'));
        }

        public static bool IsValidModelName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.Trim() == name && name.IndexOfAny(s_invalidNameCharacters) < 0;
        }

        public static string GetRevitVersion() { return UIApplication.Current?.Application.VersionNumber ?? new ControlledApplication().VersionNumber; }

        public static string ObjectPropertiesAsString(object value)
        {
            if (value == null)
            {
                return "null";
            }
            return string.Join(", ", value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + "=" + p.GetValue(value)));
        }

        public static int GetElementCount(Document document) { return document.Elements.Count(); }

        public static long DocumentFileSize(Document document)
        {
            return File.Exists(document.PathName) ? new FileInfo(document.PathName).Length : 0;
        }

        /// <summary>Workshares the document on a server: it becomes its own central model.</summary>
        public static void EnableEnterpriseCollaboration(Document document)
        {
            document.IsWorkshared = true;
            document.IsCentralModel = true;
            Journal("Collaborate: worksharing enabled on a server for " + document.Title);
        }

        public static IEnumerable<IProject> GetCloudProjects(Document document)
        {
            return CloudStore.Use(data => data.Projects.Select(ToInterface).ToList());
        }

        public static IProject CreateCloudProject(Document document, string name)
        {
            return CloudStore.Use(data =>
            {
                var project = new ObjectModel.Project { Id = Guid.NewGuid(), Name = name, Version = (int)Manager.Interface.ManagementClientInterface.GetProjectVersion(GetRevitVersion()) };
                // Its service in the store's first hub, as every project of the store has one.
                project.ExternalServices = new List<ObjectModel.ExternalService>
                {
                    new ObjectModel.ExternalService { Id = project.Id.ToString(), Name = "A360", Data = new Dictionary<string, object> { { Manager.Interface.Constants.ExternalServicesHubId, data.Hubs.FirstOrDefault()?.Id } } }
                };
                data.Projects.Add(project);
                return ToInterface(project);
            }, changes: true);
        }

        /// <summary>
        /// Registers a project with the collaboration service under a new id; a project that the
        /// store already holds, by its id, by one of its external services or as the project of the
        /// hub project that a ForgeDm service names, is answered as it is.
        /// </summary>
        public static IProject AddCloudProject(IProject request)
        {
            return CloudStore.Use(data =>
            {
                StoreProject hubProject = data.Hubs.SelectMany(h => h.Projects).FirstOrDefault(h => request.ExternalServices.Any(r => r.Name == "ForgeDm" && r.Id == h.Id));
                ObjectModel.Project known = data.Projects.Find(p => p.Id == request.Id || p.Id == hubProject?.Guid
                    || p.ExternalServices.Any(s => request.ExternalServices.Any(r => r.Id == s.Id && r.Name == s.Name)));
                if (known != null)
                {
                    return ToInterface(known);
                }
                var project = new ObjectModel.Project
                {
                    Id = Guid.NewGuid(),
                    Name = request.Name,
                    Version = request.Version,
                    ExternalServices = request.ExternalServices.Select(s => new ObjectModel.ExternalService { Id = s.Id, Name = s.Name, Data = s.Data }).ToList()
                };
                data.Projects.Add(project);
                if (hubProject != null)
                {
                    hubProject.Guid = project.Id;
                }
                return ToInterface(project);
            }, changes: true);
        }

        /// <summary>Workshares the document for the cloud; its model is then saved to the project.</summary>
        public static void EnableWorkshareForCloud(Document document, string modelName, IProject project)
        {
            document.IsWorkshared = true;
            Journal("Collaborate: worksharing enabled for " + modelName + " in " + project.Name);
        }

        /// <summary>
        /// Uploads the document as a new model of the project (the master file), then saves the
        /// document as its local copy in the cloud cache. Each save raises SavingAs and SavedAs.
        /// A ForgeDm project's model is also listed in the folder that its service names.
        /// </summary>
        public static void SaveToCloud(Document document, string modelName, IProject project)
        {
            if (!ManageSSO.isLoginValid())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Nobody is logged in.");
            }
            var model = new ObjectModel.Model
            {
                Id = Guid.NewGuid(),
                Name = modelName,
                LogicalPath = "/" + project.Name + "/" + modelName + ".rvt",
                LastUserEdited = ManageSSO.getLoginUserId(),
                LastTimeModified = DateTime.UtcNow,
                Versions = { new ObjectModel.ModelVersion { Version = 1, User = ManageSSO.getLoginUserId(), Time = DateTime.UtcNow, Comment = "Initial upload" } }
            };
            model.LineageURN = "urn:lineage:" + model.Id;
            document.Application?.Raise("DocumentSavingAs", document.Application, new Events.DocumentSavingAsEventArgs(document, "cloud:" + model.LogicalPath, true));
            CloudStore.Use(data =>
            {
                CloudStore.FindProject(data, project.Id).Models.Add(model);
                IExternalService forgeDm = project.ExternalServices.FirstOrDefault(s => s.Name == "ForgeDm");
                if (forgeDm?.Data is Dictionary<string, object> service && service.TryGetValue(Manager.Interface.Constants.ExternalServicesFolderId, out object folderId))
                {
                    CloudResourceManager.FindFolder(data, forgeDm.Id, (string)folderId).Items.Add(new C4RModelItem
                    {
                        Id = "item:" + model.Id, DisplayName = modelName + ".rvt", ProjectGuid = project.Id, ModelGuid = model.Id, LineageUrn = model.LineageURN
                    });
                }
                return model;
            }, changes: true);
            document.IsWorkshared = true;
            document.IsModelInCloud = true;
            document.CloudModelGUID = model.Id;
            document.WorksharingCentralGUID = model.Id;
            document.WorksharingProjectGUID = project.Id;
            document.CloudModelUrn = "urn:adsk.wipprod:fs.file:vf." + model.Id;
            Journal("Collaborate: " + modelName + " saved to the cloud in " + project.Name);
            document.Application?.Raise("DocumentSavedAs", document.Application, new Events.DocumentSavedAsEventArgs(document, true));

            document.Application?.Raise("DocumentSavingAs", document.Application, new Events.DocumentSavingAsEventArgs(document, LocalCloudCache.ModelPath(project.Id, model.Id), false));
            document.SaveToCache(modelName, project, model.Id);
            document.Application?.Raise("DocumentSavedAs", document.Application, new Events.DocumentSavedAsEventArgs(document, false));
        }

        /// <summary>Sends the log item's properties as analytics through the registered Skyscraper client.</summary>
        public static void LogAnalytics(LogItem item, bool immediately) { item.LogAnalytics(); }

        private static IProject ToInterface(ObjectModel.Project project)
        {
            return new IProject
            {
                Id = project.Id,
                Name = project.Name,
                Version = project.Version,
                ExternalServices = project.ExternalServices.Select(s => new IExternalService { Id = s.Id, Name = s.Name, Data = s.Data }).ToList()
            };
        }
    }

    public partial class CloudResourceManager
    {
        public Task<List<FolderContents>> GetFolderContentsAsync(string region, string projectId, Urn folderUrn, bool includeHidden)
        {
            return Task.Run(() => GetFolderContents(projectId, folderUrn, includeHidden));
        }

        public List<Folder> GetTopFolders(string hubId, string region, string projectId, bool includeHidden) { return GetTopFolders(hubId, projectId); }

        public bool IsTeamProject(string projectId)
        {
            return CloudStore.Use(data => data.Hubs.Any(h => h.IsTeam && h.Projects.Any(p => p.Id == projectId)));
        }

        /// <summary>Whether the signed-in user has all the permissions on the folder: the folder's permissions by user in the store.</summary>
        public Task<bool> CheckFolderPermissionsAsync(string region, string projectId, Urn folderUrn, string[] permissions)
        {
            return CheckFolderPermissionsAsync(projectId, folderUrn, permissions);
        }

        public Task<bool> CheckFolderPermissionsAsync(string projectId, Urn folderUrn, string[] permissions)
        {
            string user = ManageSSO.getLoginUserId();
            return Task.Run(() => CloudStore.Use(data =>
            {
                StoreFolder folder = FindFolder(data, projectId, folderUrn.ToString());
                return user != null && folder.Permissions.TryGetValue(user, out List<string> granted) && permissions.All(granted.Contains);
            }));
        }

        /// <summary>An item is original unless the store marks it as a copy of another model.</summary>
        public bool IsModelItemOriginal(string region, C4RModelItem item) { return !item.IsCopy; }
    }
}
