/*
 * Connects a resource server registered with the external resource service to the external
 * resource UI service, so that errors it collects can be shown after browse and load operations.
 * ManageRegistration mirrors that server's registration: it adds this UI server when the
 * A360ResourceServer is registered and removes it otherwise. Instances are created only through
 * Register, which keeps the UIApplication passed in. After a browse or a resource load finishes,
 * each handler calls ProcessErrors. ProcessErrors looks up the A360ResourceServer by id, drains
 * the exceptions it has stored and passes each one to the shared exception processing.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Collaborate.Utils;


namespace A360ExternalResources
{
    internal class A360ResourceUIServer : IExternalResourceUIServer
    {
        /// <summary>
        /// Identifies this UI server in the UI service registry; Register checks it to avoid adding
        /// a second instance, and UnRegister removes the server by it.
        /// </summary>
        internal static Guid ServerId = new Guid("8B62DA07-5508-41AC-8A06-FF5CE9836F56");
        private UIApplication _uiApplication;

        /// <summary>
        /// Private so that instances come only from Register, which supplies the UIApplication.
        /// </summary>
        private A360ResourceUIServer(UIApplication uiApplication)
        {
            _uiApplication = uiApplication;
        }

        /// <summary>
        /// Pairs this UI server with its database-side server; GetDBServer uses this id to find
        /// that server in the external resource service.
        /// </summary>
        public Guid GetDBServerId()
        {
            return A360ResourceServer.ServerId;
        }

        /// <summary>
        /// The browse result type and path are not used; any browse outcome only flushes the errors
        /// the database server has collected.
        /// </summary>
        public void HandleBrowseResult(ExternalResourceUIBrowseResultType resultType, string browsingItemPath)
        {
            ProcessErrors();
        }

        /// <summary>
        /// The document and load data are not inspected; errors come from the database server's own
        /// store instead.
        /// </summary>
        public void HandleLoadResourceResults(Document document, IList<ExternalResourceLoadData> loadData)
        {
            ProcessErrors();
        }

        public string GetDescription()
        {
            return "Display user messages related to loading resources managed by A360ResourceServer";
        }

        public string GetName()
        {
            return "A360 Resource UI Server";
        }

        public Guid GetServerId()
        {
            return ServerId;
        }

        public ExternalServiceId GetServiceId()
        {
            return ExternalServices.BuiltInExternalServices.ExternalResourceUIService;
        }

        public string GetVendorId()
        {
            return "JALRANIX";
        }

        /// <summary>
        /// GetAndClearAllExceptions empties the store, so each exception is processed once even
        /// though both handlers call this method.
        /// </summary>
        private void ProcessErrors()
        {
            A360ResourceServer dbServer = GetDBServer();
            IEnumerable<Exception> allExceptions = dbServer.GetAndClearAllExceptions();

            Autodesk.Revit.ApplicationServices.Application application = _uiApplication.Application;

            foreach (Exception e in allExceptions)
            {
                ExceptionUtils.CommonExceptionProcessed(e, true);
            }
        }

        /// <summary>
        /// Returns null when the resource service is unavailable, or when the server under the
        /// paired id is not an A360ResourceServer, because the as cast yields null.
        /// </summary>
        internal A360ResourceServer GetDBServer()
        {
            ExternalService referenceSvc = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);
            if (referenceSvc == null)
            {
                return null;
            }

            A360ResourceServer server = referenceSvc.GetServer(GetDBServerId()) as A360ResourceServer;
            return server;
        }

        /// <summary>
        /// Can be called repeatedly: Register does nothing if this server is already present, and
        /// UnRegister does nothing if it is absent.
        /// </summary>
        internal static void ManageRegistration(UIApplication uiApp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            if (app != null)
            {
                ExternalServiceId serviceId = ExternalServices.BuiltInExternalServices.ExternalResourceService;
                ExternalService service = ExternalServiceRegistry.GetService(serviceId);

                bool isReferenceResourceServerRegistered = service.IsRegisteredServerId(A360ResourceServer.ServerId);
                if (isReferenceResourceServerRegistered)
                {
                    Register(uiApp);
                }
                else
                {
                    UnRegister(uiApp);
                }
            }
        }

        private static void Register(UIApplication uiApp)
        {
            ExternalService referenceSvc = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceUIService);
            if (referenceSvc != null)
            {
                bool isServerRegistered = referenceSvc.IsRegisteredServerId(ServerId);
                if (!isServerRegistered)
                {
                    referenceSvc.AddServer(new A360ResourceUIServer(uiApp));
                }
            }
        }

        private static void UnRegister(UIApplication uiApp)
        {
            ExternalService referenceSvc = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceUIService);
            if ((referenceSvc != null) && referenceSvc.IsRegisteredServerId(ServerId))
            {
                referenceSvc.RemoveServer(ServerId);
            }
        }
    }
}
