// Stand-in for the host program: reads the add-in manifests, starts each add-in, then takes
// typed commands from standard input, one a line, until "quit" or the end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ForgeDM;
using Autodesk.Revit.DocumentExtensions.Eventing;
using Newtonsoft.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.C4R;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI;

namespace Stubs.Host
{
    public class Program
    {
        private readonly List<KeyValuePair<string, IExternalApplication>> m_addIns = new List<KeyValuePair<string, IExternalApplication>>();
        private readonly Application m_session = new Application();
        private readonly UIControlledApplication m_application;
        private readonly UIApplication m_ui;

        public Program()
        {
            m_application = new UIControlledApplication(m_session);
            m_ui = new UIApplication(m_session);
        }

        public static int Main(string[] args)
        {
            var host = new Program();
            // Manifests come from the arguments, where a folder stands for every .addin file in
            // it. Revit instead finds manifests in its own add-in folders.
            foreach (string manifest in args.SelectMany(a => Directory.Exists(a) ? Directory.GetFiles(a, "*.addin") : new[] { a }))
            {
                host.Load(manifest);
            }
            host.Idle();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    host.Run(line.Trim());
                    host.Idle();
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message
                        + (e.Message.Contains("PresentationFramework") ? " (no WPF window runs on this machine)" : ""));
                }
            }
            host.Shutdown();
            return 0;
        }

        /// <summary>Creates each application the manifest names and calls its OnStartup.</summary>
        private void Load(string manifestPath)
        {
            // Only entries of Type Application are started. Revit also registers entries of Type
            // Command as external commands, which this stub skips.
            foreach (XElement addIn in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                string name = (string)addIn.Element("Name");
                string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), (string)addIn.Element("Assembly"));
                var application = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance((string)addIn.Element("FullClassName"), false);
                Result result;
                try
                {
                    result = application.OnStartup(m_application);
                }
                catch (Exception e)
                {
                    // The host reports an add-in whose start throws as failed and goes on with the others.
                    Console.WriteLine(name + ": " + e.GetType().Name + ": " + e.Message);
                    result = Result.Failed;
                }
                Console.WriteLine(name + ": OnStartup " + result);
                m_addIns.Add(new KeyValuePair<string, IExternalApplication>(name, application));
            }
        }

        /// <summary>The host between commands: it runs the raised external events and raises Idling.</summary>
        private void Idle()
        {
            ExternalEvent.RunPending(m_ui);
            m_session.UIEvents.RaiseIdling(m_ui);
        }

        private void Shutdown()
        {
            foreach (var addIn in m_addIns)
            {
                Console.WriteLine(addIn.Key + ": OnShutdown " + addIn.Value.OnShutdown(m_application));
            }
        }

        private void Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            switch (words[0])
            {
                case "login":
                    ManageSSO.LogIn(words[1]);
                    Console.WriteLine("logged in: " + words[1]);
                    break;
                case "logout":
                    Console.WriteLine(ManageSSO.LogOut() ? "logged out" : "logout refused");
                    break;
                case "open":
                    Open(words[1]);
                    break;
                case "close":
                    Close();
                    break;
                case "press":
                    Press(words[1]);
                    break;
                case "idle":
                    break;
                case "activate":
                    m_session.UIEvents.RaiseViewActivated(m_ui, ActiveDocument);
                    break;
                case "sync":
                    ActiveDocument.SynchronizeWithCentral(new TransactWithCentralOptions(), new SynchronizeWithCentralOptions { Comment = string.Join(" ", words.Skip(1)) });
                    break;
                case "incompatible":
                    var incompatible = new CloudSharedLocalIncompatibleEventArgs((IncompatibleOperation)Enum.Parse(typeof(IncompatibleOperation), words[1]),
                        (IncompatibleOperationReason)Enum.Parse(typeof(IncompatibleOperationReason), words[2]), string.Join(" ", words.Skip(3)));
                    m_session.Raise("CloudSharedLocalIncompatibleHandler", m_session, incompatible);
                    Console.WriteLine("choice: " + incompatible.OperationChoice);
                    break;
                case "sync-event":
                    DocumentEventingService.Instance.Deliver(ActiveDocument.GetCloudModelUrn(), words[1], words[2], words[3] == "start");
                    break;
                case "resource-error":
                    ReportResourceError(string.Join(" ", words.Skip(1)));
                    break;
                case "hubs":
                    var hubs = new GetHubsRequestedEventArgs();
                    m_session.Raise("GetHubsRequested", m_session, hubs);
                    Console.WriteLine("hubs: " + (hubs.Hubs == null ? "none" : string.Join("; ", hubs.Hubs.Select(h => h.Id + "|" + h.Name + "|" + h.Region))));
                    break;
                case "projects":
                    var projects = new GetProjectsRequestedEventArgs(words[1], words.Length > 2 ? words[2] : "US");
                    m_session.Raise("GetProjectsRequested", m_session, projects);
                    Console.WriteLine("projects: " + (projects.Projects == null ? "none" : string.Join("; ", projects.Projects.Select(p => p.Id + "|" + p.Name + "|" + p.Guid))));
                    break;
                case "folder":
                    var folder = new GetFolderContentsRequestedEventArgs(words[1], "US", words[2], words.Length > 3 ? words[3] : "");
                    m_session.Raise("GetFolderContentsRequested", m_session, folder);
                    Console.WriteLine("folder " + folder.FolderId + ": folders " + (folder.Folders == null ? "none" : string.Join("; ", folder.Folders.Select(f => f.Id + "|" + f.Name)))
                        + ", models " + (folder.Models == null ? "none" : string.Join("; ", folder.Models.Select(m => m.Id + "|" + m.Name + "|" + m.ModelGuid))));
                    break;
                case "skyscraper":
                    RunSkyscraper(words);
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        private Document ActiveDocument
        {
            get { return m_ui.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No document is open."); }
        }

        /// <summary>
        /// Opens a document described by a JSON file of its properties, makes it active and
        /// activates its view, raising the host's open events on the way.
        /// </summary>
        private void Open(string path)
        {
            var document = new Document { Application = m_session };
            JsonConvert.PopulateObject(File.ReadAllText(path), document);
            m_session.Raise("DocumentOpening", m_session, new DocumentOpeningEventArgs(document.PathName));
            m_session.Documents.Add(document);
            m_ui.ActiveUIDocument = new UIDocument(document);
            Console.WriteLine("opened: " + document.Title);
            m_session.Raise("DocumentOpened", m_session, new DocumentOpenedEventArgs(document));
            m_session.UIEvents.RaiseViewActivated(m_ui, document);
        }

        /// <summary>Hands an error to the cloud resource server, then lets the UI servers report it.</summary>
        private void ReportResourceError(string message)
        {
            var resources = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);
            var server = resources.GetServer(A360ExternalResources.A360ResourceServer.ServerId) as A360ExternalResources.A360ResourceServer;
            if (server == null)
            {
                Console.WriteLine("resource server not registered");
                return;
            }
            server.ReportException(new System.Net.WebException(message));
            var ui = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceUIService);
            foreach (var uiServerOfDb in ui.Servers.OfType<IExternalResourceUIServer>().Where(s => s.GetDBServerId() == server.GetServerId()))
            {
                uiServerOfDb.HandleLoadResourceResults(ActiveDocument, new List<ExternalResourceLoadData>());
            }
        }

        private void Close()
        {
            if (m_ui.ActiveUIDocument == null)
            {
                Console.WriteLine("no document open");
                return;
            }
            Document document = m_ui.ActiveUIDocument.Document;
            m_session.Raise("DocumentClosing", m_session, new DocumentClosingEventArgs(document));
            m_session.Documents.Remove(document);
            m_ui.ActiveUIDocument = m_session.Documents.Count == 0 ? null : new UIDocument(m_session.Documents.Last());
            Console.WriteLine("closed: " + document.Title);
            if (m_ui.ActiveUIDocument != null)
            {
                m_session.UIEvents.RaiseViewActivated(m_ui, m_ui.ActiveUIDocument.Document);
            }
        }

        /// <summary>Presses a command: asks each binding whether it is enabled, then runs it.</summary>
        private void Press(string commandName)
        {
            if (!m_application.Bindings.TryGetValue(commandName, out List<AddInCommandBinding> bindings))
            {
                Console.WriteLine(commandName + ": no binding");
                return;
            }
            foreach (AddInCommandBinding binding in bindings)
            {
                bool enabled = binding.RaiseCanExecute(m_ui);
                Console.WriteLine(commandName + ": CanExecute " + enabled);
                if (enabled)
                {
                    binding.RaiseExecuted(m_ui);
                    Console.WriteLine(commandName + ": Executed");
                }
            }
        }

        /// <summary>Calls the client registered with the host's Skyscraper registry.</summary>
        private static void RunSkyscraper(string[] words)
        {
            ISkyscraperClient client = Skyscraper.Client;
            if (client == null)
            {
                Console.WriteLine("no Skyscraper client registered");
                return;
            }
            switch (words[1])
            {
                case "isenabled":
                    Console.WriteLine("IsEnabled: " + client.IsEnabled(words[2], words[3], words[4], bool.Parse(words[5])));
                    break;
                case "analytics":
                    client.LogAnalyticsRequest(words.Skip(2).Select(w => w.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""));
                    Console.WriteLine("analytics sent");
                    break;
                case "permissions":
                    RevitRpcReadAllPermissionsUpdatesResponse response = client.ReadAllPermissionsUpdates(Guid.NewGuid(), Guid.Empty, 1, 0, 0,
                        words.Length > 4 ? words[4] : ManageSSO.getLoginUserId(), true, new Guid(words[2]), new Guid(words[3]));
                    Console.WriteLine("permissions: status " + response.Status.StatusCode + " " + response.Status.Reason + ", error '" + response.Status.Error
                        + "', identity " + response.PermissionsIdentityGuid + ", transaction " + response.TransactionId + ", updates '" + response.Updates + "'");
                    break;
                case "hubs":
                    GetBimHubsResponse hubs = client.GetHubs();
                    Console.WriteLine("hubs: " + hubs.Code + " " + string.Join("; ", hubs.Hubs.Select(h => h.Id + "|" + h.Name + "|" + h.AccountId)));
                    break;
                default:
                    Console.WriteLine("unknown skyscraper call: " + words[1]);
                    break;
            }
        }
    }
}
