/*
 * Drives the shared CollaborationOpenDialog for one model open: a main bar plus a download bar and
 * a load bar per file. Sub-indicators sit on a stack keyed by path, each pairing an optional
 * download callback with a load callback. startDownload and startLoad reuse the top entry for the
 * same path or push a new one, and finishLoad pops entries up to that path. Progress for the host
 * file also feeds the main bar, which gives the download a fixed share and loading the rest. While
 * the dialog is open, task dialogs are caught and closed. Once the dialog closes, the handlers
 * unsubscribe at the next idle.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Collaborate.Views;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Collaborate;
using DB = Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Collaborate.Worksharing
{
  public class OpenModelUI
  {
    private UIControlledApplication mUIApp;
    private ControlledApplication mApp;
    private CollaborationOpenDialog mOpenDialog;
    private string mHostPath;
    private Action<double, bool> mMainIndicator;
    /// <summary>
    /// Each entry pairs a path with its download callback (null when pushed by startLoad) and its
    /// load callback.
    /// </summary>
    private Stack<KeyValuePair<string, KeyValuePair<Action<bool, double, double, double>, Action<double>>>> mSubIndicators;
    /// <summary>
    /// Share of the main bar given to downloading: 0.3 for a partial download, 0.5 for a full one.
    /// </summary>
    private const double sPartialDownloadPortionInOpen = 0.3;
    private const double sFullDownloadPortionInOpen = 0.5;
    private const int IDCLOSE = 8;

    public OpenModelUI(UIControlledApplication app, string hostPath, bool includeDownload, bool fullDownload)
    {
      mUIApp = app;
      mApp = app.ControlledApplication;
      mHostPath = hostPath;
      mMainIndicator = createMainIndicator(includeDownload, fullDownload);
      mSubIndicators = new Stack<KeyValuePair<string, KeyValuePair<Action<bool, double, double, double>, Action<double>>>>();
      mOpenDialog = CollaborationOpenDialog.Instance();
      mOpenDialog.SetHostName(getFileName(hostPath));
      // Added to, not replaced: an earlier instance sharing the open dialog also hears of its close.
      mOpenDialog.PostCloseAction += dialogClosed;
      mUIApp.DialogBoxShowing += handleDialogBoxShowing;
      // Idling checks after each pass whether the dialog has closed so the handlers can be
      // removed.
      mUIApp.Idling += unregisterEvent;
    }

    public Action<bool, double, double, double> startDownload(string path)
    {
      bool isHost = string.Equals(path, mHostPath, StringComparison.CurrentCultureIgnoreCase);
      // When the top entry already matches the path, it is reused instead of pushing a duplicate;
      // an entry from startLoad has no download callback and gives way to one that has.
      if (mSubIndicators.Count > 0
          && string.Equals(mSubIndicators.Peek().Key, path, StringComparison.CurrentCultureIgnoreCase))
      {
        if (mSubIndicators.Peek().Value.Key != null)
        {
          return mSubIndicators.Peek().Value.Key;
        }
        mSubIndicators.Pop();
      }
      mSubIndicators.Push(new KeyValuePair<string, KeyValuePair<Action<bool, double, double, double>, Action<double>>>(
                            path,
                            new KeyValuePair<Action<bool, double, double, double>, Action<double>>(
                              createDownloadIndicator(path, isHost),
                              createLoadIndicator(path, isHost))));
      return mSubIndicators.Peek().Value.Key;
    }

    /// <summary>
    /// Reuses the top entry for the same path even when startDownload pushed it, so a file's
    /// download and load share one entry.
    /// </summary>
    public Action<double> startLoad(string path, bool isHost)
    {
      if (mSubIndicators.Count > 0
          && string.Equals(mSubIndicators.Peek().Key, path, StringComparison.CurrentCultureIgnoreCase))
      {
        return mSubIndicators.Peek().Value.Value;
      }
      mSubIndicators.Push(new KeyValuePair<string, KeyValuePair<Action<bool, double, double, double>, Action<double>>>(
                            path,
                            new KeyValuePair<Action<bool, double, double, double>, Action<double>>(
                              null,
                              createLoadIndicator(path, isHost))));
      return mSubIndicators.Peek().Value.Value;
    }

    /// <summary>
    /// Marks entries complete and pops them down to and including path. For the stack host, A, B,
    /// calling finishLoad(A) finishes B and A and leaves host. An unknown path empties the stack.
    /// </summary>
    public void finishLoad(string path)
    {
      while (mSubIndicators.Count > 0)
      {
        var indicator = mSubIndicators.Pop();
        indicator.Value.Value.Invoke(100);
        if (string.Equals(indicator.Key, path, StringComparison.CurrentCultureIgnoreCase))
          break;
      }
    }

    public void showError()
    {
      mOpenDialog?.showError();
    }

    private void dialogClosed()
    {
      mOpenDialog = null;
    }

    private void handleDialogBoxShowing(object sender, DialogBoxShowingEventArgs args)
    {
      // Once the progress dialog has closed, task dialogs are left to the user.
      var openDialog = mOpenDialog;
      // Once the progress dialog has closed, task dialogs are left alone and shown to the user.
      if (openDialog == null)
      {
        return;
      }
      if (args is TaskDialogShowingEventArgs)
      {
        var taskDialogArgs = args as TaskDialogShowingEventArgs;
        if (taskDialogArgs.DialogId.Equals("TaskDialog_Unresolved_References"))
        {
          // The unresolved-references dialog is not dismissed; the progress dialog closes so that
          // the user can answer it.
          openDialog.EnsureClosed();
          return;
        }
        openDialog.UpdateErrorMessage(taskDialogArgs.Message);
        // IDCLOSE is the Win32 Close result code. The dialog's message is moved into the progress
        // dialog and the dialog is dismissed as closed.
        if (!taskDialogArgs.OverrideResult(IDCLOSE))
        {
          mApp.WriteJournalComment(string.Format("OpenModelScope warning: Failed to dismiss dialog {0}", taskDialogArgs.DialogId), false);
        }
      }
    }

    private void unregisterEvent(object sender, IdlingEventArgs args)
    {
      // When the diagbox is closed, unregister events
      if (mOpenDialog == null)
      {
        mUIApp.DialogBoxShowing -= handleDialogBoxShowing;
        mUIApp.Idling -= unregisterEvent;
      }
    }

    private static string getFileName(string filePath)
    {
      // When there is no separator, LastIndexOfAny gives -1 and the whole string is kept; for
      // C:\a\b.rvt the result is b.rvt.
      return filePath.Substring(filePath.LastIndexOfAny(dirSeparatorChars) + 1);
    }

    static char[] dirSeparatorChars = new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };

    private Action<bool, double, double, double> createDownloadIndicator(string path, bool isHost)
    {
      // Each callback keeps its own running sum of received bytes across calls.
      double accumulatedSize = 0;
      return (fullDownload, speed, finishSizeSinceLastReport, totalSize) =>
      {
        accumulatedSize += finishSizeSinceLastReport;
        // With totalSize 200, reports of 50 then 100 give 25 then 75 percent. A total of 0 or less
        // shows 0, and more received than the total shows 100.
        double downloadPercent = totalSize <= 0
                               ? 0
                               : totalSize < accumulatedSize
                               ? 1
                               : accumulatedSize / totalSize;
        downloadPercent *= 100;
        mOpenDialog?.UpdateDownloadProgress(isHost, fullDownload, getFileName(path), downloadPercent, speed, totalSize - accumulatedSize);
        if (isHost)
        {
          mMainIndicator(downloadPercent, true);
        }
      };
    }

    private Action<double> createLoadIndicator(string path, bool isHost)
    {
      return (percent) =>
      {
        mOpenDialog?.UpdateLoadProgress(isHost, getFileName(path), percent);
        if (isHost)
        {
          mMainIndicator(percent, false);
        }
      };
    }

    private Action<double, bool> createMainIndicator(bool includeDownload, bool fullDownload)
    {
      // With no download stage the share is 0, so load percent maps straight onto the main bar.
      double downloadPortion = includeDownload ? (fullDownload ? sFullDownloadPortionInOpen : sPartialDownloadPortionInOpen) : 0;
      return (percent, inDownload) =>
      {
        // For a full download (share 0.5), 40 percent downloaded shows 20 on the main bar, and 40
        // percent loaded shows 50 + 0.5 × 40 = 70.
        double realPercent = inDownload ? downloadPortion * percent : downloadPortion * 100 + (1 - downloadPortion) * percent;
        mOpenDialog?.UpdateMainProgress(realPercent);
      };
    }
  }
}
