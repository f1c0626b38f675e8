/*
 * Exercises the collaborate browser add-in through its page script object, reading from a
 * file-backed store and cloud feature flags. Each test gets a fresh fixture: the constructor picks
 * the data file, logs a user in, starts the flags application and then the browser application on
 * one host, and sets the browser's static host application by reflection. Dispose shuts both down
 * in reverse order and clears publish results held by the page singleton. Helpers switch the
 * ForgeDm flag and read the Tower project's packed id once that flag is on. Publish results arrive
 * in the background, so tests poll for them with a bounded retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.CollaborateBrowser;
using Autodesk.Revit.UI.CollaborateBrowser.Services;
using Newtonsoft.Json.Linq;
using SkyscraperClientHost;
using Stubs.Cloud;
using Xunit;

namespace Tests
{
    public class CollaborateBrowserTests : IDisposable
    {
        /// <summary>
        /// Ids that address the store's Tower project and, below it, its Core, Site and Old models,
        /// as the calls in the tests pass them.
        /// </summary>
        private const string Tower = "aaaaaaaa-0000-0000-0000-000000000001";
        private const string Core = "bbbbbbbb-0000-0000-0000-000000000001";
        private const string Site = "bbbbbbbb-0000-0000-0000-000000000002";
        private const string Old = "bbbbbbbb-0000-0000-0000-000000000004";
        private readonly Application m_session = new Application();
        private readonly UIControlledApplication m_host;
        private readonly SkyscraperClientHostApplication m_flags = new SkyscraperClientHostApplication();
        private readonly CollaborateBrowserApplication m_browser = new CollaborateBrowserApplication();
        /// <summary>
        /// The page object comes from a singleton, so state such as unread publish results outlives
        /// one test instance unless Dispose clears it.
        /// </summary>
        private readonly ScriptHelper m_page = ScriptHelper.GetInstance();

        public CollaborateBrowserTests()
        {
            // The data file is chosen before anyone logs in or any add-in starts, so every later
            // call reads from that file.
            Store.UseFile("browser.json");
            ManageSSO.LogIn("alice");
            m_host = new UIControlledApplication(m_session);
            // Both applications start on the same controlled host; a failed startup stops the test
            // here rather than in a later, less clear assertion.
            Assert.Equal(Result.Succeeded, m_flags.OnStartup(m_host));
            Assert.Equal(Result.Succeeded, m_browser.OnStartup(m_host));
            // The command remembers the host application before the page can call in.
            typeof(CollaborateBrowserApplication).GetField("sApp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, m_session);
        }

        public void Dispose()
        {
            // Shutdown runs in reverse of startup order.
            m_browser.OnShutdown(m_host);
            m_flags.OnShutdown(m_host);
            // The page is shared by all tests, so a publish result nobody polled would otherwise
            // show up in the next test.
            m_page.clearPublishedModelStatus();
        }

        private static void ForgeDm(bool on)
        {
            // Sets the ForgeDm flag under the prd key in the cloud data; with it on, getProjects
            // and getProjectModelData switch from the classic store to B-hub data.
            CloudStore.Use(data => data.FeatureFlags["urn:adsk.skyscraper.prd"][CollaborateHelper.ForgeDmFeature] = on, changes: true);
        }

        private string ForgeDmTowerId()
        {
            ForgeDm(true);
            // With the flag on, a project's Id is a packed JSON string rather than a GUID, so it
            // is read from getProjects instead of using the Tower constant.
            return (string)JArray.Parse(m_page.getProjects()).Single(p => (string)p["Name"] == "Tower")["Id"];
        }

        [Fact]
        public void BrowserCommandIsEnabledWithoutADocumentOrForACloudModel()
        {
            // Expected availability: enabled with no active document, disabled for a local
            // document, enabled again once the document is in the cloud.
            AddInCommandBinding binding = m_host.Bindings["ID_COLLABORATE_BROWSER"].Single();
            var ui = new UIApplication(m_session);
            Assert.True(binding.RaiseCanExecute(ui));
            ui.ActiveUIDocument = new UIDocument(new Document());
            Assert.False(binding.RaiseCanExecute(ui));
            ui.ActiveUIDocument = new UIDocument(new Document { IsModelInCloud = true });
            Assert.True(binding.RaiseCanExecute(ui));
        }

        [Fact]
        public void ShutdownRemovesTheLogoutObserver()
        {
            // The observer is added first so the assertion proves shutdown removes it, not just
            // that it was never there.
            AdWebServicesBase.GetInstance().AddObserver(LogoutObserver.GetInstance());
            m_browser.OnShutdown(m_host);
            Assert.DoesNotContain(LogoutObserver.GetInstance(), AdWebServicesBase.GetInstance().Observers);
        }

        [Fact]
        public void ClassicProjectsCarryTheirHubAndPageUrl()
        {
            var projects = JArray.Parse(m_page.getProjects());
            Assert.Equal(new[] { "Tower", "Depot" }, projects.Select(p => (string)p["Name"]));
            // A classic project has Type A360 and its GUID as Id, and its page URL is built from
            // hub and project ids: hub a.hub1 and project ext-1 give
            // .../hubs/a.hub1/projects/ext-1.
            Assert.Equal(new[] { "A360", Tower, "a.hub1", "ext-1", "https://hub.invalid/g/hubs/a.hub1/projects/ext-1" },
                new[] { "Type", "Id", "HubId", "ProjectId", "ProjectUrl" }.Select(k => (string)projects[0][k]));
            Assert.Equal(4, JArray.Parse(m_page.getProjectModelData(Tower)).Count);
        }

        [Fact]
        public void ForgeDmProjectsComeFromBHubsWithAPackedId()
        {
            // With the flag off the classic list has two projects; once it is on, the list comes
            // from the B hubs, one project per hub in this data.
            Assert.Equal(2, JArray.Parse(m_page.getProjects()).Count);
            ForgeDm(true);
            var projects = JArray.Parse(m_page.getProjects());
            Assert.Equal(new[] { "b.hub1", "b.team" }, projects.Select(p => (string)p["HubId"]));
            var project = projects[0];
            Assert.Equal(new[] { "ForgeDm", "b.hub1", "b.proj1", "https://docs.invalid/b.proj1" },
                new[] { "Type", "HubId", "ProjectId", "ProjectUrl" }.Select(k => (string)project[k]));
            // The packed Id is a JSON object string holding HubId and ProjectId, so the page can
            // pass it back as the project argument of later calls.
            Assert.Equal(new JObject { ["HubId"] = "b.hub1", ["ProjectId"] = "b.proj1" }, JObject.Parse((string)project["Id"]));
        }

        [Fact]
        public void ForgeDmModelsAreFilteredByLineageAccessAndProduct()
        {
            string tower = ForgeDmTowerId();
            // The lambda queries again on each call, so changes to the user and product take
            // effect, and it sorts the names so listing order doesn't matter.
            Func<IEnumerable<string>> names = () => JArray.Parse(m_page.getProjectModelData(tower)).Select(m => (string)m["Name"]).OrderBy(n => n);
            // The copy's lineage differs, Site is single-user without cloud-model access, Lost can't be fetched.
            Assert.Equal(new[] { "Core.rvt", "Old.rvt" }, names());
            // With bob logged in, the single-user Site model is listed as well.
            ManageSSO.LogIn("bob");
            Assert.Equal(new[] { "Core.rvt", "Old.rvt", "Site.rvt" }, names());
            // With the LT product only the single-user model remains; the multi-user Core and Old
            // drop out.
            m_session.Product = ProductType.LT;
            Assert.Equal(new[] { "Site.rvt" }, names());
            var site = JArray.Parse(m_page.getProjectModelData(tower)).Single();
            // Though queried with the packed id, the model reports its own GUID as Id and the
            // Tower GUID as ProjectId.
            Assert.Equal(new[] { Site, Tower, "singleuser" }, new[] { (string)site["Id"], (string)site["ProjectId"], (string)site["ModelType"] });
        }

        [Fact]
        public void ModelEditsReachTheStoreInBothModes()
        {
            // In classic mode, rename, relinquish and delete go to the store; the relinquish user
            // list is comma-separated, so "a,b" gives two users.
            Assert.Equal("Core A", (string)JObject.Parse(m_page.renameModel(Tower, Core, "Core A"))["Name"]);
            Assert.Equal(new[] { "a", "b" }, JObject.Parse(m_page.relinquishElements(Tower, Core, "a,b", ""))["Users"].Select(u => (string)u));
            m_page.deleteModel(Tower, Core);
            // Deleting is soft: the model stays readable with DeletedBy set to the logged-in user
            // until recoverModel clears it.
            Assert.Equal("alice", (string)JObject.Parse(m_page.getModel(Tower, Core, null, null))["DeletedBy"]);
            m_page.recoverModel(Tower, Core);
            ForgeDm(true);
            // In ForgeDm mode getModel returns the name and model type passed in, and DeletedBy is
            // null after the recovery above.
            var model = JObject.Parse(m_page.getModel(Tower, Core, "Shown", "multiuser"));
            Assert.Equal(new object[] { "Shown", "multiuser", null }, new object[] { (string)model["Name"], (string)model["ModelType"], (string)model["DeletedBy"] });
            // An empty user list with the multiuser type releases every user, and the stored user
            // list of the first project's first model ends up empty too.
            Assert.Empty(JObject.Parse(m_page.relinquishElements(Tower, Core, "", "multiuser"))["Users"]);
            Assert.Empty(Store.Read().Projects[0].Models[0].Users);
            // The earlier rename shows in the ForgeDm listing with the .rvt extension added.
            Assert.Contains(JArray.Parse(m_page.getProjectModelData(ForgeDmTowerId())), m => (string)m["Name"] == "Core A.rvt");
        }

        [Fact]
        public void VersionsArePagedAndRestoredAsANewVersion()
        {
            // Core starts with two versions; this page holds one entry, version 2, while Total
            // still counts both.
            var page = JObject.Parse(m_page.getModelVersions(Tower, Core, 1, 0, 1));
            Assert.Equal(new[] { 2, 2 }, new[] { (int)page["Total"], (int)page["Versions"][0]["Version"] });
            // Restoring version 1 adds a version 3 instead of rewriting history, attributed to the
            // logged-in user and commented with the source version.
            m_page.restoreToModelVersion(Tower, Core, 1);
            var restored = JObject.Parse(m_page.getModelVersions(Tower, Core, 0, 2, 5))["Versions"].Single();
            Assert.Equal(new object[] { 3, "alice", "Restored from version 1" }, new object[] { (int)restored["Version"], (string)restored["User"], (string)restored["Comment"] });
        }

        private string PollPublishStatus(string modelId)
        {
            // Bounded wait of 100 tries at 50 ms each, about five seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                string status = m_page.getPublishModelStatus(modelId);
                // A null means no result yet; a result is handed out once and then consumed.
                if (status != null)
                {
                    return status;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        [Fact]
        public void PublishResultsArePolledOnceByModelIdAndErrorsRethrownOnce()
        {
            // The reply is a JSON array of model names; at first only Core needs publishing.
            Assert.Equal("[\"Core\"]", m_page.getModelsNeedingPublish(Tower));
            m_page.publishModelLatestVersion(Tower, Core);
            var status = JObject.Parse(PollPublishStatus(Core));
            Assert.Equal(new object[] { "Published", 2, "alice" }, new object[] { (string)status["Status"], (int)status["Version"], (string)status["Publisher"] });
            // A result is read only once, so the next poll sees null.
            Assert.Null(m_page.getPublishModelStatus(Core));
            Assert.Equal("[]", m_page.getModelsNeedingPublish(Tower));
            Assert.Equal("Published", (string)JArray.Parse(m_page.getAllModelsPublishInfo(Tower))[0]["Status"]);
            // Asking for an older version's publish info also reports through the same poll, here
            // NotPublished for version 1.
            m_page.getModelVersionPublishInfo(Tower, Core, 1);
            Assert.Equal("NotPublished", (string)JObject.Parse(PollPublishStatus(Core))["Status"]);

            // Publishing Old fails in the background; the failure comes out of a later poll as an
            // exception, so this loop records exceptions instead of values.
            m_page.publishModelLatestVersion(Tower, Old);
            Exception error = null;
            for (int i = 0; i < 100 && error == null; i++)
            {
                error = Record.Exception(() => m_page.getPublishModelStatus(Old));
                Thread.Sleep(50);
            }
            Assert.IsType<InvalidOperationException>(error);
            // The error is thrown once, after which the status for Old is cleared.
            Assert.Null(m_page.getPublishModelStatus(Old));
        }

        [Fact]
        public void ProjectsNeedingUpgradeAreUpgradedOnce()
        {
            Assert.Equal("Depot", (string)JArray.Parse(m_page.getUpgradeProjects()).Single()["Name"]);
            // The id passed is the one listed for Depot by the upgrade query; the upgraded project
            // reports Version 2 and then drops out of that list.
            Assert.Equal(2, (int)JObject.Parse(m_page.upgradeProject("aaaaaaaa-0000-0000-0000-000000000002"))["Version"]);
            Assert.Empty(JArray.Parse(m_page.getUpgradeProjects()));
        }

        [Fact]
        public void AccessFlagsAndTranslationsFollowTheUserAndLanguage()
        {
            // alice has access and sees page.flag; an unlisted flag reads false here.
            Assert.True(m_page.checkAccess());
            Assert.True(m_page.checkFeatureFlag("page.flag", false));
            Assert.False(m_page.checkFeatureFlag("unlisted", false));
            // Translations load for the language set on the page.
            m_page.CurrentLanguage = "en-US";
            Assert.Equal("Projects", (string)JObject.Parse(m_page.loadTranslations())["Projects"]);
            // Access follows the current user: carol is refused.
            ManageSSO.LogIn("carol");
            Assert.False(m_page.checkAccess());
        }

        [Fact]
        public void TaskQueueRunsAtMostMaxAndHandsBackFaultedTasks()
        {
            // running counts tasks in flight; most keeps the peak seen as each task starts.
            int running = 0, most = 0;
            var gates = Enumerable.Range(0, 5).Select(i => new TaskCompletionSource<int>()).ToArray();
            // Queue limited to two at once; each task waits on its own gate, so the test decides
            // when and in what order tasks finish.
            var queue = ParallelTaskQueue.Create(2, new ParallelTaskQueue<int, Task<int>>.CreateTaskCallback((i, token) =>
            {
                most = Math.Max(most, Interlocked.Increment(ref running));
                // ExecuteSynchronously runs the decrement inside SetResult, before the queue can
                // start the next item, so a late decrement can't inflate the peak.
                return gates[i].Task.ContinueWith(t => { Interlocked.Decrement(ref running); return t.Result; }, TaskContinuationOptions.ExecuteSynchronously);
            }));
            for (int i = 0; i < 5; i++)
            {
                // Five items go in but only two may run; the rest wait for a free slot.
                queue.Enqueue(i);
            }
            // Finishing item 1 first shows Dequeue hands items back in completion order, not
            // enqueue order.
            gates[1].SetResult(1);
            Assert.Equal(1, queue.Dequeue().Result.Item1);
            // A fault doesn't throw from Dequeue; the item comes back paired with its faulted
            // task.
            gates[0].SetException(new InvalidOperationException());
            var faulted = queue.Dequeue().Result;
            Assert.True(faulted.Item1 == 0 && faulted.Item2.IsFaulted);
            // The rest finish in reverse order; results are sorted before comparing, so only which
            // values came back matters.
            foreach (int i in new[] { 4, 3, 2 })
            {
                gates[i].SetResult(i);
            }
            var rest = new List<int>();
            while (!queue.IsEmpty)
            {
                rest.Add(queue.Dequeue().Result.Item2.Result);
            }
            Assert.Equal(new[] { 2, 3, 4 }, rest.OrderBy(i => i));
            // The peak reached exactly the limit of two.
            Assert.Equal(2, most);
        }
    }
}
