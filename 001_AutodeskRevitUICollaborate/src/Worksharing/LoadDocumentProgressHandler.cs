/*
 * Reports progress for loading a document and its nested loads as a chain of handlers. Each
 * handler has at most one open child, and OpenLeaf walks down the chain to the deepest one.
 * Progress goes to the callback given at construction, or to the base class when there is none.
 * Finishing a handler first finishes any child still open, then detaches it from its parent.
 * Adding a child while another is still open finishes the stale one without a final report.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Collaborate.Worksharing;
using DB = Autodesk.Revit.DB;
namespace Autodesk.Revit.UI.Collaborate.Worksharing
{
  public class LoadDocumentProgressHandler : ProgressHandler
  {
    private Action<double> mReportAction;

    /// <summary>
    /// A null callback falls back to the base class's reporting.
    /// </summary>
    override protected void report(double percent)
    {
      if (mReportAction != null)
        mReportAction.Invoke(percent);
      else
        base.report(percent);
    }

    public string Path { get; private set; }
    public LoadDocumentProgressHandler Parent { get; private set; }
    public LoadDocumentProgressHandler OpenChild { get; private set; }
    /// <summary>
    /// Follows OpenChild links to the deepest open handler, or returns this handler when it has no
    /// child.
    /// </summary>
    public LoadDocumentProgressHandler OpenLeaf
    {
      get
      {
        LoadDocumentProgressHandler leaf = this;
        while (leaf.OpenChild != null)
        {
          leaf = leaf.OpenChild;
        }
        return leaf;
      }
    }

    public LoadDocumentProgressHandler(ControlledApplication app,
                                       string path,
                                       LoadDocumentProgressHandler parent,
                                       Action<double> reportAction)
      : base(app)
    {
      Path = path;
      Parent = parent;
      OpenChild = null;
      mReportAction = reportAction;
    }

    public void startHandling()
    {
      start(string.Format("Load {0}", Path));
    }

    /// <summary>
    /// A child still open is finished first with the same report flag. Clearing Parent.OpenChild
    /// afterwards makes the parent the new OpenLeaf.
    /// </summary>
    public void finishHandling(bool report = true)
    {
      if (OpenChild != null)
      {
        mApp.WriteJournalComment(string.Format("LoadDocumentProgressHandler Warning: dangling progress handler {0} at finishHandling", OpenChild.Path), false);
        OpenChild.finishHandling(report);
      }
      finish(report);
      if (Parent != null)
      {
        Parent.OpenChild = null;
      }
    }

    /// <summary>
    /// The new child becomes OpenChild and gets this handler as its Parent.
    /// </summary>
    public LoadDocumentProgressHandler addChild(string path, Action<double> reportAction)
    {
      if (OpenChild != null)
      {
        mApp.WriteJournalComment(string.Format("LoadDocumentProgressHandler Warning: dangling progress handler {0} at addChild", OpenChild.Path), false);
        OpenChild.finishHandling(false);
      }
      OpenChild = new LoadDocumentProgressHandler(mApp, path, this, reportAction);
      return OpenChild;
    }
  }
}
