/*
 * Wraps the blocking calls of CloudResourceManager in Task.Run so that callers can await hubs,
 * each hub's projects and a project's models. Projects come back paired with their hub id, with
 * the hubs asked either all at once or one after another. Models are not gathered into a list: a
 * callback reports each one on a worker thread while the folder tree is walked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    /// <summary>
    /// Hubs, their projects and the models in a project's folders, from the cloud resource manager.
    /// </summary>
    internal static class ForgeClientHelper
    {
        internal class ProjectInformation
        {
            public Project Project { get; set; }
            public string ProjectUrl { get; set; }
        }

        internal class ModelInformation
        {
            public Guid ProjectGuid { get; set; }
            public Guid ModelGuid { get; set; }
            /// <summary>"singleuser" or "multiuser".</summary>
            public string ModelType { get; set; }
            public Urn LineageURN { get; set; }
            public string ModelName { get; set; }
        }

        public static Task<IEnumerable<Hub>> GetHubs()
        {
            // The cast gives Task.Run a result of type IEnumerable<Hub>, so the returned task's
            // type matches the signature.
            return Task.Run(() => (IEnumerable<Hub>)CloudResourceManager.GetInstance().GetHubs());
        }

        /// <summary>Each hub's projects, paired with the hub id; the hubs are asked at once when inParallel.</summary>
        public static async Task<IEnumerable<Tuple<string, IEnumerable<ProjectInformation>>>> GetHubProjects(IEnumerable<string> hubIds, bool inParallel)
        {
            // ToList reads the projects inside the pool task, instead of later when the caller
            // enumerates them.
            Func<string, Task<Tuple<string, IEnumerable<ProjectInformation>>>> getProjects = hubId => Task.Run(() => Tuple.Create(hubId,
                (IEnumerable<ProjectInformation>)CloudResourceManager.GetInstance().GetProjects(hubId)
                    .Select(project => new ProjectInformation { Project = project, ProjectUrl = project.WebView }).ToList()));
            if (inParallel)
            {
                // Task.WhenAll keeps the results in the order of hubIds, whatever order the hubs
                // answer in. One failing hub faults the whole call.
                return await Task.WhenAll(hubIds.Select(getProjects));
            }
            var results = new List<Tuple<string, IEnumerable<ProjectInformation>>>();
            // Each hub waits for the previous one. A failure stops the loop before later hubs are
            // asked.
            foreach (string hubId in hubIds)
            {
                results.Add(await getProjects(hubId));
            }
            return results;
        }

        /// <summary>
        /// Walks the project's folders and reports each model as it is found; completes after the
        /// last one. A team hub's single top folder stands for the project.
        /// </summary>
        public static Task GetProjectModelGuids(string hubId, string projectId, Action<ModelInformation> onModel)
        {
            return Task.Run(() =>
            {
                CloudResourceManager manager = CloudResourceManager.GetInstance();
                // Single throws when no project, or more than one, has the id, and that faults the
                // returned task.
                Project project = manager.GetProjects(hubId).Single(p => p.Id == projectId);
                // A stack makes the walk depth first: subfolders found are pushed and visited
                // before the remaining siblings.
                var folders = new Stack<Folder>(manager.GetTopFolders(hubId, projectId));
                while (folders.Count > 0)
                {
                    List<FolderContents> contents = manager.GetFolderContents(projectId, Urn.FromString(folders.Pop().Id), false);
                    manager.GetFolders(contents, false).ForEach(folders.Push);
                    foreach (C4RModelItem item in manager.GetItems(contents, false).OfType<C4RModelItem>())
                    {
                        // Called on the pool thread once per model item. An exception from the
                        // callback faults the task and ends the walk. The name is the tip
                        // version's name, or the display name when there is no tip version.
                        onModel(new ModelInformation
                        {
                            ProjectGuid = project.Guid,
                            ModelGuid = item.ModelGuid,
                            ModelType = item.ModelType,
                            LineageURN = Urn.FromString(item.LineageUrn),
                            ModelName = item.TipVersion?.Name ?? item.DisplayName
                        });
                    }
                }
            });
        }
    }
}
