/*
 * A child dialog where the user picks a cloud hub and a project path, kept in step with a
 * CollaborationInitiationUnifiedViewModel in both directions. The constructor can copy the state
 * of an earlier dialog's view model, then wires handlers that push the view model's selections
 * into the two combo boxes, both when each combo loads and whenever the view model reports a
 * change. The SelectionChanged handlers push the user's choices back into the view model and write
 * them to the journal. Choosing the browse entry opens a tree picker and, on OK, rebuilds the
 * recent-path list. A close request from the view model sets DialogResult and closes the window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.Revit.UI.Collaborate.Views;

namespace Autodesk.Revit.UI.Collaborate.Views
{
  /// <summary>
  /// Interaction logic for CollaborationInitiationUnifiedDialog.xaml
  /// </summary>
  public partial class CollaborationInitiationUnifiedDialog : Autodesk.Revit.WPFFramework.ChildWindow
  {
      private UIApplication _revitUIApplication = null;

    public CollaborationInitiationUnifiedDialog(UIApplication app, CollaborationInitiationUnifiedDialog lastDialog = null)
    {
        _revitUIApplication = app;
      InitializeComponent();
      var vm = new CollaborationInitiationUnifiedViewModel(app)
      {
      };
      this.DataContext = vm;
      this.Title = CollaborateUIRes.CollaborateUsingCloudWorksharing;
      // Lets a reopened dialog start from the previous dialog's choices; when lastDialog is null
      // or holds another kind of DataContext, nothing is copied.
      CollaborationInitiationUnifiedViewModel dialogVM = lastDialog?.DataContext as CollaborationInitiationUnifiedViewModel;
      if(dialogVM != null)
      {
        vm.AssignProperties(dialogVM);
      }

      // A selection is only pushed into a combo when the combo already holds that exact object in
      // Items; otherwise the combo keeps whatever it has.
      ForgeDMHubsCombo.Loaded += (o, e) =>
      {
        if (vm.SelectedCloudHub != null && ForgeDMHubsCombo.SelectedItem != vm.SelectedCloudHub)
        {
          if (ForgeDMHubsCombo.Items.Contains(vm.SelectedCloudHub))
          {
            ForgeDMHubsCombo.SelectedItem = vm.SelectedCloudHub;
          }
        }
      };



      ForgeDMPathsCombo.Loaded += (o, e) =>
      {
        if (vm.SelectedForgePath != null && ForgeDMPathsCombo.SelectedItem != vm.SelectedForgePath)
        {
          if (ForgeDMPathsCombo.Items.Contains(vm.SelectedForgePath))
          {
            ForgeDMPathsCombo.SelectedItem = vm.SelectedForgePath;
          }
        }
      };

      vm.RequestClose += (object sender, CloseViewEventArgs args) =>
      {
        this.DialogResult = args.IsOK;
        this.Close();
      };

      // The inequality check stops a loop: setting SelectedItem fires
      // ForgeDMHubsCombo_SelectionChanged, which finds the view model already equal and sets
      // nothing.
      vm.SelectedCloudHubChanged += (object sender, EventArgs args) =>
      {
        if (ForgeDMHubsCombo.SelectedItem != vm.SelectedCloudHub)
        {
          if (ForgeDMHubsCombo.Items.Contains(vm.SelectedCloudHub))
          {
            ForgeDMHubsCombo.SelectedItem = vm.SelectedCloudHub;
          }
        }
      };
      vm.SelectedForgePathChanged += (object sender, EventArgs args) =>
      {
        if (ForgeDMPathsCombo.SelectedItem != vm.SelectedForgePath)
        {
          if (ForgeDMPathsCombo.Items.Contains(vm.SelectedForgePath))
          {
            ForgeDMPathsCombo.SelectedItem = vm.SelectedForgePath;
          }
        }
      };
    }

    private void ForgeDMPathsCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so changes raised by other selectors inside the combo also
        // arrive here; only the combo's own change is handled.
        if (e.OriginalSource == ForgeDMPathsCombo)
        {
            var vm = DataContext as CollaborationInitiationUnifiedViewModel;
            PathViewModel selectedPath = ForgeDMPathsCombo.SelectedItem as PathViewModel;

            if (vm != null && selectedPath != null)
            {
                _revitUIApplication.Application.WriteJournalComment("Selected Project -" + Autodesk.Revit.DB.Collaborate.CollaborateUtils.ObjectPropertiesAsString(selectedPath.Project), true);

                // The browse entry is not a real path; it opens the tree picker instead.
                if (selectedPath.IsBrowsePlaceholder)
                {
                    CollaborateInitiateTreeViewDialog selector = new CollaborateInitiateTreeViewDialog(_revitUIApplication);
                    selector?.ShowDialog();
                    if (selector != null && selector.DialogResult == true)
                    {
                        var projPath = selector.SelectedPath;

                        //Keep at most 10 previous paths
                        var newProjPaths = new ObservableCollection<PathViewModel>();
                        // count++ compares the old value, so entries 0 to 9 are kept and the
                        // eleventh stops the loop. The rebuilt list is the new path, then at most
                        // ten earlier real paths, then one browse entry: twelve items at most.
                        // Placeholders are never copied.
                        int count = 0;
                        foreach(PathViewModel old in vm.ForgePathMRUs)
                        {
                            if(!old.IsBrowsePlaceholder && !old.IsSelectHintPlaceholder)
                            {
                                if(count++ > 9)//Count first 10 if it's less than 10.
                                {
                                    break;
                                }
                                newProjPaths.Add(old);
                            }
                        }

                        vm.ForgePathMRUs.Clear();
                        vm.ForgePathMRUs.Add(projPath);
                        // The picked path becomes the selection that is written to the view model
                        // below.
                        selectedPath = projPath;
                        foreach(PathViewModel oldProj in newProjPaths)
                        {
                            vm.ForgePathMRUs.Add(oldProj);
                        }
                        vm.ForgePathMRUs.Add(PathViewModel.BrowsePathPlaceHolder());
                    }
                    else
                    {
                        // Cancelled: the previous path stays selected.
                        selectedPath = vm.SelectedForgePath;
                        // The combo is still showing the browse entry, so it is moved back to the
                        // view model's current path.
                        ForgeDMPathsCombo.SelectedItem = selectedPath;
                    }
                }
                if (vm.SelectedForgePath != selectedPath)
                {
                    vm.SelectedForgePath = selectedPath;
                }
            }
        }
    }

    private void ForgeDMHubsCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (e.OriginalSource == ForgeDMHubsCombo)
        {
            var vm = DataContext as CollaborationInitiationUnifiedViewModel;
            HubViewModel selectedHub = ForgeDMHubsCombo.SelectedItem as HubViewModel;

            if (vm != null && selectedHub != null)
            {
                _revitUIApplication.Application.WriteJournalComment(string.Format("Selected Hub: {0}", selectedHub.Name), true);

                if (vm.SelectedCloudHub != selectedHub)
                {
                    vm.SelectedCloudHub = selectedHub;
                }
            }
        }
    }

    /// <summary>
    /// These return an empty string or null when the DataContext is not the expected view model.
    /// </summary>
    public string ModelName => ViewModel?.ModelName ?? "";
    public PathViewModel SelectedForgePath => ViewModel?.SelectedForgePath;
    public string SelectedCloudHub => ViewModel?.SelectedCloudHub?.Name ?? "";

    private CollaborationInitiationUnifiedViewModel ViewModel => DataContext as CollaborationInitiationUnifiedViewModel;
  }
}
