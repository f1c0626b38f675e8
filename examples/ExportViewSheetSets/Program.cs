// Example for the view sheet set library: reads a document from standard input, one line each:
//   set NAME VIEW,VIEW,...   a view sheet set with its views
//   save NAME,NAME,...       the sets to save as the chosen ones
// then saves the chosen set ids, reads them back and lists the document's sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Addin.ExportViewSelector;
using Autodesk.Revit.DB;

namespace ExportViewSheetSets
{
    public static class Program
    {
        public static int Main()
        {
            var document = new Document();
            var views = new Dictionary<string, View>();
            var chosen = new List<string>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length >= 2 && words[0] == "set")
                {
                    var setViews = (words.Length > 2 ? words[2].Split(',') : new string[0])
                        .Select(n => views.TryGetValue(n, out View v) ? v : views[n] = document.Add(new View(n)));
                    document.Add(new ViewSheetSet(words[1], setViews.ToList()));
                }
                else if (words.Length == 2 && words[0] == "save")
                {
                    chosen.AddRange(words[1].Split(','));
                }
            }

            List<ViewSheetSet> sets = ExportViewUtility.GetViewSheetSetList(document);
            var manager = ExportViewSheetSetManager.Instance;
            manager.Initialize(document);
            manager.SaveExportViewSheetSetIds(sets.Where(s => chosen.Contains(s.Name)).Select(s => s.Id.IntegerValue).ToList());

            Console.WriteLine("saved ids: " + string.Join(",", manager.GetExportViewSheetSetIdArray()));
            Console.WriteLine("version: " + manager.GetMajorVersion() + "." + manager.GetMinorVersion());
            foreach (ViewSheetSet set in sets)
            {
                Console.WriteLine("set " + set.Id + " " + set.Name + ": " + string.Join(",", set.Views.Cast<View>().Select(v => v.Name)));
            }
            return 0;
        }
    }
}
