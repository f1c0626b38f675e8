using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Bcg.Diagnostics;
using Autodesk.Revit.C4R;

namespace SkyscraperClientHost
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(RegenerationOption.Manual)]

    public class SkyscraperClientHostApplication : IExternalApplication
    {
        AppDomain m_currentDomain;
        bool m_isDebug = false;
        string[] m_needsLocalLoad = { "Autodesk.Bcg", "System.Web.Http"};
        private SkyscraperClientHost m_skyscraperProxy = null;

        public SkyscraperClientHostApplication()
        {
            // AssemblyResolve is hooked in the constructor, before OnStartup, so the C4R types
            // used there can be resolved from this add-in's folder.
            m_currentDomain = AppDomain.CurrentDomain;
            //Ensure that this if our AssemblyResolve for C4R.
            m_currentDomain.AssemblyResolve += new ResolveEventHandler(m_currentDomain_AssemblyResolve);
        }

        /// <summary>
        /// AssemblyResolve overridden method if loading a specified assembly is not the default
        /// Find location of needed library and if it exists return an instance of this library, 
        /// if not, return null...
        /// If this is not overridden, the default assembly resolution is used.
        /// </summary>
        /// <param name="sender">Caller</param>
        /// <param name="args">Event args</param>
        /// <returns>Resolved assembly or null</returns>
        private Assembly m_currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return LoadLocalLibraries(args);
        }

        /// <summary>
        /// Only names listed in m_needsLocalLoad are served here. Returning null for anything else
        /// leaves resolution to the runtime and other handlers.
        /// </summary>
        private Assembly LoadLocalLibraries(ResolveEventArgs assemblyResolveEventArgs)
        {
            foreach (string binaryName in m_needsLocalLoad)
            {
                if (IsLibraryLoadRequested(assemblyResolveEventArgs, binaryName))
                {
                    return LocalLoad(binaryName);
                }
            }
            return null;
        }

        private bool IsLibraryLoadRequested(ResolveEventArgs assemblyResolveEventArgs, string dllName)
        {
            if (assemblyResolveEventArgs != null && !string.IsNullOrEmpty(assemblyResolveEventArgs.Name))
            {
                // Matches either the bare name or a full display name such as "System.Web.Http,
                // Version=...". The comma keeps "Autodesk.BcgX" from matching "Autodesk.Bcg".
                if (string.Equals(assemblyResolveEventArgs.Name, dllName, StringComparison.InvariantCultureIgnoreCase) ||
                        assemblyResolveEventArgs.Name.StartsWith(dllName + ",", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private Assembly LocalLoad(string dllName)
        {
            // Looks beside this add-in's own dll, for example <add-in folder>\Autodesk.Bcg.dll.
            string binaryPath = Path.GetDirectoryName(typeof(SkyscraperClientHostApplication).Assembly.Location) + "\\" + dllName + ".dll";
            try
            {
                Assembly assembly = Assembly.LoadFrom(binaryPath);
                SimpleLog.Message("Loading " + dllName, assembly.FullName, false);
                return assembly;
            }
            catch (Exception e)
            {
                // A failed load is logged and null is returned, so the resolver never throws back
                // into the runtime.
                SimpleLog.Message("Error loading " + dllName, ExceptionMessageUtility.FullMessage(e));
                return null;
            }
        }

        /// <summary>
        /// OnStartup method called by Revit.
        /// Initialize SkyscraperProxy class to register ISkyscraperClient proxy in C4R.
        /// </summary>
        /// <param name="controlledApplicationToBeInitialized">ControlledApplication</param>
        /// <returns></returns>
        public Result OnStartup(UIControlledApplication controlledApplicationToBeInitialized)
        {
            // Set first so journal logging works during initialization and during any assembly
            // resolve it triggers.
            SimpleLog.sm_Application = controlledApplicationToBeInitialized.ControlledApplication;
            m_skyscraperProxy = new SkyscraperClientHost();
            try
            {
                bool result = m_skyscraperProxy.Initialize(controlledApplicationToBeInitialized.ControlledApplication);

                SimpleLog.Message("SkyscraperClientHost", "Initialize Success: " + result.ToString());
                // False means Initialize either failed or had already run. The client is not
                // registered in either case.
                if (!result)
                {
                    // Failure: do not register as the implementation
                    return Result.Failed;
                }

                // If an exception is thrown when registering, we are failing our DLL load so returning failure is appropriate
                Skyscraper.RegisterClient(m_skyscraperProxy);
            }
            catch (Exception exc)
            {
                string message = ExceptionRenderer.DescribeException(exc);
                SimpleLog.Message("SkyscraperClientHostApplication OnStartup error", "test test test" + message + exc.StackTrace, m_isDebug);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication controlledApplicationToBeInitialized)
        {
            try
            {
                Skyscraper.UnregisterClient();
            }
            catch (Exception e)
            {
                SimpleLog.Message("SkyscraperClientHostApplication OnShutdown error", ExceptionMessageUtility.FullMessage(e), m_isDebug);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }

}
