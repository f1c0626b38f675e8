// Stand-in for the host's collaboration utilities and its feature-flag helper. Feature flags are
// asked of the client registered with the host's Skyscraper registry.
using System;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.C4R;

namespace Autodesk.Revit.DB.Collaborate
{
    public class CollaborateHelper
    {
        /// <summary>The flag that picks the hub/project/folder (ForgeDm) path over the classic project list.</summary>
        public const string ForgeDmFeature = "urn:adsk.skyscraper:fs.feature:c4r.forgedm";
        /// <summary>The namespace the flags are asked in, from the setting SKYSCRAPER_NAMESPACE.</summary>
        public static readonly string FlagNamespace = Environment.GetEnvironmentVariable("SKYSCRAPER_NAMESPACE") ?? "urn:adsk.skyscraper.prd";
        private static readonly CollaborateHelper s_instance = new CollaborateHelper();

        public static CollaborateHelper GetInstance() { return s_instance; }

        public bool IsForgeDmFeatureEnabled() { return CheckFeatureFlag(ForgeDmFeature, false).Result; }

        /// <summary>The registered client's answer, or the default when no client is registered.</summary>
        public Task<bool> CheckFeatureFlag(string featureName, bool defaultValue, object context = null)
        {
            ISkyscraperClient client = Skyscraper.Client;
            if (client == null)
            {
                return Task.FromResult(defaultValue);
            }
            return Task.Run(() => client.IsEnabled(featureName, FlagNamespace, ManageSSO.getLoginUserId(), defaultValue));
        }
    }

    public enum UpdateStatus { NoUpdate, UpdateAvailable, UpdateRequired, InstallingUpdate }

    /// <summary>
    /// The host's add-in update check: the status comes from the setting UPDATE_STATUS (NoUpdate
    /// by default); the host's update manager has shown its dialogs by then.
    /// </summary>
    public static class UpdateManager
    {
        public static UpdateStatus checkForUpdates()
        {
            return Enum.TryParse(Environment.GetEnvironmentVariable("UPDATE_STATUS"), out UpdateStatus status) ? status : UpdateStatus.NoUpdate;
        }
    }

    public static partial class CollaborateUtils
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>Sets up the collaboration parameter categories for the session.</summary>
        public static void Initialize(ControlledApplication application)
        {
            IsInitialized = true;
        }
    }
}
