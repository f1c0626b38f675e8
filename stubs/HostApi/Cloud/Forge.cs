// Stand-in for the outside hub/project/folder client library and the host's cloud resource
// manager: hubs, their projects, folders and model items, answered from the cloud store.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Stubs.Cloud;

namespace Autodesk.C4R.Client.Forge.Model.Generic
{
    public class Hub
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Region { get; set; } = "US";
    }

    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string RootFolderUrn { get; set; }
        /// <summary>The collaboration project that holds this project's models.</summary>
        public Guid Guid { get; set; }
        /// <summary>The project's web page.</summary>
        public string WebView { get; set; }
    }

    public class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int ObjectCount { get; set; }
        public string CreateUserId { get; set; }
        public string LastModifiedUserId { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class ItemVersion
    {
        public string Name { get; set; }
    }

    public class Item
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ExtensionType { get; set; }
        public ItemVersion TipVersion { get; set; }
    }

    public class C4RModelItem : Item
    {
        public C4RModelItem() { ExtensionType = "items:autodesk.bim360:C4RModel"; }
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        /// <summary>"multiuser" or "singleuser".</summary>
        public string ModelType { get; set; } = "multiuser";
        public string LineageUrn { get; set; }
        /// <summary>A copy of a model published from another model.</summary>
        public bool IsCopy { get; set; }
    }

    public enum FolderContentsType { Folder, File }

    public class FolderContents
    {
        public FolderContentsType Type { get; set; }
        public Folder Folder { get; set; }
        public C4RModelItem Item { get; set; }
    }

    public class Urn
    {
        private readonly string m_value;

        private Urn(string value) { m_value = value; }

        public static Urn FromString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("An empty URN.");
            }
            return new Urn(value);
        }

        public override string ToString() { return m_value; }
    }
}

namespace Stubs.Cloud
{
    public class StoreHub : Hub
    {
        /// <summary>A team hub has one top folder per project.</summary>
        public bool IsTeam { get; set; }
        public List<StoreProject> Projects { get; set; } = new List<StoreProject>();
    }

    public class StoreProject : Project
    {
        /// <summary>The project's top folders: the folders of its root folder.</summary>
        public List<StoreFolder> Folders { get; set; } = new List<StoreFolder>();
        /// <summary>The root folder's permissions by user and its model items.</summary>
        public Dictionary<string, List<string>> Permissions { get; set; } = new Dictionary<string, List<string>>();
        public List<C4RModelItem> Items { get; set; } = new List<C4RModelItem>();

        internal StoreFolder Root { get { return new StoreFolder { Id = RootFolderUrn, Name = Name, Folders = Folders, Permissions = Permissions, Items = Items }; } }

        /// <summary>Every project has a root folder; one that the store doesn't name is named after the project.</summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void NameRootFolder(System.Runtime.Serialization.StreamingContext context) { RootFolderUrn = RootFolderUrn ?? "urn:" + Id + ":root"; }
    }

    public class StoreFolder : Folder
    {
        /// <summary>The permissions by user, such as "read" and "create".</summary>
        public Dictionary<string, List<string>> Permissions { get; set; } = new Dictionary<string, List<string>>();
        public List<StoreFolder> Folders { get; set; } = new List<StoreFolder>();
        public List<C4RModelItem> Items { get; set; } = new List<C4RModelItem>();
    }
}

namespace Autodesk.Revit.DB.Collaborate
{
    public partial class CloudResourceManager
    {
        private static readonly CloudResourceManager s_instance = new CloudResourceManager();

        public static CloudResourceManager GetInstance() { return s_instance; }

        public List<Hub> GetHubs(string region = null)
        {
            return CloudStore.Use(data => data.Hubs.Where(h => region == null || h.Region == region).Cast<Hub>().ToList());
        }

        public bool IsTeamHub(string hubId) { return CloudStore.Use(data => FindHub(data, hubId).IsTeam); }

        /// <summary>
        /// The region argument is ignored in this stub, so every project of the hub is returned.
        /// GetHubs above does filter by region.
        /// </summary>
        public List<Project> GetProjects(string hubId, string region = null)
        {
            return CloudStore.Use(data => FindHub(data, hubId).Projects.Cast<Project>().ToList());
        }

        public List<Folder> GetTopFolders(string hubId, string projectId)
        {
            return CloudStore.Use(data => FindProject(FindHub(data, hubId), projectId).Folders.Cast<Folder>().ToList());
        }

        public List<Folder> GetFolders(string projectId, Urn folderUrn)
        {
            return GetFolders(GetFolderContents(projectId, folderUrn, false), false);
        }

        /// <summary>A folder's subfolders and model items.</summary>
        public List<FolderContents> GetFolderContents(string projectId, Urn folderUrn, bool includeHidden)
        {
            // includeHidden is ignored in this stub. Every subfolder comes first, then every model
            // item, each in store order, with nothing left out as hidden.
            return CloudStore.Use(data =>
            {
                StoreFolder folder = FindFolder(data, projectId, folderUrn.ToString());
                return folder.Folders.Select(f => new FolderContents { Type = FolderContentsType.Folder, Folder = f })
                    .Concat(folder.Items.Select(i => new FolderContents { Type = FolderContentsType.File, Item = i })).ToList();
            });
        }

        public List<Folder> GetFolders(List<FolderContents> contents, bool sorted)
        {
            var folders = contents.Where(c => c.Type == FolderContentsType.Folder).Select(c => c.Folder);
            return (sorted ? folders.OrderBy(f => f.Name) : folders).ToList();
        }

        public List<Item> GetItems(List<FolderContents> contents, bool sorted)
        {
            var items = contents.Where(c => c.Type == FolderContentsType.File).Select(c => (Item)c.Item);
            return (sorted ? items.OrderBy(i => i.DisplayName) : items).ToList();
        }

        private static StoreHub FindHub(CloudData data, string hubId)
        {
            return data.Hubs.Find(h => h.Id == hubId) ?? throw new KeyNotFoundException("No hub " + hubId + ".");
        }

        private static StoreProject FindProject(StoreHub hub, string projectId)
        {
            return hub.Projects.Find(p => p.Id == projectId) ?? throw new KeyNotFoundException("No project " + projectId + ".");
        }

        /// <summary>Every model item in the folders of every hub project.</summary>
        internal static IEnumerable<C4RModelItem> AllItems(CloudData data)
        {
            return FoldersUnder(data.Hubs.SelectMany(h => h.Projects).Select(p => p.Root)).SelectMany(f => f.Items);
        }

        internal static StoreFolder FindFolder(CloudData data, string projectId, string folderUrn)
        {
            var project = data.Hubs.SelectMany(h => h.Projects).FirstOrDefault(p => p.Id == projectId) ?? throw new KeyNotFoundException("No project " + projectId + ".");
            return FoldersUnder(new[] { project.Root }).FirstOrDefault(f => f.Id == folderUrn) ?? throw new KeyNotFoundException("No folder " + folderUrn + ".");
        }

        /// <summary>The folders and all the folders within them, found as they are needed.</summary>
        private static IEnumerable<StoreFolder> FoldersUnder(IEnumerable<StoreFolder> tops)
        {
            var folders = new Stack<StoreFolder>(tops);
            while (folders.Count > 0)
            {
                StoreFolder folder = folders.Pop();
                folder.Folders.ForEach(folders.Push);
                yield return folder;
            }
        }
    }
}
