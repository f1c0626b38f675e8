using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Services;

using Autodesk.Revit.ApplicationServices;

using Autodesk.Revit.UI.CollaborateBrowser.Services;

namespace Autodesk.Revit.UI.CollaborateBrowser
{
    /// <summary>
    /// Registers the browser command and keeps the Revit application in a static for the other
    /// classes.
    /// </summary>
    class CollaborateBrowserApplication : IExternalApplication
    {
        /// <summary>
        /// Gets version number of revit application.
        /// </summary>
        public static string GetRevitVersion()
        {
            return sApp.VersionNumber;
        }

        /// <summary>
        /// Returns true for Revit LT
        /// </summary>
        public static bool IsRevitLT()
        {
            // Throws NullReferenceException if called before the command first runs or after
            // shutdown, since sApp is only set there.
            return (sApp.Product == ProductType.LT);
        }

        #region Implement IExternalApplication methods for revit application

        /// <summary>
        /// Startup the plug-in
        /// </summary>
        /// <param name="app">Revit application handler</param>
        /// <returns>Returns succeeded if the plug-in is successfully started up</returns>
        public Result OnStartup(UIControlledApplication app)
        {
            // Set ParameterService Collaboration CategoryIds
            CollaborateUtils.Initialize(app.ControlledApplication);

            // register handlers for CollaborateBrowser
            Result resultCode = RegisterRevitCommandHandlers(app);

            return resultCode;
        }

        /// <summary>
        /// Shutdown the plug-in
        /// </summary>
        /// <param name="app">Revit application handler</param>
        /// <returns>Returns succeeded if the plug-in is successfully shut down</returns>
        public Result OnShutdown(UIControlledApplication app)
        {
            AdWebServicesBase sso = AdWebServicesBase.GetInstance();
            // The observer is added on each command run; removing it here keeps it from outliving
            // the add-in.
            sso.RemoveObserver(LogoutObserver.GetInstance().GetId());
            // Cleared so JournalComments becomes a no-op after shutdown.
            sApp = null;
            return Result.Succeeded;
        }

        /// <summary>
        /// Callback for Revit close after login on another machine.
        /// </summary>
        public static void Cleanup()
        {
            AdWebServicesBase sso = AdWebServicesBase.GetInstance();
            sso.RemoveObserver(LogoutObserver.GetInstance().GetId());
            // Revit will be shut down externally
            sApp = null;
        }

        #endregion

        /// <summary>
        /// write user's comments to journal file.
        /// </summary>
        public static void JournalComments(string callersName, string content)
        {
            // Before the command first runs or after shutdown sApp is null and the comment is
            // dropped.
            if (sApp != null)
            {
                sApp.WriteJournalComment("CollaborateBrowser: " + callersName + ": " + content, true);
            }
        }

        #region Helper methods for external application

        /// <summary>
        /// Register command handler for Revit application.
        /// </summary>
        public Result RegisterRevitCommandHandlers(UIControlledApplication revitApp)
        {
            RevitCommandId commandId = RevitCommandId.LookupCommandId("ID_COLLABORATE_BROWSER");
            AddInCommandBinding bindingLaunchCmd = revitApp.CreateAddInCommandBinding(commandId);
            bindingLaunchCmd.Executed += bindingLaunchCmd_Executed;
            bindingLaunchCmd.CanExecute += bindingLaunchCmd_CanExecute;
            return Result.Succeeded;
        }

        void bindingLaunchCmd_CanExecute(object sender, Autodesk.Revit.UI.Events.CanExecuteEventArgs e)
        {
            UIApplication uiApp = sender as UIApplication;

            // sender is assumed to be a UIApplication; otherwise uiApp is null and this throws.
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null)
            {
                // No open docs, but Collaborate button may still be visible due to "Open" toolbar button
                e.CanExecute = true;
                return;
            }

            // With a document open, the command is enabled only for cloud models.
            e.CanExecute = uiDoc.Document.IsModelInCloud;
        }

        /// <summary>
        /// Command binding events handler
        /// </summary>
        void bindingLaunchCmd_Executed(object sender, Autodesk.Revit.UI.Events.ExecutedEventArgs e)
        {
            UIApplication uiApp = sender as UIApplication;
            AdWebServicesBase sso = AdWebServicesBase.GetInstance();
            AdWebServicesBaseUI ssoUI = AdWebServicesBaseUI.GetInstance();
            // Registered before login checks so a logout during this session is observed.
            sso.AddObserver(LogoutObserver.GetInstance());
            if (!ManageSSO.isLoginValid())
            {
                // This only happens if SSO was initialized but not logged in.
                // In this case, calling login will prompt the user to login
                if (!ssoUI.Login())
                {
                    // If sso couldn't login, cancel because the users doesn't want to login
                    return;
                }
                // If sso logged in, we can continue.  But we still need to verify that the login succeeded.
                if (!ManageSSO.isLoginValid())
                {
                    // Login was already called and failed.  User has been warned already.
                    return;
                }
            }

            // Cache revit application
            sApp = uiApp.Application;

            // Language is applied before the window shows so the first page loads the right
            // translations.
            MainWindow.GetInstance().ApplyLanguage(decodeRevitLanguage());

            MainWindow.GetInstance().TakeFocusAndRestore(uiApp.MainWindowExtents);
        }
        #endregion

        private string decodeRevitLanguage()
        {
            string result;
            if (localizationMapping.TryGetValue(sApp.Language, out result))
            {
                return result;
            }
            // Languages not in the mapping fall back to English.
            return "en-US";
        }

        private static Autodesk.Revit.ApplicationServices.Application sApp = null;

        /// <summary>
        /// Keys map to the suffix of the translation file name; Dutch is "nl" without a region, so
        /// its file must use that name.
        /// </summary>
        private static Dictionary<LanguageType, string> localizationMapping = new Dictionary<LanguageType, string>()
        {
            {LanguageType.English_USA   , "en-US" },
            {LanguageType.German        , "de-DE" },
            {LanguageType.Spanish       , "es-ES" },
            {LanguageType.French        , "fr-FR" },
            {LanguageType.Italian       , "it-IT" },
            {LanguageType.Dutch         , "nl" },
            {LanguageType.Chinese_Simplified  , "zh-CN" },
            {LanguageType.Chinese_Traditional , "zh-TW" },
            {LanguageType.Japanese      , "ja-JP" },
            {LanguageType.Korean        , "ko-KR" },
            {LanguageType.Russian       , "ru-RU" },
            {LanguageType.Czech         , "cs-CZ" },
            {LanguageType.Polish        , "pl-PL" },
            {LanguageType.Hungarian     , "hu-HU" },
            {LanguageType.Brazilian_Portuguese , "pt-BR" },
            {LanguageType.Unknown       , "en-US" } 
        };
    }
}
