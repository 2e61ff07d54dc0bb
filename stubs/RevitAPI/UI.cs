// Stand-in for the Revit UI API (Autodesk.Revit.UI and its namespaces), not Autodesk's code: the
// ribbon, dockable panes, external commands and events, selection and picking, as the add-in calls
// them. The stand-in Revit program (stubs/Revit) plays the user through the internal members.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }
    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    /// A raised event's handler runs when Revit is next idle; raising it again before then adds nothing.
    public class ExternalEvent
    {
        static readonly List<ExternalEvent> raised = new();
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        /// <summary>
        /// Raise returns nothing in this stub; Revit's Raise returns an ExternalEventRequest that
        /// tells whether the request was accepted, is already pending, or was denied.
        /// </summary>
        public void Raise() { if (!raised.Contains(this)) raised.Add(this); }

        internal static void RunRaised(UIApplication app)
        {
            while (raised.Count > 0)
            {
                var e = raised[0];
                raised.RemoveAt(0);
                e.handler.Execute(app);
            }
        }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// In Revit FrameworkElement is a WPF element; WPF doesn't run here, so it takes the WebView2 stand-in's control.
    public class DockablePaneProviderData { public object FrameworkElement { get; set; } }

    public class DockablePane
    {
        internal readonly string title;
        internal readonly DockablePaneProviderData data;
        internal bool shown;
        internal DockablePane(string title, DockablePaneProviderData data) { this.title = title; this.data = data; }
        public void Show() { shown = true; Console.WriteLine("pane " + title + " shown"); }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonPanel
    {
        internal readonly string name;
        internal readonly List<RibbonItemData> items = new();
        internal RibbonPanel(string name) { this.name = name; }
        public void AddItem(RibbonItemData item) => items.Add(item);
    }

    /// What an add-in sees of Revit at start-up.
    public class UIControlledApplication
    {
        readonly UIApplication ui;
        internal UIControlledApplication(UIApplication ui) { this.ui = ui; }
        public ControlledApplication ControlledApplication => (ControlledApplication)ui.Application;

        /// Revit asks the provider to set the pane up as soon as it is registered.
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            ui.panes.Add(id.Guid, new DockablePane(title, data));
        }

        public void CreateRibbonTab(string name)
        {
            if (ui.tabs.ContainsKey(name)) throw new ArgumentException("The ribbon tab " + name + " exists already.");
            ui.tabs[name] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            var p = new RibbonPanel(name);
            ui.tabs[tab].Add(p);
            return p;
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => ui.viewActivated += value; remove => ui.viewActivated -= value; }
        public event EventHandler<IdlingEventArgs> Idling { add => ui.idling += value; remove => ui.idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => ui.dialogBoxShowing += value; remove => ui.dialogBoxShowing -= value; }
    }

    /// The running program as a user has it: the active model, the ribbon and the panes.
    public class UIApplication
    {
        internal readonly Dictionary<Guid, DockablePane> panes = new();
        internal readonly Dictionary<string, List<RibbonPanel>> tabs = new();
        internal readonly Dictionary<Document, UIDocument> uidocs = new();
        internal EventHandler<ViewActivatedEventArgs> viewActivated;
        internal EventHandler<IdlingEventArgs> idling;
        internal EventHandler<DialogBoxShowingEventArgs> dialogBoxShowing;

        public UIApplication(Application app) { Application = app; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        public DockablePane GetDockablePane(DockablePaneId id) =>
            panes.TryGetValue(id.Guid, out var p) ? p : throw new ArgumentException("No pane " + id.Guid + " is registered.");

        /// Opens the model (or takes the open one) and activates its view.
        public UIDocument OpenAndActivateDocument(string path)
        {
            var doc = Application.OpenDocumentFile(path);
            ActiveUIDocument = uidocs.TryGetValue(doc, out var u) ? u : uidocs[doc] = new UIDocument(doc);
            viewActivated?.Invoke(this, new ViewActivatedEventArgs(doc));
            return ActiveUIDocument;
        }

        internal void Idle() => idling?.Invoke(this, new IdlingEventArgs());
    }

    public class UIDocument
    {
        internal UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();
        public View ActiveView => Document.ActiveView;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public string DialogId { get; internal set; }
        internal int result;
        public bool OverrideResult(int r) { result = r; return true; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>
    /// Only Element is defined here; Revit's ObjectType also offers faces, edges, points on
    /// elements and linked elements, among others.
    /// </summary>
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        List<ElementId> ids = new();
        /// What the user picks at the next prompts; a prompt with none, or one its filter refuses, is cancelled.
        internal readonly Queue<Element> picks = new();

        public ICollection<ElementId> GetElementIds() => ids.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            ids = elementIds.ToList();
            Console.WriteLine("selected " + string.Join(" ", ids));
        }

        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt)
        {
            Console.WriteLine("pick: " + prompt);
            var e = picks.Count > 0 ? picks.Dequeue() : null;
            if (e == null || !filter.AllowElement(e)) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The pick was cancelled.");
            return new Reference(e);
        }
    }
}
