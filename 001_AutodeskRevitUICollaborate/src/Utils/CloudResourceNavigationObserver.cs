/*
 * Answers Revit's cloud-navigation requests for hubs, projects and folder contents. It queries the
 * CloudResourceManager and converts the results into CloudHub, CloudProject, CloudFolder and
 * CloudModel objects set on the event arguments. registerSingleton creates one instance, whose
 * constructor attaches the three handlers. For folder contents, contents and a read/create
 * permission check are fetched in parallel and then blocked on. Each handler journals the inner
 * exception's message, or the outer one if there is none, and rethrows.
 */
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Services;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ForgeDM;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Autodesk.Revit.UI.Collaborate.Utils
{
	public class CloudResourceNavigationObserver
	{
		private static CloudResourceNavigationObserver mSingleton;

		/// <summary>
		/// Repeat calls are ignored, so the handlers are attached only once.
		/// </summary>
		public static void registerSingleton(UIControlledApplication app)
		{
			if (mSingleton == null)
				mSingleton = new CloudResourceNavigationObserver(app);
		}

		private readonly ManagementServiceClient mClient;

		private CloudResourceNavigationObserver(UIControlledApplication app)
		{
			app.ControlledApplication.GetHubsRequested += handleGetHubsRequestedEvent;
			app.ControlledApplication.GetProjectsRequested += handleGetProjectsRequestedEvent;
			app.ControlledApplication.GetFolderContentsRequested += handleGetFolderContentsRequestedEvent;
			mClient = new ManagementServiceClient();
		}

		private CloudResourceManager GetCloudResourceManager()
		{
			return CollaborateDBApplication.CloudResourceManager;
		}

		private void populateFolderContents(GetFolderContentsRequestedEventArgs args, List<Folder> folders, List<Item> items)
		{
			if (folders != null)
			{
				List<CloudFolder> cloudFolders = new List<CloudFolder>();
				foreach (Folder folder in folders)
				{
					CloudFolder cloudFolder = new CloudFolder(folder.Id, folder.Name);
					cloudFolders.Add(cloudFolder);
				}
				args.SetFolders(cloudFolders);
			}

			if (items != null)
			{
				List<CloudModel> cloudModels = new List<CloudModel>();
				foreach (Item item in items)
				{
					// Only items with this extension type become CloudModels and the rest are
					// skipped. The cast below depends on this check.
					if (item.ExtensionType == "items:autodesk.bim360:C4RModel")
					{
						C4RModelItem c4rModelItem = (C4RModelItem) item;
						// Uses the tip version's name, falling back to DisplayName when there is
						// no tip version.
						CloudModel cloudModel = new CloudModel(c4rModelItem.Id, c4rModelItem.TipVersion?.Name ?? c4rModelItem.DisplayName, c4rModelItem.ModelGuid);
						cloudModels.Add(cloudModel);
					}
				}

				args.SetModels(cloudModels);
			}
		}

		private void populateFolderContents(GetFolderContentsRequestedEventArgs args)
		{
			Urn folderUrn = Urn.FromString(args.FolderId);

			CloudResourceManager crm = GetCloudResourceManager();

			Task<List<FolderContents>> folderContentsTask = crm.GetFolderContentsAsync(args.Region, args.ProjectId, folderUrn, false);
			// Team projects skip the permission request and are treated as readable.
			Task<bool> permissionTask = crm.IsTeamProject(args.ProjectId)
				? Task.FromResult(true)
				: crm.CheckFolderPermissionsAsync(args.Region, args.ProjectId, folderUrn, new [] { "read", "create" });
			// Blocks the event thread until both tasks finish. A failure in either is rethrown
			// here and reaches the calling handler's catch.
			Task.WhenAll(folderContentsTask, permissionTask).GetAwaiter().GetResult();

			if (folderContentsTask.Result != null)
			{
				// When the contents result is null, nothing is set on args.
				List<Folder> folders = crm.GetFolders(folderContentsTask.Result, true);

				List<Item> items;
				// Without read and create permission, subfolders are still listed but the model
				// list is empty.
				if (permissionTask.Result)
				{
					// obtain items if folder is accessible
					items = crm.GetItems(folderContentsTask.Result, true);

					// filter out non-original rvt models
					if (!crm.IsTeamProject(args.ProjectId))
						for (int i = items.Count - 1; i >= 0; i--)
						{
							// Walks backward so that RemoveAt does not shift indices still to be
							// visited.
							Item item = items[i];
							if (item is C4RModelItem c4RModelItem && !crm.IsModelItemOriginal(args.Region, c4RModelItem))
								items.RemoveAt(i);
						}
				}
				else
					items = new List<Item>();

				populateFolderContents(args, folders, items);
			}
		}

		private void handleGetHubsRequestedEvent(object sender, GetHubsRequestedEventArgs args)
		{
			try
			{
				List<Hub> cloudHubs = GetCloudResourceManager().GetHubs(null);
				if (cloudHubs != null)
				{
					List<CloudHub> hubs = new List<CloudHub>();
					foreach (Hub cloudHub in cloudHubs)
					{
						CloudHub ch = new CloudHub(cloudHub.Id, cloudHub.Name, cloudHub.Region);
						hubs.Add(ch);
					}
					args.SetHubs(hubs);
				}

			}
			catch (Exception e)
			{
				// The inner exception's message is preferred, so a wrapped failure, such as one
				// from a task, journals its underlying cause.
				CollaborateUtils.JournalCollaborationStatus(
					"CloudResourceNavigationObserver.handleGetHubsRequestedEvent", e.InnerException?.Message ?? e.Message);
				throw;
			}
		}

		private void handleGetProjectsRequestedEvent(object sender, GetProjectsRequestedEventArgs args)
		{
			try
			{
				List<Project> cloudProjects = GetCloudResourceManager().GetProjects(args.HubId, args.Region);
				if (cloudProjects != null)
				{
					List<CloudProject> projects = new List<CloudProject>();
					foreach (Project cloudProject in cloudProjects)
					{
						CloudProject cp = new CloudProject(cloudProject.Id, cloudProject.Name, cloudProject.Guid);
						projects.Add(cp);
					}
					args.SetProjects(projects);
				}
			}
			catch (Exception e)
			{
				CollaborateUtils.JournalCollaborationStatus(
					"CloudResourceNavigationObserver.handleGetProjectsRequestedEvent", e.InnerException?.Message ?? e.Message);
				throw;
			}
		}

		private void handleGetFolderContentsRequestedEvent(object sender, GetFolderContentsRequestedEventArgs args)
		{
			try
			{
				// if folderId is null or empty then return top folders
				if (string.IsNullOrEmpty(args.FolderId))
				{
					CloudResourceManager crm = GetCloudResourceManager();
					List<Folder> topFolders = crm.GetTopFolders(args.HubId, args.Region, args.ProjectId, false);
					// A null result leaves args without folders or models.
					if (topFolders != null)
					{
						// if hub is team hub set the single top folder id and populate folder contents
						if (crm.IsTeamHub(args.HubId))
						{
							// Single() throws unless the team hub has exactly one top folder.
							// Assigning FolderId first is required because populateFolderContents
							// reads it from args.
							args.FolderId = topFolders.Single().Id;
							populateFolderContents(args);
						}
						else
							populateFolderContents(args, topFolders, null);
					}
				}
				else
				{
					populateFolderContents(args);
				}
			}
			catch (Exception e)
			{
				CollaborateUtils.JournalCollaborationStatus(
					"CloudResourceNavigationObserver.handleGetFolderContentsRequestedEvent", e.InnerException?.Message ?? e.Message);
				throw;
			}
		}
	}
}
