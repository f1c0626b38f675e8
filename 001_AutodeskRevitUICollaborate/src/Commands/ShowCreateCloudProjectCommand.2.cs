using System;
using Autodesk.Revit.UI.Collaborate.ViewModels;
using Autodesk.Revit.UI.Collaborate.Views;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Utils;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Autodesk.Revit.UI.Collaborate.Commands
{
    /// <summary>
    /// Creates a cloud project from a dialog and exposes it through NewCloudProject. On cancel, an
    /// invalid name or a failure, that property keeps its previous value.
    /// </summary>
    internal partial class ShowCreateCloudProjectCommand : ICommand
    {
    }
}
