/*
 * Runs the cloud-collaboration start-up behind the command's Execute. It returns early without an
 * active document, and stops with a dialog when the entitlement check fails. It then loops showing
 * a project-and-name dialog, whose class is fixed once per run by a feature flag, passing the
 * previous dialog to each new constructor. Each entered name and project is checked by
 * AdjustAndValidateModelName against existing files in the target folder or models in the project.
 * Once a name passes, the document, name and project go to the progress dialog type through static
 * setters before its Instance is read and shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI.Collaborate.Views;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    partial class EnableCloudCollaborationCommand : System.Windows.Input.ICommand
    {
        public EnableCloudCollaborationCommand(Autodesk.Revit.UI.UIApplication app)
        {
            // Kept for every later step: the active document check, dialog construction and the
            // main window handle used as parent.
            _revitUIApplication = app;
        }

        public void Execute(object parameter)
        {
            // The progress step reads ActiveUIDocument.Document, so without an open document the
            // command stops silently.
            if (_revitUIApplication.ActiveUIDocument == null)
            {
                return;
            }

            // Without the entitlement the user sees an OK-only dialog and no project dialog opens.
            if (!EntitlementUtils.HasSkyscraperEntitlement())
            {
                TaskDialogUtils.showTaskDialog(CollaborateUIRes.CollaborateNoRevit360Access, CollaborateUIRes.CollaborateCannotUseA360, "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
                return;
            }

            ChooseProjectAndCollaborate();
        }

        /// <summary>
        /// Asks for the project and the model name until the name is accepted, then hands the
        /// upload to the progress window. Apart from Execute, so the checks before it run without
        /// loading the windows.
        /// </summary>
        private void ChooseProjectAndCollaborate()
        {
            string modelName = string.Empty;
            IProject selectedCloudProject = null;
            // Read once, so every pass of the loop uses the same dialog kind.
            bool useForgeDm = CollaborateHelper.GetInstance().IsForgeDmFeatureEnabled();
            // Holds the last dialog shown so it can be handed to the next constructor; only the
            // variable matching useForgeDm is ever set.
            InitCollabForgeDmDialog dialog = null;
            CollaborationInitiationDialog lastDialog = null;
            // Left by return when a dialog cannot be built or the user cancels, and by break once
            // the name validates; a throwing ShowDialog or a rejected name repeats it.
            while (true)
            {
                if (useForgeDm)
                {
                    Views.InitCollabForgeDmDialog initCollabForgeDmDialog = null;
                    try
                    {
                        // A failing constructor is journaled unless the common handler claims the
                        // exception, and leaves the variable null so the check below ends the
                        // command.
                        initCollabForgeDmDialog = new Views.InitCollabForgeDmDialog(_revitUIApplication, dialog);
                    }
                    catch (Exception ex)
                    {
                        if (!ExceptionUtils.CommonExceptionProcessed(ex))
                        {
                            CollaborateUtils.JournalCollaborationStatus("EnableCloudCollaborationCommand.Execute", "ERROR: unexpected exception encountered.");
                        }
                    }
                    if (initCollabForgeDmDialog == null) return;
                    // Parents the dialog to the Revit main window.
                    initCollabForgeDmDialog.SetParent(_revitUIApplication.MainWindowHandle);
                    try
                    {
                        // If ShowDialog throws, the dialog is kept as the previous one, closed, an
                        // error is shown, and the loop opens a fresh dialog.
                        initCollabForgeDmDialog.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        dialog = initCollabForgeDmDialog;
                        initCollabForgeDmDialog.Close();
                        ExceptionUtils.ShowFailedCollaborationError();
                        if (!ExceptionUtils.CommonExceptionProcessed(ex))
                        {
                            CollaborateUtils.JournalCollaborationStatus("EnableCloudCollaborationCommand.Execute", "ERROR: unexpected exception encountered.");
                        }
                        continue;
                    }
                    // DialogResult is a nullable bool, so true != catches both false and null; a
                    // missing project also ends the command.
                    if (true != initCollabForgeDmDialog.DialogResult || initCollabForgeDmDialog.SelectedCloudProject == null)
                    {
                        return;
                    }
                    // The accepted dialog becomes the previous one for the next pass in case the
                    // name is rejected.
                    dialog = initCollabForgeDmDialog;
                    modelName = initCollabForgeDmDialog.ModelName;
                    selectedCloudProject = initCollabForgeDmDialog.SelectedCloudProject;
                }
                else
                {
                    CollaborationInitiationDialog cloudCollaborationSelectProjectWindow = null;
                    try
                    {
                        cloudCollaborationSelectProjectWindow = new CollaborationInitiationDialog(_revitUIApplication, lastDialog);
                    }
                    catch (Exception ex)
                    {
                        if (!ExceptionUtils.CommonExceptionProcessed(ex))
                        {
                            CollaborateUtils.JournalCollaborationStatus("EnableCloudCollaborationCommand.Execute", "ERROR: unexpected exception encountered.");
                        }
                    }
                    if (cloudCollaborationSelectProjectWindow == null)
                        return;
                    cloudCollaborationSelectProjectWindow.SetParent(_revitUIApplication.MainWindowHandle);
                    try
                    {
                        cloudCollaborationSelectProjectWindow.ShowDialog();
                    }
                    catch (Exception)
                    {
                        lastDialog = cloudCollaborationSelectProjectWindow;
                        cloudCollaborationSelectProjectWindow.Close();
                        ExceptionUtils.ShowFailedCollaborationError();
                        continue;
                    }
                    if (true != cloudCollaborationSelectProjectWindow.DialogResult || cloudCollaborationSelectProjectWindow.SelectedCloudProject == null)
                        return;
                    lastDialog = cloudCollaborationSelectProjectWindow;
                    modelName = cloudCollaborationSelectProjectWindow.ModelName;
                    selectedCloudProject = cloudCollaborationSelectProjectWindow.SelectedCloudProject;
                }

                // verify that model name is a valid name
                if (AdjustAndValidateModelName(ref modelName, selectedCloudProject))
                    break;
            }

            // this will cause model to be synchronized with central model in cloud,
            // and will switch application into cloud collaboration mode
            CollaborationProgressDialog window = null;
            try
            {
                // Any exception the common handler does not claim is rethrown; a claimed one
                // leaves window null and ends the command.
                CollaborationProgressDialog.SetEventParams(_revitUIApplication.ActiveUIDocument.Document,
                    modelName, selectedCloudProject);
                CollaborationProgressDialog.SetOwnerWindowHandle(_revitUIApplication.MainWindowHandle);
                window = CollaborationProgressDialog.Instance;
            }
            catch (Exception ex)
            {
                if (!ExceptionUtils.CommonExceptionProcessed(ex))
                {
                    throw;
                }
            }

            if (window == null)
            {
                return;
            }

            // During journal replay the window is shown with events disabled and its commands run
            // directly instead of waiting for events.
            if (UI.BrowserUtility.IsJournalReplaying())
            {
                window.DisableEvents();
                window.Show();
                window.RunEventCommandsDirectly();
            }
            else
            {
                window.SetParent(_revitUIApplication.MainWindowHandle);
                // Disables input to the main Revit window while the progress window, shown without
                // ShowDialog, is open.
                NativeMethods.EnableWindow(_revitUIApplication.MainWindowHandle, false);
                window.Show();
            }
        }

        /// <summary>
        /// Returns true only when the name, after losing a trailing .rvt, is valid and unused in
        /// the project's external service target; each false path shows a dialog or hands the
        /// exception to the common handler. Because modelName is ref, the stripped name is what the
        /// caller uploads: "Tower.RVT" becomes "Tower".
        /// </summary>
        bool AdjustAndValidateModelName(ref string modelName, IProject cloudProject)
        {
            // Case-insensitive suffix test, so ".RVT" and ".Rvt" match too.
            if (modelName.EndsWith(".rvt", true, CultureInfo.CurrentCulture))
            {
                // Only one suffix is removed: "a.rvt.rvt" becomes "a.rvt".
                modelName = modelName.Remove(modelName.Length - ".rvt".Length);
            }

            if (!CollaborateUtils.IsValidModelName(modelName))
            {
                TaskDialogUtils.showTaskDialog(CollaborateUIRes.InvalidModelNameTitle, CollaborateUIRes.InvalidModelNameInstruction, CollaborateUIRes.InvalidModelNameContent, TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
                return false;
            }

            // Single throws unless the project has exactly one external service, and that
            // exception is not caught in this method.
            IExternalService externalService = cloudProject.ExternalServices.Single();
            if (externalService.Name == "ForgeDm")
            {
                // Forge DM
                string forgeHubId = externalService.Id;
                // Data is cast to a string-keyed dictionary and its folderId entry read as a
                // string; a missing key or another type throws.
                var folderId = (string)((Dictionary<string, object>)externalService.Data)["folderId"];

                List<FolderContents> contentsList;
                try
                {
                    contentsList = CloudResourceManager.GetInstance().GetFolderContents(forgeHubId, Urn.FromString(folderId), false);
                }
                catch (Exception ex)
                {
                    // The handler's result is ignored: either way the name is refused and the loop
                    // reopens the dialog.
                    ExceptionUtils.CommonExceptionProcessed(ex);

                    return false;
                }

                // Folders and entries without an item are skipped.
                foreach (FolderContents item in contentsList)
                {
                    // only check file, not folder                
                    if (item.Type != FolderContentsType.File || item.Item == null)
                    {
                        continue;
                    }

                    // The tip version's name is preferred; the display name is used only when
                    // there is no tip version.
                    string name = item.Item.TipVersion != null
                        ? item.Item.TipVersion.Name
                        : item.Item.DisplayName;

                    // Stripped the same way as the entered name, so both sides compare without the
                    // suffix.
                    if (name.EndsWith(".rvt", true, CultureInfo.CurrentCulture))
                    {
                        name = name.Remove(name.Length - ".rvt".Length);
                    }

                    // Ordinal ignore-case match: "Tower" equals "TOWER".
                    if (string.Equals(name, modelName, StringComparison.OrdinalIgnoreCase))
                    {
                        ShowDuplicateModelNameInFolderError();

                        return false;
                    }
                }
            }
            else
            {
                // classic a360
                IEnumerable<IModel> cloudModels;
                try
                {
                    // The classic path lists models by project Id instead of folder contents.
                    cloudModels = SynchronousManagementClientAccess.GetModels(cloudProject.Id);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.CommonExceptionProcessed(ex);

                    return false;
                }

                foreach (IModel cloudModel in cloudModels)
                {
                    // Drops any extension, not only .rvt: "Tower.rvt" and "Tower.bak" both compare
                    // as "Tower".
                    string cloudModelName = Path.GetFileNameWithoutExtension(cloudModel.Name);

                    if (string.Equals(cloudModelName, modelName, StringComparison.OrdinalIgnoreCase))
                    {
                        ShowDuplicateModelNameInProjectError(cloudProject.Name);

                        return false;
                    }
                }
            }

            // Reached when no duplicate is found, including an empty folder or project.
            return true;
        }

        void ShowDuplicateModelNameInFolderError()
        {
            TaskDialogUtils.showTaskDialog(CollaborateUIRes.ModelNameDuplicatedTitle, CollaborateUIRes.ModelNameDuplicatedInFolderMessage, "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
        }

        void ShowDuplicateModelNameInProjectError(string projectName)
        {
            // The project name is inserted into the resource text's format placeholder.
            string message = String.Format(CollaborateUIRes.ModelNameDuplicatedMessage, projectName);

            TaskDialogUtils.showTaskDialog(CollaborateUIRes.ModelNameDuplicatedTitle, message, "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
        }
    }
}
