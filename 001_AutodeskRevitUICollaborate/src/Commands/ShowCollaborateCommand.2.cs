using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI.Collaborate.Views;
using System;
using System.Windows;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
  /// <summary>
  /// Entry point: saves the local file, lets the user choose cloud or in-house server, then runs
  /// the matching command.
  /// </summary>
  public class ShowCollaborateCommand : System.Windows.Input.ICommand
  {
    private UIApplication _revitUIApplication;

    public ShowCollaborateCommand(UIApplication app)
    {
      _revitUIApplication = app;
    }
    public bool CanExecute(object parameter)
    {      
      return true;
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter)
    {
      SaveLocalFileCommand cmdSave = new SaveLocalFileCommand(_revitUIApplication);
      cmdSave.Execute(null);
      // If saving is still possible after the save ran, it is taken as not done and the flow
      // stops.
      if (cmdSave.CanExecute(_revitUIApplication))
      {
        return;
      }

      CollaborateWindow window = new CollaborateWindow(_revitUIApplication);
      window.SetParent(_revitUIApplication.MainWindowHandle);
      window.ShowDialog();

      // A closed or cancelled window (null or false) ends the flow.
      if( true != window.DialogResult )
      {
        return;
      }

      if (window.UseCloudCollaboration)
      {
        var cloudCommand = new EnableCloudCollaborationCommand(_revitUIApplication);
        cloudCommand.Execute(null);
      }
      else
      {
        var entCommand = new EnableEnterpriseCollaborationCommand(_revitUIApplication);
        entCommand.Execute(null);
      }
    }

    public void RaiseCanExecuteChanged()
    {
      if (CanExecuteChanged != null)
      {
        CanExecuteChanged(this, EventArgs.Empty);
      }
    }
  }
}
