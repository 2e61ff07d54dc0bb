/*
 * Registers a Revit add-in that hosts the shared Ixmelin web app in one dockable pane, adds two
 * ribbon buttons, and links the page to the model. Page messages arrive at Bridge.Receive as JSON
 * {cmd, args}. Model work is queued and later run by Revit through an ExternalEvent, and each
 * result goes back to the page through Call, which runs a window function by script. Bridge keeps
 * the state the handlers share: Building mutes App.OnChanged while the add-in's own transactions
 * run, LastRoom names the room last sent for building, and known keeps the cabinet ids built for
 * each room so Edits.Read can compare against them. A model switch, detected on view activation,
 * clears that state and sends the new model's stored job, and a build request first reports
 * unresolved edits made in Revit and builds only when none remain.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Ixmelin.Revit
{
    /// <summary>
    /// The Ixmelin add-in for Autodesk Revit.  It builds Ixmelin's plan of a room
    /// into the model as native elements.  The job itself is stored inside the model,
    /// so a project travels with the .rvt.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Static so the ribbon commands, which Revit creates separately, reach the one Bridge made
        /// in OnStartup.
        /// </summary>
        internal static Bridge      Bridge;
        internal static Pane        Pane;
        /// <summary>
        /// Holds Revit's VersionBuild once OnStartup runs; it is empty before that.
        /// </summary>
        public  static string       HostVersion = "";

        /// <summary>The folder this add-in was loaded from.</summary>
        public static string AddinFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>The shared Ixmelin app.</summary>
        public static string AppFolder => Path.Combine(AddinFolder, "app");

        /// <summary>The version this adapter ships as.</summary>
        public static string AdapterVersion =>
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public Result OnStartup(UIControlledApplication app)
        {
            // ONE dockable pane hosts the shared app.
            HostVersion = app.ControlledApplication.VersionBuild;
            // Bridge is created first because the Pane takes it in its constructor.
            Bridge = new Bridge();
            Pane   = new Pane(Bridge);
            app.RegisterDockablePane(Pane.Id, "Ixmelin", Pane);

            // A small Ixmelin tab with two buttons.
            try { app.CreateRibbonTab("Ixmelin"); } catch { /* already there: keep it */ }
            RibbonPanel panel = app.CreateRibbonPanel("Ixmelin", "Cabinetry");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            // Each button names this assembly and a command class's full name, so a click runs
            // that class's Execute.
            panel.AddItem(new PushButtonData("IxmelinOpen", "Ixmelin", assemblyPath, typeof(OpenCommand).FullName)
            {
                ToolTip = "Open the Ixmelin pane: design, engineer and price cabinetry for this model."
            });
            panel.AddItem(new PushButtonData("IxmelinRoom", "Design\nthis room", assemblyPath, typeof(RoomCommand).FullName)
            {
                ToolTip = "Design the cabinetry of the selected room in Ixmelin (pick one if none is selected)."
            });

            // Both handlers are detached again in OnShutdown.
            app.ControlledApplication.DocumentChanged += OnChanged;
            app.ViewActivated += OnViewActivated;

            // Scripted proof-run when IXMELIN_REVIT_SELFTEST is set.
            string test = Environment.GetEnvironmentVariable("IXMELIN_REVIT_SELFTEST");
            // The self-test is armed only when the variable is non-empty, and its value is passed
            // through.
            if (!string.IsNullOrEmpty(test)) SelfTest.Arm(app, test);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            app.ControlledApplication.DocumentChanged -= OnChanged;
            app.ViewActivated -= OnViewActivated;
            return Result.Succeeded;
        }

        // A new model swaps in its OWN job (or none).
        string lastDoc;
        void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // The key joins path and title, so unsaved models with an empty path are still told
            // apart by title, and a null document gives the key "|". Activating another view of
            // the same model yields the same key, so Bridge hears only about real model switches.
            string key = e.Document?.PathName + "|" + e.Document?.Title;
            if (key == lastDoc) return;
            lastDoc = key;
            Bridge?.ModelChanged(e.Document);
        }

        // Cabinets already built into the model: edits made IN Revit come back to us.
        void OnChanged(object sender, DocumentChangedEventArgs e)
        {
            // Does nothing while the add-in's own transaction is running (Building) or before any
            // room was sent for building, so the add-in's writes never report themselves as user
            // edits.
            if (Bridge == null || Bridge.Building || Bridge.LastRoom == null) return;
            var doc = e.GetDocument();
            // A change counts if an added or modified DirectShape carries a "cabinet" record in
            // Storage, or if any element at all was deleted, whatever it was.
            bool ours =
                e.GetModifiedElementIds().Concat(e.GetAddedElementIds())
                 .Select(doc.GetElement).OfType<DirectShape>()
                 .Any(d => Storage.Read(d)?.Kind == "cabinet")
                || e.GetDeletedElementIds().Count > 0;
            // Queues a check rather than reading edits inside the change event.
            if (ours) Bridge.ModelEdited();
        }
    }

    // ---------------- ribbon commands ----------------

    [Transaction(TransactionMode.Manual)]
    public class OpenCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            data.Application.GetDockablePane(Pane.Id).Show();
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class RoomCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            data.Application.GetDockablePane(Pane.Id).Show();
            // Feeds the same message the page would send through Receive, so the pick runs on the
            // queue exactly like a page request.
            App.Bridge.Receive("{\"cmd\":\"ixmelin_pick_room\",\"args\":[]}");
            return Result.Succeeded;
        }
    }

    // ---------------- js <-> revit bridge ----------------
    // JS calls arrive as {cmd, args}; Revit work is queued and run on an external event.

    class Bridge : IExternalEventHandler
    {
        /// <summary>
        /// Raising this event makes Revit call Execute later, in a context where the model may be
        /// changed.
        /// </summary>
        readonly ExternalEvent ev;
        /// <summary>
        /// Null until Attach; Call silently does nothing before then.
        /// </summary>
        CoreWebView2 web;
        /// <summary>
        /// Set when the page sends ixmelin_ready and never cleared; ModelChanged waits for it.
        /// </summary>
        bool ready;
        /// <summary>
        /// True only inside SaveJob's and BuildRoomNow's transactions; App.OnChanged reads it.
        /// </summary>
        public bool   Building;
        /// <summary>Key of the room the job in this model was built from (RoomReader.KeyOf).</summary>
        public string LastRoom;

        /// <summary>
        /// Filled by Queue and drained by Execute.
        /// </summary>
        readonly ConcurrentQueue<Action<UIApplication>> work = new ConcurrentQueue<Action<UIApplication>>();
        /// <summary>
        /// Maps a room key to the cabinet ids last built there; it is cleared on model switch and
        /// updated only after a build that was not aborted.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> known = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Leaves null properties out of the JSON sent to the page.
        /// </summary>
        static readonly JsonSerializerSettings Out = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public Bridge()
        {
            ev = ExternalEvent.Create(this);
        }

        public string GetName() => "Ixmelin";                      // IExternalEventHandler

        public void Attach(CoreWebView2 core) => web = core;

        // ---- Revit call the JS ----
        public void Execute(UIApplication app)                       // IExternalEventHandler
        {
            // Drains every queued job in one call, so several Raise calls may be served by one
            // Execute. A job that throws becomes a page notice and the jobs after it still run.
            while (work.TryDequeue(out var job))
                try { job(app); } catch (Exception ex) { Call("ixmelinNotice", "Revit: " + ex.Message); }
        }

        void Queue(Action<UIApplication> job) { work.Enqueue(job); ev.Raise(); }

        public void Call(string fn, params object[] args)
        {
            if (web == null) return;
            // JTokens are written compact as they are, and anything else is serialized with Out.
            // The results are joined into an argument list, so Call("ixmelinNotice", "Revit: x")
            // runs window.ixmelinNotice && window.ixmelinNotice("Revit: x"). The guard keeps a
            // missing page handler from throwing.
            string a = string.Join(",", args.Select(x =>
                x is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(x, Out)));
            web.ExecuteScriptAsync("window." + fn + " && window." + fn + "(" + a + ")");
        }

        // ---- JS calls Revit ----
        public void Receive(string message)
        {
            JObject m = null;
            // A message that is not a JSON object is dropped without reply.
            try { m = JObject.Parse(message); } catch { return; }
            string cmd = (string)m["cmd"];
            JArray args = m["args"] as JArray ?? new JArray();
            // Returns null for a missing index or a JSON null, otherwise the token converted to
            // string.
            string Arg(int i) => args.Count <= i || args[i].Type == JTokenType.Null ? null : (string)args[i];

            // Unknown commands match no case and are ignored. Model work is queued, while file
            // saving, links and the licence run at once inside Receive.
            switch (cmd)
            {
                case "ixmelin_ready":
                    ready = true;
                    // The hello, including the job stored in the active model, is built inside the
                    // queued job.
                    Queue(app => Call("ixmelinHello", Hello(app.ActiveUIDocument?.Document)));
                    break;
                case "ixmelin_save_project":                       // the job, inside THIS model
                {
                    // The argument is read now and captured, so the queued job does not depend on
                    // the message.
                    string json = Arg(0);
                    Queue(app => SaveJob(app.ActiveUIDocument?.Document, json));
                    break;
                }
                case "ixmelin_save_file":                          // exports: the OS owns the save dialog
                    SaveFile(Arg(0), Arg(1));
                    break;
                case "ixmelin_open_url":                           // e-statement links: hand off to the browser
                    OpenUrl(Arg(0));
                    break;
                case "ixmelin_save_license":                       // Revit has no profile API: the licence lives here
                    // A missing argument writes "{}"; write errors are swallowed.
                    try { File.WriteAllText(LicenseFile, Arg(0) ?? "{}"); } catch { }
                    break;
                case "ixmelin_pick_room":
                    Queue(PickRoom);
                    break;
                case "ixmelin_build_room":
                {
                    string scene = Arg(0);
                    Queue(app => BuildRoom(app, scene));
                    break;
                }
                case "ixmelin_room_edits":
                    Queue(app => PushEdits(app, true));
                    break;
                case "ixmelin_select_cabinet":
                {
                    string id = Arg(0);
                    Queue(app => Select(app, id));
                    break;
                }
                // Convert -> round trip: pull cabinets modelled in Revit back to Ixmelin.
                case "ixmelin_convert_selection":
                    Queue(ConvertSelection);
                    break;
                case "ixmelin_converted":
                {
                    string conv = Arg(0);
                    Queue(app => Converted(app, conv));
                    break;
                }
            }
        }

        static string LicenseFile
        {
            get
            {
                // Creating the folder on every access means both the read in Hello and the write
                // in Receive find it.
                string dir = Directory.CreateDirectory(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixmelin")).FullName;
                return Path.Combine(dir, "revit.json");
            }
        }

        object Hello(Document doc)
        {
            JObject lic = null;
            // A missing or unreadable licence leaves lic null. Likewise, a stored job that is not
            // valid JSON is sent as null rather than failing the hello, and Out then omits both.
            try { if (File.Exists(LicenseFile)) lic = JObject.Parse(File.ReadAllText(LicenseFile)); } catch { }
            string job = doc == null ? null : Storage.ReadJob(doc);
            JToken parsed = null;
            try { if (!string.IsNullOrEmpty(job)) parsed = JToken.Parse(job); } catch { }
            return new { job = parsed, name = doc?.Title, adapter = App.AdapterVersion, license = lic };
        }

        public void ModelChanged(Document doc)
        {
            // Until the page has said ixmelin_ready, its handlers may not exist yet; the first job
            // is delivered by the Hello reply instead.
            if (!ready) return;
            // known and LastRoom describe the previous model, so they are reset before the new
            // model's job is sent.
            known.Clear();
            LastRoom = null;
            Call("ixmelinModel", Hello(doc));
        }

        // ---------------- save / open ----------------

        // The job rides inside the model, so Ixmelin's own Save keeps both in step.
        DateTime lastSave = DateTime.MinValue;
        void SaveJob(Document doc, string json)
        {
            if (doc == null || doc.IsReadOnly || json == null) return;
            // An unchanged job returns without opening a transaction, so repeated saves add no
            // undo entries.
            if (Storage.ReadJob(doc) == json) return;
            using (var t = new Transaction(doc, "Ixmelin: save the job in the model"))
            {
                // Set around the transaction so the DocumentChanged event it raises is not taken
                // for a user edit.
                Building = true;
                try
                {
                    t.Start();
                    Storage.WriteJob(doc, json);
                    t.Commit();
                }
                finally { Building = false; }
            }
            lastSave = DateTime.Now;
        }

        static void SaveFile(string name, string base64)
        {
            if (string.IsNullOrEmpty(name) || base64 == null) return;
            // The dialog proposes only the file-name part of the name sent; cancelling writes
            // nothing.
            var dlg = new SaveFileDialog { FileName = Path.GetFileName(name), Filter = "All files|*.*" };
            if (dlg.ShowDialog() == true) File.WriteAllBytes(dlg.FileName, Convert.FromBase64String(base64));
        }

        // _blank from the embedded browser is ignored by CoreWebView2 by default; this opens
        // e-statement / help links in the system browser instead. https / mailto only.
        public static void OpenUrl(string url)
        {
            // Only absolute https or mailto addresses reach the shell; everything else is ignored.
            if (Uri.TryCreate(url, UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto))
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }

        // ---------------- rooms in, cabinetry out ----------------

        // Picking is the extension's own prompt, and resolving it emits the room for JS.
        void PickRoom(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument;
            // Failures reach the page through the same ixmelinHostRoom handler, marked with an
            // error field.
            if (ui == null) { Call("ixmelinHostRoom", new { error = "Open a Revit model first." }); return; }
            Document doc = ui.Document;
            // The first Room already selected wins, and the prompt appears only when the selection
            // holds none. Esc ends the pick with no message to the page.
            Room room = ui.Selection.GetElementIds().Select(doc.GetElement)
                          .OfType<Room>().FirstOrDefault();
            if (room == null)
                try
                {
                    Reference r = ui.Selection.PickObject(ObjectType.Element, new RoomFilter(),
                        "Pick the room to design its cabinetry (Esc to cancel)");
                    room = doc.GetElement(r) as Room;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            // Revit reports zero area for rooms that are unplaced or not enclosed.
            if (room == null || room.Area <= 0)
            {
                Call("ixmelinHostRoom", new { error = "That room is not placed or not enclosed." });
                return;
            }
            // RoomReader adds what it could not read to this list, and it is sent alongside the
            // payload.
            var skipped = new List<string>();
            try
            {
                object payload = RoomReader.Read(doc, room, skipped);
                Call("ixmelinHostRoom", new { payload, skipped });
            }
            catch (Exception ex)
            {
                Call("ixmelinHostRoom", new { error = ex.Message });
            }
        }

        /// <summary>Rooms are keyed by UniqueId; "rvt:&lt;UniqueId&gt;" round-trips through the scene.</summary>
        static Room RoomByKey(Document doc, string key)
        {
            // Keys are RoomReader.KeyOf's, "rvt:" plus the room's UniqueId; the part after the prefix
            // is passed to GetElement as a unique id string.
            if (key == null || !key.StartsWith("rvt:")) return null;
            // Drops the four-character prefix, so "rvt:abc" looks up the element with unique id
            // "abc".
            return doc.GetElement(key.Substring(4)) as Room;
        }

        /// <summary>
        /// Shaped like a build report with empty lists, zero cabinets and aborted set, so the page
        /// handles every failure in its one ixmelinRoomBuilt handler.
        /// </summary>
        void BuildFailed(string why) => Call("ixmelinRoomBuilt", new
        {
            walls = new string[0], floors = new string[0], roofs = new string[0],
            panels = new string[0], openings = new string[0], errors = new[] { why }, cabinets = 0, aborted = true,
        });

        void BuildRoom(UIApplication app, string sceneJson)
        {
            // Catches anything thrown outside the build transaction, such as a scene that fails to
            // deserialize.
            try { BuildRoomNow(app, sceneJson); }
            catch (Exception ex) { BuildFailed("Revit: " + ex.Message); }
        }

        void BuildRoomNow(UIApplication app, string sceneJson)
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) { BuildFailed("Open a Revit model first."); return; }
            var scene = sceneJson == null ? null
                      : JsonConvert.DeserializeObject<HostScene>(sceneJson);
            if (scene == null) { BuildFailed("The room sent to Revit was empty."); return; }
            // An old adapter would otherwise read new fields as null and read the build back as empty.
            if (scene.contract != "ixmelin-host-scene" || scene.v != 1)
            {
                BuildFailed("This Ixmelin sent a room Revit's add-in cannot read: update the add-in.");
                return;
            }

            // Report the edits made to the cabinets in the model first, then build the plan.
            Room roomEl = RoomByKey(doc, scene.room);
            // A key that is not "rvt:" plus a Room of this document ends here.
            if (roomEl == null)
            {
                Call("ixmelinRoomBuilt", new
                {
                    walls = new string[0], floors = new string[0], roofs = new string[0], panels = new string[0],
                    openings = new string[0],
                    errors = new[] { "This room did not come from this Revit model: use the selected Revit room first." },
                    cabinets = 0, aborted = true,
                });
                return;
            }
            // ProjectElevation is in Revit's internal feet and is turned into millimetres for the
            // scene; a room without a level gives 0.
            double roomElev = roomEl.Level?.ProjectElevation ?? 0;
            scene.elevation = Mm.FromFeet(roomElev);
            // Set before the edit check, so later PushEdits calls target this room even when the
            // build below does not run.
            LastRoom = scene.room;
            Edits.Result edits = Edits.Read(doc, scene.room, roomElev, Known(scene.room));
            // Ids listed in scene.force are dropped from the edits. If any edits remain, they are
            // sent and the build is reported as edited with no cabinets, so the page settles them
            // before asking again.
            edits.Drop(scene.force ?? new List<string>());
            if (edits.Any) { Call("ixmelinRoomEdits", edits); Call("ixmelinRoomBuilt", new
            {
                edited = true, walls = new string[0], floors = new string[0], roofs = new string[0], panels = new string[0],
                openings = new string[0], errors = new string[0], cabinets = 0,
            }); return; }

            CabinetBuilder.Report report;
            // The whole build is one transaction: any exception rolls everything back and becomes
            // an aborted report carrying the message.
            using (var t = new Transaction(doc, "Ixmelin: build the cabinets"))
            {
                Building = true;
                try
                {
                    t.Start();
                    report = new CabinetBuilder(doc).Build(scene);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that started and has not yet ended, so a
                    // failure before Start or after Commit does not throw again here.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    report = new CabinetBuilder.Report { aborted = true };
                    report.errors.Add(ex.Message);
                }
                finally { Building = false; }
            }
            if (!report.aborted)
                known[scene.room] = new HashSet<string>(scene.cabinets.Select(c => c.id));
            Call("ixmelinRoomBuilt", report);
        }

        HashSet<string> Known(string room)
        {
            // Adds and returns an empty set on first use, so a room never built here has no known
            // cabinets.
            if (!known.TryGetValue(room, out var ids)) known[room] = ids = new HashSet<string>();
            return ids;
        }

        /// <summary>Read what the model now says about the room ("always" sends the sheet even when nothing changed).</summary>
        public void PushEdits(UIApplication app, bool always)
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null || LastRoom == null)
            {
                // With always set, the page gets an empty result even when there is no model or
                // room to read.
                if (always) Call("ixmelinRoomEdits", new Edits.Result());
                return;
            }
            Room roomEl = RoomByKey(doc, LastRoom);
            // If the room is gone, the elevation falls back to 0 and the edits are still read by
            // key.
            var edits = Edits.Read(doc, LastRoom, roomEl?.Level?.ProjectElevation ?? 0, Known(LastRoom));
            if (always || edits.Any) Call("ixmelinRoomEdits", edits);
        }

        /// <summary>
        /// Runs from App.OnChanged; always is false, so the page hears only when there are real
        /// edits.
        /// </summary>
        public void ModelEdited() => Queue(app => PushEdits(app, false));

        // ---- Convert: Revit -> Ixmelin round trip ----

        void ConvertSelection(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null) return;
            Room roomEl = LastRoom == null ? null : RoomByKey(ui.Document, LastRoom);
            // The payload's "objects" property is read by reflection as an IList. If the property
            // is absent or of another type, the job throws and Execute turns that into a notice.
            object payload = HostConvert.Payload(ui, roomEl?.Level?.ProjectElevation ?? 0);
            // Nothing in the selection could be converted
            if (!((System.Collections.IList)payload.GetType().GetProperty("objects").GetValue(payload)).Cast<object>().Any())
            {
                Call("ixmelinConvertPieces", new { error = "Select the elements of a cabinet modelled in Revit, then Convert." });
                return;
            }
            Call("ixmelinConvertPieces", payload);
        }

        void Converted(UIApplication app, string json)
        {
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null || string.IsNullOrEmpty(json)) return;
            try
            {
                // Each entry pairs a foreign element reference with the Ixmelin model id it
                // became.
                var aside = JArray.Parse(json).Select(x => (
                    foreign: (string)x["ref"], model: (string)x["id"])).ToList();
                HostConvert.SetAside(ui, aside);
            }
            catch (Exception ex) { Call("ixmelinNotice", "Revit: " + ex.Message); }
        }

        void Select(UIApplication app, string id)
        {
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null || id == null) return;
            var builder = new CabinetBuilder(ui.Document);
            // Pieces(null) is searched for the first cabinet with this id. With no match, the
            // default pair has a null Key and the selection is left as it was.
            var hit = builder.Pieces(null).FirstOrDefault(x => x.Value.Kind == "cabinet" && x.Value.Id == id);
            if (hit.Key != null) ui.Selection.SetElementIds(new List<ElementId> { hit.Key.Id });
        }

        /// <summary>
        /// Lets PickObject accept only Room elements; AllowReference returns false, so no
        /// sub-element reference can be picked.
        /// </summary>
        class RoomFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Room;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
