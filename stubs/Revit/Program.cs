// The stand-in Revit program, not Autodesk's: Autodesk Revit is a CAD program that can't run here.
// It does what Revit does for an add-in and no more: reads the add-in manifest, loads the assembly it
// names and starts the application class, opens a model (the stand-in's JSON format), if one is named, and
// activates its view; then it plays the user and the web page from typed commands, one a line (README.md). After
// each line it runs what the add-in queued and goes idle; at the end of input it shuts the add-in down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Wpf;

namespace Autodesk.Revit.StandIn
{
    public class Host
    {
        public readonly UIApplication Ui = new(new ControlledApplication());
        readonly UIControlledApplication app;
        readonly List<IExternalApplication> addins = new();

        public Host(string manifest, string model)
        {
            app = new UIControlledApplication(Ui);
            string dir = Path.GetDirectoryName(Path.GetFullPath(manifest));
            foreach (var a in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                var addin = (IExternalApplication)Assembly.LoadFrom(Path.Combine(dir, (string)a.Element("Assembly")))
                    .CreateInstance((string)a.Element("FullClassName"));
                if (addin.OnStartup(app) != Result.Succeeded) Console.WriteLine("revit: " + a.Element("Name")?.Value + " did not start.");
                addins.Add(addin);
            }
            foreach (var tab in Ui.tabs)
                foreach (var panel in tab.Value)
                    Console.WriteLine("ribbon " + tab.Key + " > " + panel.name + ": " + string.Join(", ", panel.items.Select(i => i.Name)));
            if (model != null) Ui.OpenAndActivateDocument(model);
            Idle();
        }

        Document Doc => Ui.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No model is open.");

        /// One typed command; what Revit would show as an error is printed, and the program goes on.
        public void Run(string line)
        {
            try { Do(line.Trim()); }
            catch (Exception e) { Console.WriteLine("revit: " + (e.InnerException ?? e).Message); }
            Idle();
        }

        void Idle()
        {
            try { ExternalEvent.RunRaised(Ui); Ui.Idle(); }
            catch (Exception e) { Console.WriteLine("revit: " + e.Message); }
        }

        public void Shutdown() { foreach (var a in addins) a.OnShutdown(app); }

        void Do(string line)
        {
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            switch (w[0])
            {
                case "click":
                    var button = Ui.tabs.Values.SelectMany(t => t).SelectMany(p => p.items).OfType<PushButtonData>()
                        .FirstOrDefault(b => b.Name == w[1]) ?? throw new ArgumentException("No button " + w[1] + ".");
                    var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
                    string message = "";
                    if (command.Execute(new ExternalCommandData(Ui), ref message, new ElementSet()) == Result.Failed)
                        Console.WriteLine("revit: " + message);
                    break;
                case "page":
                    var pane = Ui.panes.Values.FirstOrDefault(p => p.shown && p.data.FrameworkElement is WebView2)
                        ?? throw new InvalidOperationException("No pane with a page is open.");
                    ((WebView2)pane.data.FrameworkElement).CoreWebView2.PostFromPage(line.Substring(4).Trim());
                    break;
                case "select":
                    Ui.ActiveUIDocument.Selection.SetElementIds(w.Skip(1).Select(n => Find(n).Id).ToList());
                    break;
                case "pick":
                    Ui.ActiveUIDocument.Selection.picks.Enqueue(Find(w[1]));
                    break;
                case "move":
                case "copy":
                    var by = new XYZ(Ft(w[2]), Ft(w[3]), Ft(w[4]));
                    var id = Find(w[1]).Id;
                    Edit(w[0], () => { if (w[0] == "move") ElementTransformUtils.MoveElement(Doc, id, by); else ElementTransformUtils.CopyElement(Doc, id, by); });
                    break;
                case "delete":
                    Edit(w[0], () => Doc.Delete(Find(w[1]).Id));
                    break;
                case "set":
                    var name = string.Join(" ", w.Skip(2).Take(w.Length - 3));
                    var p = Find(w[1]).LookupParameter(name) ?? throw new ArgumentException("No parameter " + name + ".");
                    Edit(w[0], () => { if (p.StorageType == StorageType.Double) p.Set(Ft(w.Last())); else p.Set(w.Last()); });
                    break;
                case "open":
                    Ui.OpenAndActivateDocument(line.Substring(4).Trim());
                    break;
                case "list":
                    foreach (var e in new FilteredElementCollector(Doc))
                        Console.WriteLine(e.Id + "\t" + (e.Category?.Name ?? "-") + "\t" + e.Name + (e.IsHidden(Doc.ActiveView) ? "\thidden" : ""));
                    break;
                default:
                    throw new ArgumentException("Unknown command " + w[0] + ".");
            }
        }

        /// An element by its id, else by its name.
        Element Find(string idOrName) =>
            (int.TryParse(idOrName, out int id) ? Doc.GetElement(new ElementId(id)) : new FilteredElementCollector(Doc).FirstOrDefault(e => e.Name == idOrName))
            ?? throw new ArgumentException("No element " + idOrName + ".");

        /// A user edit: its own transaction.
        void Edit(string what, Action change)
        {
            using var t = new Transaction(Doc, what);
            t.Start();
            change();
            t.Commit();
        }

        static double Ft(string mm) => double.Parse(mm, System.Globalization.CultureInfo.InvariantCulture) / 304.8;

        public static void Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2) { Console.Error.WriteLine("usage: mono Revit.exe <add-in manifest> [<model file>]"); Environment.Exit(2); }
            var host = new Host(args[0], args.Length > 1 ? args[1] : null);
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line);
            host.Shutdown();
        }
    }
}
