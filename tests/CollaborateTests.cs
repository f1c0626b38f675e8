/*
 * Drives the collaborate add-in through a host session object that captures dialogs and events as
 * console text and answers prompts from scripted input. Each test starts the add-in on its own
 * session after choosing the data file, logging a user in, clearing the browsing observer
 * singleton and two environment switches, and then runs one idle cycle. Dispose shuts the add-in
 * down and clears the activity indicator and sync eventing, so their static state doesn't reach
 * the next test. Tests open documents, press ribbon commands or raise host events by name, then
 * check the resulting document state, stored data and the captured output lines in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using A360ExternalResources;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.CloudWorksharing.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ForgeDM;
using Autodesk.Revit.DocumentExtensions.Eventing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.Revit.UI.Collaborate.Commands;
using Autodesk.Revit.UI.Collaborate.ExternalEvents;
using Autodesk.Revit.UI.Collaborate.Notification;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI.Collaborate.Worksharing;
using Autodesk.Revit.UI.Collaborate.WorksharingActivities;
using SkyscraperClientHost;
using Xunit;

namespace Tests
{
    public class CollaborateTests : IDisposable
    {
        /// <summary>
        /// Urn of the Core cloud model; events delivered with it match the document built by
        /// Cloud().
        /// </summary>
        private const string CoreUrn = "urn:adsk.wipprod:fs.file:vf.core";
        private readonly HostSession m_host = new HostSession();
        private readonly CollaborateApplication m_addIn = new CollaborateApplication();

        public CollaborateTests()
        {
            Store.UseFile("browser.json");
            ManageSSO.LogIn("alice");
            // The browsing observer is a singleton of the host session; each test has its own session.
            typeof(CloudResourceNavigationObserver).GetField("mSingleton", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Clears switches that tests set, so a leftover UPDATE_STATUS can't fail startup and a
            // leftover ribbon setting can't disable the commands.
            Environment.SetEnvironmentVariable("UPDATE_STATUS", null);
            Environment.SetEnvironmentVariable("COLLABORATION_IN_RIBBON", null);
            Assert.Equal(Result.Succeeded, m_addIn.OnStartup(m_host.Controlled));
            // One idle cycle first, so anything the add-in queued for idle time during startup has
            // run before a test begins.
            m_host.Idle();
        }

        public void Dispose()
        {
            m_addIn.OnShutdown(m_host.Controlled);
            WorksharingActivityIndicator.Cleanup();
            // Eventing cleanup runs inside Console so anything it writes is captured rather than
            // mixed into the test output.
            HostSession.Console("", () => CloudWorksharingServices.DocumentEventingProvidersFactory.CleanupSycnWithCentralEventing_Temp());
        }

        private static Document Cloud()
        {
            // A document as opened from the cloud cache: a workshared local copy of a cloud model,
            // with the model and project GUIDs and the urn the eventing service matches on.
            return new Document
            {
                Title = "Core", PathName = "/cache/Core.rvt", IsWorkshared = true, IsLocalModel = true, IsModelInCloud = true,
                CloudModelGUID = new Guid("bbbbbbbb-0000-0000-0000-000000000001"), WorksharingProjectGUID = new Guid("aaaaaaaa-0000-0000-0000-000000000001"),
                CloudModelUrn = CoreUrn
            };
        }

        [Fact]
        public void StartupBindsTheCommandsAndSetsUpMonitoringUnlessAnUpdateIsRequired()
        {
            // Startup binds exactly these two commands and turns cloud collaboration on; ID_TEAM
            // is bound only when KEEP_TEAM_BUTTON is set, as the next case checks.
            Assert.Equal(new[] { "ID_COLLABORATE", "ID_COLLABORATE_360" }, m_host.Controlled.Bindings.Keys.OrderBy(k => k));
            Assert.True(DebugModeInterface.CloudCollaborationEnabled);
            Assert.NotNull(WorksharingActivityIndicator.GetInstance());
            Assert.Contains(WorksharingActivityIndicator.GetInstance(), AdWebServicesBase.GetInstance().Observers);

            var team = new HostSession();
            // The variable is cleared right after registering so it can't leak into other tests.
            Environment.SetEnvironmentVariable("KEEP_TEAM_BUTTON", "1");
            new CollaborateApplication().RegisterRevitCommandHandlers(team.Controlled);
            Environment.SetEnvironmentVariable("KEEP_TEAM_BUTTON", null);
            Assert.Contains("ID_TEAM", team.Controlled.Bindings.Keys);

            var outdated = new HostSession();
            // UpdateRequired makes startup fail before any command is bound.
            Environment.SetEnvironmentVariable("UPDATE_STATUS", "UpdateRequired");
            Assert.Equal(Result.Failed, new CollaborateApplication().OnStartup(outdated.Controlled));
            Assert.Empty(outdated.Controlled.Bindings);
        }

        [Fact]
        public void RibbonCommandsFollowTheDocumentAndTheRibbonSetting()
        {
            // Two-part code: C when the plain collaborate command can run, C360 when the cloud one
            // can, and - for each that can't.
            Func<string> state = () => (m_host.CanExecute("ID_COLLABORATE") ? "C" : "-") + (m_host.CanExecute("ID_COLLABORATE_360") ? "C360" : "-");
            Assert.Equal("--", state());
            // With no document open, the cloud enable command can't run either.
            Assert.False(new EnableCloudCollaborationCommand(m_host.UI).CanExecute(null));
            // A plain local file allows only plain collaboration; a workshared central file below
            // allows only the cloud command; a read-only workshared file and a cloud model allow
            // neither.
            m_host.Open(new Document());
            Assert.Equal("C-", state());
            m_host.Open(new Document { IsWorkshared = true, IsCentralModel = true, PathName = "/p/Office.rvt" });
            Assert.Equal("-C360", state());
            m_host.Open(new Document { IsWorkshared = true, IsReadOnly = true });
            Assert.Equal("--", state());
            m_host.Open(Cloud());
            Assert.Equal("--", state());
            m_host.Open(new Document());
            // With the ribbon setting at 0, both commands are off even for a plain local document.
            Environment.SetEnvironmentVariable("COLLABORATION_IN_RIBBON", "0");
            Assert.Equal("--", state());
        }

        [Fact]
        public void SaveBeforeCollaboratingSavesAsSynchronizesSavesOrStops()
        {
            // A modified central model, so the cloud command first offers to save it.
            Document server = m_host.Open(new Document { Title = "Office", PathName = "/p/Office.rvt", IsWorkshared = true, IsCentralModel = true, IsModified = true });
            // Answer 2 declines: the model stays modified and the licence check is never reached.
            string declined = m_host.Press("ID_COLLABORATE_360", "2\n");
            Assert.True(server.IsModified);
            Assert.DoesNotContain("licence service", declined);
            // Answer 1 on a central model synchronizes with central, which clears the modified
            // flag.
            Assert.Contains("synchronized with central: Office", m_host.Press("ID_COLLABORATE_360", "1\nOk\n"));
            Assert.False(server.IsModified);

            // A model that is not central is saved in place instead.
            server.IsCentralModel = false;
            server.IsModified = true;
            Assert.Contains("saved: /p/Office.rvt", m_host.Press("ID_COLLABORATE_360", "1\nOk\n"));

            // With an empty path, the model is saved as the path typed at the next prompt.
            server.PathName = "";
            Assert.Contains("saved as: /p/New.rvt", m_host.Press("ID_COLLABORATE_360", "1\n/p/New.rvt\nOk\n"));

            // A read-only model can't be saved; the read-only message is shown and the command
            // stops before the licence check.
            server.IsModified = true;
            server.IsReadOnly = true;
            string failed = m_host.Press("ID_COLLABORATE_360", "1\nOk\n");
            Assert.Contains(CollaborateUIRes.ModelFileIsReadonlyMessage, failed);
            Assert.DoesNotContain("licence service", failed);
        }

        [Fact]
        public void CloudCollaborationStopsAtTheRefusedEntitlement()
        {
            // A workshared model that is neither central nor marked modified goes straight to the
            // licence check, which refuses here.
            m_host.Open(new Document { PathName = "/p/Office.rvt", IsWorkshared = true });
            string output = m_host.Press("ID_COLLABORATE_360", "Ok\n");
            Assert.Contains("licence service: no entitlement", output);
            Assert.Contains("dialog: No Access to Cloud Collaboration", output);
            // The refusal leaves the user without the entitlement afterwards.
            Assert.False(EntitlementUtils.HasSkyscraperEntitlement());
        }

        [Fact]
        public void ModelNamesAreValidatedAgainstTheProjectOrTheFolder()
        {
            var command = new EnableCloudCollaborationCommand(m_host.UI);
            // The private validator is invoked by reflection; the adjusted name is written back
            // into the argument array, so it is read from args[0].
            MethodInfo validate = typeof(EnableCloudCollaborationCommand).GetMethod("AdjustAndValidateModelName", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, IProject, string> check = (name, project) =>
            {
                object[] args = { name, project };
                // When validation fails args[0] becomes null, and the first captured line, the
                // dialog shown, is returned with a rejected prefix instead.
                string shown = HostSession.Console("", () => args[0] = (bool)validate.Invoke(command, args) ? args[0] : null);
                return args[0] as string ?? "rejected: " + shown.Split('\n')[0];
            };
            IProject tower = CollaborateUtils.GetCloudProjects(null).First();
            // The .RVT extension is stripped regardless of case.
            Assert.Equal("Annex", check("Annex.RVT", tower));
            // The duplicate check ignores case: core.rvt clashes with the existing Core model.
            Assert.Equal("rejected: dialog: " + CollaborateUIRes.ModelNameDuplicatedTitle, check("core.rvt", tower));
            // A slash makes the name invalid.
            Assert.Equal("rejected: dialog: " + CollaborateUIRes.InvalidModelNameTitle, check("a/b", tower));
            // A project whose ForgeDm service names a folder: names are then checked against that
            // folder's contents.
            var folder = new IProject
            {
                Name = "Tower",
                ExternalServices = new List<IExternalService> { new IExternalService { Id = "b.proj1", Name = "ForgeDm", Data = new Dictionary<string, object> { { "folderId", "urn:f1" } } } }
            };
            // Site exists in that folder, so it is a duplicate even without an extension.
            Assert.Equal("rejected: dialog: " + CollaborateUIRes.ModelNameDuplicatedTitle, check("Site", folder));
            Assert.Equal("Annex", check("Annex", folder));
        }

        [Fact]
        public void CloudSharingBehindTheLicenceCheckUploadsTheModelAndSavesItsLocalCopy()
        {
            // A request naming ForgeDm project b.proj1 in hub b.hub1; adding it resolves to the
            // existing Tower project instead of creating another.
            var request = new IProject
            {
                Name = "Tower",
                ExternalServices = new List<IExternalService> { new IExternalService { Id = "b.proj1", Name = "ForgeDm", Data = new Dictionary<string, object> { { "hubId", "b.hub1" } } } }
            };
            IProject chosen = CollaborateUtils.AddCloudProject(request);
            Assert.Equal(new Guid("aaaaaaaa-0000-0000-0000-000000000001"), chosen.Id);
            Assert.Equal(chosen.Id, ManagementClientWrapper.AddProjectAsync(chosen).Result.Id);
            // The store still holds a single Tower project.
            Assert.Single(Store.Read().Projects, p => p.Name == "Tower");
            string root = CloudResourceManager.GetInstance().GetProjects("b.hub1").Single().RootFolderUrn;
            // The user lacks create permission on the project's root folder; the save below names
            // folder urn:f1 instead.
            Assert.False(CloudResourceManager.GetInstance().CheckFolderPermissionsAsync("b.proj1", Urn.FromString(root), new[] { "create" }).Result);

            request.Id = chosen.Id;
            ((Dictionary<string, object>)request.ExternalServices.Single().Data).Add("folderId", "urn:f1");
            Document document = m_host.Open(new Document { Title = "Annex", PathName = "/p/Annex.rvt" });
            var saves = new List<string>();
            // Both handlers log in order, so the check can show the cloud save happens before the
            // local one.
            m_host.App.DocumentSavingAs += (sender, args) => saves.Add("saving " + (args.IsSavingAsMasterFile ? "cloud" : "local"));
            m_host.App.DocumentSavedAs += (sender, args) => saves.Add("saved " + (args.IsSavingAsMasterFile ? "cloud " + args.Document.CloudModelGUID : "local " + args.Status));
            HostSession.Console("", () =>
            {
                // Enabling worksharing and saving run inside Console so any dialogs are captured.
                CollaborateUtils.EnableWorkshareForCloud(document, "Annex", request);
                CollaborateUtils.SaveToCloud(document, "Annex", request);
            });
            Guid model = Store.Read().Projects.Single(p => p.Id == chosen.Id).Models.Single(m => m.Name == "Annex").Id;
            // Expected order: the cloud save, reported with the new model's GUID, then the local
            // save of its copy.
            Assert.Equal(new[] { "saving cloud", "saved cloud " + model, "saving local", "saved local Succeeded" }, saves);
            Assert.Contains(CloudResourceManager.GetInstance().GetFolderContents("b.proj1", Urn.FromString("urn:f1"), false), c => c.Item?.ModelGuid == model);
            // Afterwards the document is the local copy of a cloud model, its path ending in the
            // model GUID.
            Assert.True(document.IsModelInCloud && document.IsLocalModel && document.PathName.EndsWith(model + ".rvt"));

            // A step raised again while pending runs once, with the latest parameters.
            var ran = new List<object>();
            // A fresh manager whose handler records the parameters current at the moment it runs.
            var steps = new ExternalEventMgr();
            steps.CreateEventHandler(ExternalEventTaskType.SaveProjectToA360, new Step(() => ran.Add(steps.GetParameters(ExternalEventTaskType.SaveProjectToA360)[0])));
            steps.Raise(ExternalEventTaskType.SaveProjectToA360, new object[] { "first" });
            // Raising again while the first is still pending is Accepted and replaces the stored
            // parameters.
            Assert.Equal(ExternalEventRequest.Accepted, steps.Raise(ExternalEventTaskType.SaveProjectToA360, new object[] { "second" }));
            // One idle cycle runs the pending step just once.
            m_host.Idle();
            Assert.Equal(new object[] { "second" }, ran);
        }

        /// <summary>
        /// Minimal handler that runs the given callback when its event fires.
        /// </summary>
        private class Step : IExternalEventHandler
        {
            private readonly Action m_run;
            public Step(Action run) { m_run = run; }
            public void Execute(UIApplication app) { m_run(); }
            public string GetName() { return "step"; }
        }

        [Fact]
        public void ServerCollaborationWorksharesTheActiveDocument()
        {
            Document document = m_host.Open(new Document { PathName = "/p/House.rvt" });
            // Server collaboration turns the active plain document into a workshared central
            // model.
            new EnableEnterpriseCollaborationCommand(m_host.UI).Execute(null);
            Assert.True(document.IsWorkshared && document.IsCentralModel);
        }

        [Fact]
        public void IncompatibleLocalFilesGetTheChoiceOfTheirDialog()
        {
            // Raises the incompatible-local event with a scripted answer, then returns the dialog
            // title and the choice the handler wrote into the args.
            Func<IncompatibleOperation, IncompatibleOperationReason, string, string> choose = (operation, reason, answer) =>
            {
                var args = new CloudSharedLocalIncompatibleEventArgs(operation, reason, "Core");
                string shown = HostSession.Console(answer + "\n", () => m_host.App.Raise("CloudSharedLocalIncompatibleHandler", m_host.App, args));
                return shown.Split('\n')[0] + " -> " + args.OperationChoice;
            };
            // The title follows the operation, not the reason: on open, 1 relinquishes and 2
            // restores; on close, 1 saves and relinquishes; Cancel on close or Close on a team
            // operation gives Cancel.
            Assert.Equal("dialog: Open Cloud Model -> CloseAndRelinquish", choose(IncompatibleOperation.RelinquishModelOnOpen, IncompatibleOperationReason.LocalIncompatible, "1"));
            Assert.Equal("dialog: Open Cloud Model -> CloseAndRestore", choose(IncompatibleOperation.RelinquishModelOnOpen, IncompatibleOperationReason.LocalIncompleteOperation, "2"));
            Assert.Equal("dialog: Close Cloud Model -> SaveAndRelinquish", choose(IncompatibleOperation.RelinquishModelOnClose, IncompatibleOperationReason.LocalIncompleteOperation, "1"));
            Assert.Equal("dialog: Close Cloud Model -> Cancel", choose(IncompatibleOperation.RelinquishModelOnClose, IncompatibleOperationReason.LocalIncompatible, "Cancel"));
            Assert.Equal("dialog: Cloud Model -> Cancel", choose(IncompatibleOperation.TeamOperationAtOpen, IncompatibleOperationReason.LocalIncompatible, "Close"));
        }

        [Fact]
        public void ViewActivationRegistersTheResourceServersThatReportErrors()
        {
            ExternalService resources = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);
            ExternalService ui = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceUIService);
            // Opening a non-cloud document registers neither the resource server nor any UI
            // server.
            m_host.Open(new Document());
            Assert.False(resources.IsRegisteredServerId(A360ResourceServer.ServerId) || ui.Servers.Any());
            // Opening a cloud document registers the resource server and exactly one UI server.
            m_host.Open(Cloud());
            var server = (A360ResourceServer)resources.GetServer(A360ResourceServer.ServerId);
            var uiServer = ui.Servers.OfType<IExternalResourceUIServer>().Single();
            // An exception recorded on the resource server is shown by the UI server when load
            // results are handled.
            server.ReportException(new System.Net.WebException("lost"));
            string shown = HostSession.Console("Ok\n", () => uiServer.HandleLoadResourceResults(m_host.UI.ActiveUIDocument.Document, new List<ExternalResourceLoadData>()));
            Assert.Contains(CollaborateUIRes.NoConnection.Split('\n')[0], shown);
            // Handling the results drains the recorded exceptions.
            Assert.Empty(server.GetAndClearAllExceptions());
            // An unrelated exception isn't processed; a cancellation wrapped in an
            // AggregateException is.
            Assert.False(ExceptionUtils.CommonExceptionProcessed(new ArgumentException("other"), false));
            Assert.True(ExceptionUtils.CommonExceptionProcessed(new AggregateException(new Autodesk.Revit.Exceptions.OperationCanceledException("no")), true));
        }

        [Fact]
        public void OtherUsersSyncsShowTheIndicatorAndOwnSyncsAreReported()
        {
            // The flags application runs for this test only and is shut down in finally even if an
            // assertion fails.
            var flags = new SkyscraperClientHostApplication();
            Assert.Equal(Result.Succeeded, flags.OnStartup(m_host.Controlled));
            try
            {
                Document core = m_host.Open(Cloud());
                // The whole sequence runs in one capture so the output lines can be compared in
                // order.
                string output = HostSession.Console("", () =>
                {
                    m_host.Idle();
                    // A true delivery marks another user's sync starting and false one ending, as
                    // the expected indicator lines show.
                    DocumentEventingService.Instance.Deliver(CoreUrn, "u2", "Carol", true);
                    m_host.Idle();
                    DocumentEventingService.Instance.Deliver(CoreUrn, "u3", "Dan", true);
                    m_host.Idle();
                    // The user's own sync is reported to the eventing service at start and end
                    // instead of showing in the indicator.
                    core.SynchronizeWithCentral(new TransactWithCentralOptions(), new SynchronizeWithCentralOptions());
                    DocumentEventingService.Instance.Deliver(CoreUrn, "u2", "Carol", false);
                    m_host.Idle();
                    DocumentEventingService.Instance.Deliver(CoreUrn, "u3", "Dan", false);
                    m_host.Idle();
                    // The user's own sync, echoed back by the service or the notification channel, shows nothing.
                    DocumentEventingService.Instance.Deliver(CoreUrn, "alice", "alice", true);
                    m_host.Idle();
                    // A channel message whose uuid pairs the logged-in user with itself also
                    // counts as the user's own sync.
                    new WorksharingActivityMessageHandler(WorksharingActivityIndicator.GetInstance(), CoreUrn).Execute(new NotificationMessage { ChannelId = "c", Message = "{\"swc\": true, \"uuid\": \"alice|alice\"}" });
                    m_host.Idle();
                    // Closing another cloud model leaves the active one followed.
                    Document site = m_host.Open(new Document { Title = "Site", PathName = "/cache/Site.rvt", IsWorkshared = true, IsLocalModel = true, IsModelInCloud = true, CloudModelUrn = "urn:site" });
                    m_host.Idle();
                    // Core is made active again before Site closes.
                    m_host.App.UIEvents.RaiseViewActivated(m_host.UI, core);
                    m_host.App.Raise("DocumentClosing", m_host.App, new DocumentClosingEventArgs(site));
                    // Core is still followed, so a new sync by Carol shows again.
                    DocumentEventingService.Instance.Deliver(CoreUrn, "u2", "Carol", true);
                    m_host.Idle();
                    // Logging out turns eventing off, the last expected line.
                    ManageSSO.LogOut();
                });
                // Only indicator and eventing lines are kept; other dialog output is dropped.
                string[] lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("indicator") || l.StartsWith("eventing")).ToArray();
                Assert.Equal(new[]
                {
                    "indicator: hidden", "eventing: observer registered for " + CoreUrn, "indicator: shown (Carol)", "indicator: shown (Carol, Dan)",
                    "eventing: reported own sync start on " + CoreUrn, "eventing: reported own sync end on " + CoreUrn,
                    "indicator: shown (Dan)", "indicator: hidden", "indicator: hidden", "indicator: hidden",
                    "indicator: hidden", "indicator: hidden", "eventing: observer registered for urn:site", "indicator: hidden", "eventing: observer unregistered", "indicator: shown (Carol)",
                    "eventing: observer unregistered", "indicator: hidden", "eventing: off"
                }, lines);
                // The overlapping syncs are recorded in analytics with concurrent_sync set to
                // true.
                Assert.Contains(Store.Read().Analytics, a => a.Properties.TryGetValue("concurrent_sync", out object value) && (string)value == "true");
            }
            finally
            {
                flags.OnShutdown(m_host.Controlled);
            }
        }

        [Fact]
        public void CloudBrowsingRequestsAreAnsweredFromTheStore()
        {
            // Hubs, projects and folder contents are answered by handlers raised by event name,
            // and the results come back on the args.
            var hubs = new GetHubsRequestedEventArgs();
            m_host.App.Raise("GetHubsRequested", m_host.App, hubs);
            Assert.Equal(new[] { "b.hub1", "a.hub2", "b.team" }, hubs.Hubs.Select(h => h.Id));
            var projects = new GetProjectsRequestedEventArgs("b.hub1", "US");
            m_host.App.Raise("GetProjectsRequested", m_host.App, projects);
            // Only the Tower project is linked to hub b.hub1.
            Assert.Equal(new Guid("aaaaaaaa-0000-0000-0000-000000000001"), projects.Projects.Single().Guid);

            Func<string, string, string, string> contents = (hub, project, folder) =>
            {
                var args = new GetFolderContentsRequestedEventArgs(hub, "US", project, folder);
                m_host.App.Raise("GetFolderContentsRequested", m_host.App, args);
                // Formats folders|models, treating a null list as empty.
                return string.Join(",", (args.Folders ?? new CloudFolder[0]).Select(f => f.Name)) + "|" + string.Join(",", (args.Models ?? new CloudModel[0]).Select(m => m.Name));
            };
            // An empty folder id lists the project's top-level folders.
            Assert.Equal("Project Files|", contents("b.hub1", "b.proj1", ""));
            Assert.Equal("Archive|Core copy.rvt,Core.rvt,Site.rvt", contents("b.hub1", "b.proj1", "urn:f1"));
            // A team hub project lists its models at the root.
            Assert.Equal("|Studio v2.rvt", contents("b.team", "b.tp", ""));
            ManageSSO.LogIn("bob");
            // bob sees the folder but none of its models.
            Assert.Equal("Archive|", contents("b.hub1", "b.proj1", "urn:f1"));
        }

        [Fact]
        public void ProgressHandlersFollowTheHostsProgressEvents()
        {
            var reported = new List<double>();
            var load = new LoadDocumentProgressHandler(m_host.App, "Core.rvt", null, reported.Add);
            load.startHandling();
            m_host.App.Raise("ProgressChanged", m_host.App, new ProgressChangedEventArgs(ProgressStage.Started, 0, 10, 0));
            m_host.App.Raise("ProgressChanged", m_host.App, new ProgressChangedEventArgs(ProgressStage.PositionChanged, 0, 10, 5));
            m_host.App.Raise("ProgressChanged", m_host.App, new ProgressChangedEventArgs(ProgressStage.Finished, 0, 10, 10));
            load.finishHandling();
            // Load progress fills the first half of the range: 5 of 10 reports 25, and finishing
            // reports 50.
            Assert.Equal(new[] { 0, 25, 50 }, reported.Select(p => (int)Math.Round(p)));

            var merged = new List<double>();
            Document core = m_host.Open(Cloud());
            // The merge handler reports only after a sync and a merging reload-latest event;
            // Started adds nothing, then position 2 of 4 reports 0.25.
            new RLOpenMergeProgressHandler(m_host.App, merged.Add);
            m_host.App.Raise("DocumentSynchronizingWithCentral", m_host.App, new DocumentSynchronizingWithCentralEventArgs(core, null));
            m_host.App.Raise("WorksharedOperationProgressChanged", m_host.App, new DocumentReloadLatestProgressChangedEventArgs(core, "Core") { IsMerging = true });
            m_host.App.Raise("ProgressChanged", m_host.App, new ProgressChangedEventArgs(ProgressStage.Started, 0, 4, 0));
            m_host.App.Raise("ProgressChanged", m_host.App, new ProgressChangedEventArgs(ProgressStage.PositionChanged, 0, 4, 2));
            Assert.Equal(new[] { 0.25 }, merged);
        }
    }
}
