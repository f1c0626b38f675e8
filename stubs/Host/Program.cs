// Stand-in for the host program: reads the add-in manifests, starts each add-in, then takes
// typed commands from standard input, one a line, until "quit" or the end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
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
            foreach (string manifest in args.SelectMany(a => Directory.Exists(a) ? Directory.GetFiles(a, "*.addin") : new[] { a }))
            {
                host.Load(manifest);
            }
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    host.Run(line.Trim());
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
            foreach (XElement addIn in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                string name = (string)addIn.Element("Name");
                string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), (string)addIn.Element("Assembly"));
                var application = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance((string)addIn.Element("FullClassName"), false);
                Result result = application.OnStartup(m_application);
                Console.WriteLine(name + ": OnStartup " + result);
                m_addIns.Add(new KeyValuePair<string, IExternalApplication>(name, application));
            }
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
                case "skyscraper":
                    RunSkyscraper(words);
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        /// <summary>Opens a document described by a JSON file of its properties and makes it active.</summary>
        private void Open(string path)
        {
            var document = new Document();
            JsonConvert.PopulateObject(File.ReadAllText(path), document);
            m_session.Documents.Add(document);
            m_ui.ActiveUIDocument = new UIDocument(document);
            Console.WriteLine("opened: " + document.Title);
        }

        private void Close()
        {
            if (m_ui.ActiveUIDocument == null)
            {
                Console.WriteLine("no document open");
                return;
            }
            Document document = m_ui.ActiveUIDocument.Document;
            m_session.Documents.Remove(document);
            m_ui.ActiveUIDocument = m_session.Documents.Count == 0 ? null : new UIDocument(m_session.Documents.Last());
            Console.WriteLine("closed: " + document.Title);
        }

        /// <summary>Presses a command: asks each binding whether it is enabled, then runs it.</summary>
        private void Press(string commandName)
        {
            if (!UIControlledApplication.Bindings.TryGetValue(commandName, out List<AddInCommandBinding> bindings))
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
