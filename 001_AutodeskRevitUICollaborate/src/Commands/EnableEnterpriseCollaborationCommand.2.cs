using System;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate.Views;


namespace Autodesk.Revit.UI.Collaborate.Commands
{
    /// <summary>
    /// Switches the active document to collaboration on the in-house server. The work itself is
    /// done by CollaborateUtils.EnableEnterpriseCollaboration.
    /// </summary>
    partial class EnableEnterpriseCollaborationCommand : System.Windows.Input.ICommand
    {
    }
}
