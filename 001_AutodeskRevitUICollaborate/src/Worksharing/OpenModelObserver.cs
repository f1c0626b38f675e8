/*
 * Watches application open events to drive the progress UI while cloud models and their links
 * load. registerSingleton creates the one instance that subscribes the handlers. Three fields
 * carry state between events: the OpenModelUI, the root load handler for the host document, and
 * the download callback for the current location. Creating a cloud shared local can report
 * progress before DocumentOpening and so sets up the UI with a download stage. DocumentOpening
 * then starts the host load, each link opening and opened adds and finishes a nested handler, and
 * DocumentOpened finishes everything or shows an error and clears the state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Collaborate.Worksharing
{
  public class OpenModelObserver
  {
    private static OpenModelObserver mSingleton;
    private UIControlledApplication mUIApp;
    private ControlledApplication mApp;
    private string mCloudCacheRootPath;
    /// <summary>
    /// The location being downloaded and its progress callback; null until the first progress event
    /// and again after each open ends.
    /// </summary>
    private KeyValuePair<string, Action<bool, double, double, double>>? mDownloadIndicator;
    private LoadDocumentProgressHandler mHostDocOpeningProgresHandler;
    private OpenModelUI mOpenModelUI;

    public static void registerSingleton(UIControlledApplication app)
    {
      mSingleton = new OpenModelObserver(app);
    }

    private OpenModelObserver(UIControlledApplication app)
    {
      mUIApp = app;
      mApp = app.ControlledApplication;
      mCloudCacheRootPath = Autodesk.Revit.DB.Collaborate.LocalCloudCache.getRootPath();
      mDownloadIndicator = null;
      mOpenModelUI = null;
      mHostDocOpeningProgresHandler = null;
      mApp.DocumentOpening += handleDocumentOpening;
      mApp.DocumentOpened += handleDocumentOpened;
      mApp.LinkedResourceOpening += handleLinkedResourceOpening;
      mApp.LinkedResourceOpened += handleLinkedResourceOpened;
      mApp.WorksharedOperationProgressChanged += handleCreateRvtProgressChanged;
    }

    private void handleDocumentOpening(object sender, DocumentOpeningEventArgs args)
    {
      // A handler left over from an open that never reached DocumentOpened is dropped without
      // being finished, and its UI goes with it.
      if (mHostDocOpeningProgresHandler != null)
      {
        mApp.WriteJournalComment(string.Format("OpenModelScope warning: dangling progress handler {0} at handleDocumentOpening", mHostDocOpeningProgresHandler.Path), false);
        mHostDocOpeningProgresHandler = null;
        mOpenModelUI = null;
      }
      // Only cloud paths get progress tracking. A local open clears the state, so the link and
      // opened handlers below do nothing for it.
      if (ModelPathUtils.ConvertUserVisiblePathToModelPath(args.PathName).CloudPath)
      {
        // The UI may already exist, created with a download stage when the shared local was made
        // before this open.
        if (mOpenModelUI == null)
        {
          // In case the UI has not been set up yet, initialize it here.
          mOpenModelUI = new OpenModelUI(mUIApp, args.PathName, false, false);
        }
        Action<double> reportAction = mOpenModelUI.startLoad(args.PathName, true);
        mHostDocOpeningProgresHandler = new LoadDocumentProgressHandler(mApp, args.PathName, null, reportAction);
        mHostDocOpeningProgresHandler.startHandling();
      }
      else
      {
        mHostDocOpeningProgresHandler = null;
        mOpenModelUI = null;
      }
    }

    private void handleDocumentOpened(object sender, DocumentOpenedEventArgs args)
    {
      if (args.Status != RevitAPIEventStatus.Succeeded)
      {
        if (mOpenModelUI != null)
        {
          mOpenModelUI.showError();
          mOpenModelUI = null;
          mHostDocOpeningProgresHandler = null;
        }
        // The next open's first progress event then creates a new download indicator.
        mDownloadIndicator = null;
        return;
      }

      if (mHostDocOpeningProgresHandler != null)
      {
        mHostDocOpeningProgresHandler.finishHandling();
        mHostDocOpeningProgresHandler = null;
      }
      mDownloadIndicator = null;
      if (mOpenModelUI != null)
      {
        mOpenModelUI.finishLoad(args.Document.PathName);
        mOpenModelUI = null;
      }
    }

    private void handleLinkedResourceOpening(object sender, LinkedResourceOpeningEventArgs args)
    {
      Action<double> reportAction = null;
      if (mOpenModelUI != null)
      {
        reportAction = mOpenModelUI.startLoad(args.LinkedResourcePathName, false);
      }
      if (mHostDocOpeningProgresHandler != null)
      {
        // A link is nested under the deepest open handler, so a link that starts while another is
        // loading becomes that link's child.
        var childHanlder = mHostDocOpeningProgresHandler.OpenLeaf.addChild(args.LinkedResourcePathName, reportAction);
        childHanlder.startHandling();
      }
    }

    private void handleLinkedResourceOpened(object sender, LinkedResourceOpenedEventArgs args)
    {
      if (mHostDocOpeningProgresHandler != null)
      {
        // Finishes the most recently started link. Its finishHandling clears its parent's
        // OpenChild, so the next link finished is the parent.
        mHostDocOpeningProgresHandler.OpenLeaf.finishHandling();
      }
      if (mOpenModelUI != null)
      {
        mOpenModelUI.finishLoad(args.LinkedResourcePathName);
      }
    }

    private void handleCreateRvtProgressChanged(object sender, WorksharedOperationProgressChangedEventArgs args)
    {
      if (args is CreateRelatedFileProgressChangedEventArgs)
      {
        var progressArgs = args as CreateRelatedFileProgressChangedEventArgs;
        // A failed shared-local creation ends the open UI at once with an error.
        if (progressArgs.CreatingCloudSharedLocal && progressArgs.Status != RevitAPIEventStatus.Succeeded)
        {
          if (mOpenModelUI != null)
          {
            mOpenModelUI.showError();
            mOpenModelUI = null;
          }
          mDownloadIndicator = null;
          return;
        }

        // Start download observing.
        if (mOpenModelUI == null)
        {
          // Reduces to this: the event is creating a shared local, or a cloud host open is already
          // in progress.
          if (progressArgs.CreatingCloudSharedLocal || (!progressArgs.CreatingCloudSharedLocal && mHostDocOpeningProgresHandler != null))
          {
            // In case the UI has not been set up yet, initialize it here.
            mOpenModelUI = new OpenModelUI(mUIApp, progressArgs.Location, true, progressArgs.FullDownload);
          }
        }
        if (mOpenModelUI != null)
        {
          // A new callback is made when the location changes (compared ignoring case). The same
          // location reuses the callback, so its running byte total carries on.
          if (!mDownloadIndicator.HasValue || !string.Equals(mDownloadIndicator.Value.Key, progressArgs.Location, StringComparison.CurrentCultureIgnoreCase))
          {
            mDownloadIndicator = new KeyValuePair<string, Action<bool, double, double, double>>(progressArgs.Location, mOpenModelUI.startDownload(progressArgs.Location));
          }
          // FinishedSize is added to a running sum inside the callback, not taken as a total.
          mDownloadIndicator.Value.Value.Invoke(progressArgs.FullDownload, progressArgs.Speed, progressArgs.FinishedSize, progressArgs.TotalSize);
        }
      }
    }
  }
}
