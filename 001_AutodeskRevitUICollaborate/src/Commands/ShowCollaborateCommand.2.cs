/*
 * Binds the collaborate command to the Revit UI application passed to its constructor, stored for
 * its other members.
 */
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.Revit.UI.Collaborate.Utils;
using Autodesk.Revit.UI.Collaborate.Views;
using System;
using System.Windows;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
  public partial class ShowCollaborateCommand : System.Windows.Input.ICommand
  {
    public ShowCollaborateCommand(UIApplication app)
    {
      _revitUIApplication = app;
    }
  }
}
