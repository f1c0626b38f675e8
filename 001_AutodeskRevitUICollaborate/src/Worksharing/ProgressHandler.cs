/*
 * Turns the application's nested progress events into one overall percentage from 0 to 100.
 * ProgressHandler subscribes to ProgressChanged between start and finish and keeps a stack of
 * ProgressMeter objects linked through Parent. Each Started event pushes a meter, and each
 * Finished event closes the current meter and pops it. A value is reported only when it has risen
 * at least 0.1 points since the last report. RLOpenMergeProgressHandler attaches to cloud
 * sync-with-central operations and rescales only the open-merge part of a reload-latest into a
 * fraction for a callback.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Collaborate.Worksharing
{
  public abstract class ProgressHandler
  {
    /// <summary>
    /// Measured in percentage points on the 0 to 100 scale, not as a fraction.
    /// </summary>
    protected const double cReportGranularity = 0.1;
    protected ControlledApplication mApp;

    protected ProgressHandler(ControlledApplication app)
    {
      mApp = app;
    }

    /// <summary>
    /// Uses a root meter with a range of 0 to 1 that spans 0 to 100 percent. The reported value is
    /// set to -1, so the initial 0 passes the granularity check and is reported.
    /// </summary>
    protected void start(string operationDescription)
    {
      mApp.ProgressChanged += handleProgressChange;

      mOperationDescription = operationDescription;
      mCurrentMeter = new ProgressMeter(null, 0, 1);
      mReportedPercent = -1;

      reportProgress(0);
    }

    /// <summary>
    /// Unsubscribes before the final report. The meter closed here is whichever one is current,
    /// which may be a nested meter.
    /// </summary>
    protected void finish(bool report=true)
    {
      mApp.ProgressChanged -= handleProgressChange;

      if (report && mCurrentMeter != null)
      {
        reportProgress(mCurrentMeter.close());
      }
    }

    protected virtual void report(double percent)
    {
      string msg = string.Format("ProgressBarTesting - {0}: {1}", mOperationDescription, percent);
      mApp.WriteJournalComment(msg, true);
    }

    /// <summary>
    /// For a Finished event, the meter first moves to the final position, then close may jump it to
    /// its upper percent, and then the parent becomes current again. The parent's StepPercent was
    /// set to -1 when the child was opened, so its next moveTo recomputes the step from the range
    /// that remains.
    /// </summary>
    private void handleProgressChange(object sender, ProgressChangedEventArgs args)
    {
      if (args.Stage == ProgressStage.Started)
      {
        mCurrentMeter = new ProgressMeter(mCurrentMeter, args.LowerRange, args.UpperRange);
      }
      else if (args.Stage == ProgressStage.RangeChanged)
      {
        mCurrentMeter.updateRange(args.LowerRange, args.UpperRange, args.Position);
      }

      double percent = mCurrentMeter.moveTo(args.Position);

      if (args.Stage == ProgressStage.Finished)
      {
        percent = mCurrentMeter.close();
        mCurrentMeter = mCurrentMeter.Parent;
      }

      reportProgress(percent);
    }

    /// <summary>
    /// Reports only increases of 0.1 or more, so decreases and small changes are dropped.
    /// </summary>
    private void reportProgress(double percent)
    {
      if ((percent - mReportedPercent) >= cReportGranularity)
      {
        report(percent);
        mReportedPercent = percent;
      }
    }

    private string mOperationDescription;
    private ProgressMeter mCurrentMeter;
    private double mReportedPercent;
  }

  /// <summary>
  /// A meter maps its position range onto a slice of percent. A child starts at the parent's
  /// current percent and covers half of what is left. Example: the parent is at 20 of 100, so the
  /// child spans 20 to 60, and with a range of 0 to 10 each step adds 4.
  /// </summary>
  public class ProgressMeter
  {
    public ProgressMeter(ProgressMeter parent, int lowerRange, int upperRange)
    {
      Parent = parent;

      if (Parent != null)
      {
        Parent.OpenChild = this;
        Parent.StepPercent = -1;
      }

      LowerRange = lowerRange;
      UpperRange = upperRange;

      CurrentPosition = LowerRange;

      LowerPercent = Parent != null ? Parent.CurrentPercent : 0;
      UpperPercent = Parent != null ? (Parent.UpperPercent - LowerPercent) * cScale + LowerPercent : cMaxPercent;

      CurrentPercent = LowerPercent;
      StepPercent = (UpperPercent - LowerPercent) / (UpperRange - LowerRange);
    }

    /// <summary>
    /// When StepPercent is -1, the step is recomputed so that the remaining positions fill the
    /// remaining percent. It is 0 if the position is already at or past UpperRange. Copying
    /// CurrentPercent to the parent keeps the parent in step with its open child.
    /// </summary>
    public double moveTo(int position)
    {
      if (StepPercent < 0)
      {
        StepPercent = position < UpperRange ? (UpperPercent - CurrentPercent) / (UpperRange - position) : 0;
        CurrentPosition = position;
      }

      CurrentPercent += StepPercent * (position - CurrentPosition);
      CurrentPosition = position;

      if (Parent != null)
      {
        Parent.CurrentPercent = CurrentPercent;
      }

      return CurrentPercent;
    }

    /// <summary>
    /// Setting CurrentPosition before moveTo means the recomputed step is applied to a difference
    /// of zero, so the percent does not jump when the range changes.
    /// </summary>
    public double updateRange(int lowerRange, int upperRange, int position)
    {
      StepPercent = -1;

      LowerRange = lowerRange;
      UpperRange = upperRange;
      CurrentPosition = position;

      return moveTo(position);
    }

    /// <summary>
    /// If the meter has covered 10% of its span or less, it stays where it is instead of jumping to
    /// UpperPercent. Example: a span of 20 to 60 that is at 23 covers 7.5%, so it keeps 23.
    /// </summary>
    public double close()
    {
      if ((CurrentPercent - LowerPercent) / (UpperPercent - LowerPercent) <= cCloseThreshold)
      {
        return CurrentPercent;
      }

      return moveTo(UpperRange);
    }

    public ProgressMeter Parent { get; private set; } = null;
    public ProgressMeter OpenChild { get; private set; } = null;

    public int LowerRange { get; private set; }
    public int UpperRange { get; private set; }
    public int CurrentPosition { get; private set; }

    public double LowerPercent { get; private set; }
    public double UpperPercent { get; private set; }
    public double CurrentPercent { get; private set; }
    public double StepPercent { get; private set; }

    public const double cMaxPercent = 100;
    public const double cScale = 0.5;
    public const double cCloseThreshold = 0.1;
  }

  public class RLOpenMergeProgressHandler : ProgressHandler
  {
    public RLOpenMergeProgressHandler(ControlledApplication app, Action<double> reportAction)
      : base(app)
    {
      mReportAction = reportAction;

      // Progress is tracked only for cloud models, and only between the synchronizing and
      // synchronized events.
      app.DocumentSynchronizingWithCentral += (sender, args) =>
        {
          if (args.Document.IsModelInCloud)
          {
            app.WorksharedOperationProgressChanged += handleProgressChanged;
          }
        };

      app.DocumentSynchronizedWithCentral += (sender, args) =>
        {
          if (args.Document.IsModelInCloud)
          {
            app.WorksharedOperationProgressChanged -= handleProgressChanged;

            // False detaches from ProgressChanged without sending a final report to the callback.
            finish(false);
          }
        };
    }

    /// <summary>
    /// Reload-latest events start tracking once and update the merge flag. Any other kind of event
    /// that arrives during tracking ends it and resets the hidden offset.
    /// </summary>
    private void handleProgressChanged(object sender, WorksharedOperationProgressChangedEventArgs args)
    {
      if (args is DocumentReloadLatestProgressChangedEventArgs)
      {
        DocumentReloadLatestProgressChangedEventArgs roLatest = args as DocumentReloadLatestProgressChangedEventArgs;
        this.mIsInOpenMerge = roLatest.IsMerging;
        if (!mStarted){
            start(string.Format("RL.OpenMerge - {0}", args.Location));
            mStarted = true;
        }
      }
      else
      {
        if (mStarted)
        {
          finish();
          mStarted = false;
          this.mIsInOpenMerge = false;
          mHidenPercent = 0;
        }
      }
    }

    /// <summary>
    /// Progress made before the merge is stored as the hidden offset, and merge progress is
    /// rescaled over what remains. Example: with an offset of 40, a percent of 70 gives
    /// 100*(70-40)/60 = 50, so 0.5 is sent. No journal comment is written, because the base method
    /// is not called.
    /// </summary>
    protected override void report(double percent)
    {
      if (mStarted && mIsInOpenMerge)
      {
        double realPercent = mHidenPercent >= 100 ? 100.0 : 100 * (percent - mHidenPercent) / (100 - mHidenPercent);
        mReportAction.Invoke(realPercent / 100);
      }
      else
      {
        mHidenPercent = percent;
      }
    }

    private bool mStarted = false;
    private bool mIsInOpenMerge = false;
    private double mHidenPercent = 0;
    private Action<double> mReportAction = null;
  }
}
