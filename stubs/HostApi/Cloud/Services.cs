// Replacement for the outside model management and versioning services: each call works on the
// cloud store as the signed-in user; string answers are the services' JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using C4RModelItem = Autodesk.C4R.Client.Forge.Model.Generic.C4RModelItem;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Newtonsoft.Json;
using Stubs.Cloud;

namespace Autodesk.Revit.DB.Collaborate.Services
{
    public class ManagementServiceClient
    {
        public bool checkAccess() { return CloudStore.Use(data => CloudStore.AccessOfUser(data).Collaboration); }

        /// <summary>Whether the user may see single-user cloud models.</summary>
        public bool checkCloudModelsAccess() { return CloudStore.Use(data => CloudStore.AccessOfUser(data).CloudModels); }

        public Task<IEnumerable<Project>> getProjectsAsync()
        {
            return Task.Run(() => CloudStore.Use(data => (IEnumerable<Project>)data.Projects.ToList()));
        }

        public string getUpgradeProjects()
        {
            return CloudStore.Use(data => JsonConvert.SerializeObject(data.Projects.Where(p => p.NeedsUpgrade).Select(p => new { p.Id, p.Name, p.Version })));
        }

        /// <summary>Raises the project to the next version; answers the project's id, name and version.</summary>
        public string upgradeProject(Guid projectId)
        {
            return CloudStore.Use(data =>
            {
                Project project = CloudStore.FindProject(data, projectId);
                if (project.NeedsUpgrade)
                {
                    project.NeedsUpgrade = false;
                    project.Version++;
                }
                return JsonConvert.SerializeObject(new { project.Id, project.Name, project.Version });
            }, changes: true);
        }

        public IDictionary<Guid, string> getProjectModelNames(Guid projectId)
        {
            return CloudStore.Use(data => CloudStore.FindProject(data, projectId).Models.ToDictionary(m => m.Id, m => m.Name));
        }

        public string getProjectModelsData(Guid projectId)
        {
            return CloudStore.Use(data => JsonConvert.SerializeObject(CloudStore.FindProject(data, projectId).Models.Select(m => Describe(m, projectId))));
        }

        public Task<Model> getModelAsync(Guid projectId, Guid modelId)
        {
            return Task.Run(() => CloudStore.Use(data => CloudStore.FindModel(data, projectId, modelId)));
        }

        public string getModel(Guid projectId, Guid modelId)
        {
            return CloudStore.Use(data => JsonConvert.SerializeObject(Describe(CloudStore.FindModel(data, projectId, modelId), projectId)));
        }

        public string renameModel(Guid projectId, Guid modelId, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A model needs a name.");
            }
            return JsonConvert.SerializeObject(Describe(CloudStore.Use(data =>
            {
                Model model = CloudStore.FindModel(data, projectId, modelId);
                model.Name = name.Trim();
                // One model has one name: its items in the hubs' folders are renamed with it.
                foreach (C4RModelItem item in CloudResourceManager.AllItems(data).Where(i => i.ModelGuid == modelId))
                {
                    item.DisplayName = model.Name + ".rvt";
                    if (item.TipVersion != null)
                    {
                        item.TipVersion.Name = item.DisplayName;
                    }
                }
                return model;
            }, changes: true), projectId));
        }

        /// <summary>Moves the model to the trash.</summary>
        public void deleteModel(Guid projectId, Guid modelId)
        {
            Change(projectId, modelId, model =>
            {
                model.DeletedTime = DateTime.UtcNow;
                model.DeletedBy = ManageSSO.getLoginUserId();
            });
        }

        public void recoverModel(Guid projectId, Guid modelId)
        {
            Change(projectId, modelId, model =>
            {
                model.DeletedTime = null;
                model.DeletedBy = null;
            });
        }

        public Task<Model> setModelBorrowingUsersAsync(Guid projectId, Guid modelId, string[] users)
        {
            return Task.Run(() => Change(projectId, modelId, model => model.Users = users));
        }

        public string setModelBorrowingUsers(Guid projectId, Guid modelId, string[] users)
        {
            return JsonConvert.SerializeObject(Describe(Change(projectId, modelId, model => model.Users = users), projectId));
        }

