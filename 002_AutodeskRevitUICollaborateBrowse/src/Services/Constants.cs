namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    internal static class Constants
    {
        /// <summary>A classic project's web page: {0} is the hub id, {1} the project's external service id.</summary>
        public const string A360ProjectUrlSchema = "https://hub.invalid/g/hubs/{0}/projects/{1}";
    }
}
