/*
 * Drives a host session: Open walks a document through the host's opening events, and Idle runs
 * queued external events and then raises Idling. CanExecute and Press invoke the single binding of
 * a named command; Press also feeds console input and captures what is printed.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Tests
{
    /// <summary>A host session as the host stand-in runs it, with the console as its dialogs.</summary>
    internal class HostSession
    {
        public Application App { get; } = new Application();
        public UIControlledApplication Controlled { get; }
        public UIApplication UI { get; }

        public HostSession()
        {
            Controlled = new UIControlledApplication(App);
            UI = new UIApplication(App);
        }

        public Document Open(Document document)
        {
            document.Application = App;
            App.Raise("DocumentOpening", App, new DocumentOpeningEventArgs(document.PathName));
            App.Documents.Add(document);
            // The active UI document is set before DocumentOpened and view activation are raised,
            // so handlers of those events find it active.
            UI.ActiveUIDocument = new UIDocument(document);
            App.Raise("DocumentOpened", App, new DocumentOpenedEventArgs(document));
            App.UIEvents.RaiseViewActivated(UI, document);
            return document;
        }

        public void Idle()
        {
            // External events raised inside an Idling handler run only on the next Idle call.
            ExternalEvent.RunPending(UI);
            App.UIEvents.RaiseIdling(UI);
        }

        /// <summary>
        /// Single throws when a command has no binding or more than one.
        /// </summary>
        public bool CanExecute(string command) { return Controlled.Bindings[command].Single().RaiseCanExecute(UI); }

        public string Press(string command, string input) { return Console(input, () => Controlled.Bindings[command].Single().RaiseExecuted(UI)); }

        /// <summary>Runs the action with the input lines as the console's input; answers what it printed.</summary>
        public static string Console(string input, Action action)
        {
            TextReader oldIn = System.Console.In;
            TextWriter oldOut = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetIn(new StringReader(input));
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Both streams are restored even when the action throws; the captured output is
                // then lost with the exception.
                System.Console.SetIn(oldIn);
                System.Console.SetOut(oldOut);
            }
            return output.ToString();
        }
    }
}