        /// <summary>Changes the model in the store; answers it as changed.</summary>
        private static Model Change(Guid projectId, Guid modelId, Action<Model> change)
        {
            return CloudStore.Use(data =>
            {
                Model model = CloudStore.FindModel(data, projectId, modelId);
                change(model);
                return model;
            }, changes: true);
        }

        private static object Describe(Model model, Guid projectId)
        {
            return new
            {
                model.Id, model.Name, model.LogicalPath, model.LastUserEdited, model.LastTimeModified, model.Users,
                model.DeletedTime, model.DeletedBy, ProjectId = projectId, model.ModelType
            };
        }
    }

    public class VersioningServiceClient
    {
        public IEnumerable<Guid> getModelsNeedingPublish(Guid projectId)
        {
            return CloudStore.Use(data => CloudStore.FindProject(data, projectId).Models.Where(m => m.NeedsPublish && m.DeletedTime == null).Select(m => m.Id).ToList());
        }

        /// <summary>A page of the model's versions, oldest first for orderBy 0, newest first otherwise.</summary>
        public string getModelVersions(Guid projectId, Guid modelId, int orderBy, int offset, int limit)
        {
            return CloudStore.Use(data =>
            {
                List<ModelVersion> versions = CloudStore.FindModel(data, projectId, modelId).Versions;
                var ordered = orderBy == 0 ? versions.OrderBy(v => v.Version) : versions.OrderByDescending(v => v.Version);
                return JsonConvert.SerializeObject(new { Total = versions.Count, Versions = ordered.Skip(offset).Take(limit) });
            });
        }

        /// <summary>Makes a new latest version with the content of the given one.</summary>
        public void restoreToModelVersion(Guid projectId, Guid modelId, int version)
        {
            CloudStore.Use(data =>
            {
                Model model = CloudStore.FindModel(data, projectId, modelId);
                if (!model.Versions.Any(v => v.Version == version))
                {
                    throw new ArgumentException("Model " + modelId + " has no version " + version + ".");
                }
                var restored = new ModelVersion
                {
                    Version = model.Versions.Max(v => v.Version) + 1,
                    User = ManageSSO.getLoginUserId(),
                    Time = DateTime.UtcNow,
                    Comment = "Restored from version " + version
                };
                model.Versions.Add(restored);
                model.LastTimeModified = restored.Time;
                model.LastUserEdited = restored.User;
                model.NeedsPublish = true;
                return restored;
            }, changes: true);
        }

        public string getAllModelsPublishInfo(Guid projectId)
        {
            return CloudStore.Use(data => JsonConvert.SerializeObject(CloudStore.FindProject(data, projectId).Models.Select(m => PublishInfoOf(m, LatestVersion(m)))));
        }

        /// <summary>Publishes the latest version; answers its publish info.</summary>
        public string publishModelLatestVersion(Guid projectId, Guid modelId)
        {
            return CloudStore.Use(data =>
            {
                Model model = CloudStore.FindModel(data, projectId, modelId);
                int latest = LatestVersion(model);
                if (latest == 0)
                {
                    throw new InvalidOperationException("Model " + modelId + " has no version to publish.");
                }
                model.Published = new PublishInfo
                {
                    ModelGuid = model.Id.ToString(), Publisher = ManageSSO.getLoginUserId(), Status = "Published",
                    Time = DateTime.UtcNow.ToString("o"), Version = latest
                };
                model.NeedsPublish = false;
                return JsonConvert.SerializeObject(model.Published);
            }, changes: true);
        }

        public string getModelVersionPublishInfo(Guid projectId, Guid modelId, int version)
        {
            return CloudStore.Use(data => JsonConvert.SerializeObject(PublishInfoOf(CloudStore.FindModel(data, projectId, modelId), version)));
        }

        private static int LatestVersion(Model model) { return model.Versions.Count == 0 ? 0 : model.Versions.Max(v => v.Version); }

        private static PublishInfo PublishInfoOf(Model model, int version)
        {
            if (model.Published != null && model.Published.Version == version)
            {
                return model.Published;
            }
            return new PublishInfo { ModelGuid = model.Id.ToString(), Status = "NotPublished", Version = version };
        }
    }
}
