using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace Ixmelin.Revit
{
    /// Runs inside a live Revit once armed: opens the model named by IXMELIN_REVIT_MODEL, reads a
    /// room, hands the geometry to the app over a folder, and writes out what it reads back.
    internal static class SelfTest
    {
        static string dir;
        static bool ran = false;
        static readonly JsonSerializerSettings Out = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        public static void Arm(UIControlledApplication app, string folder)
        {
            dir = folder;
            Directory.CreateDirectory(dir);
            Log("armed in Revit " + app.ControlledApplication.VersionBuild);
            // Every Revit dialog shown during the test is logged and answered with result 1 so the
            // unattended run never waits on a click; a dialog that refuses the override is left as
            // it is.
            app.DialogBoxShowing += (s, e) => { Log("dialog: " + e.DialogId); try { e.OverrideResult(1); } catch { } };
            app.Idling += (s, e) =>
            {
                // Idling fires repeatedly, so the flag is set before the run starts and the test
                // runs once even if Run throws.
                if (ran) return;
                ran = true;
                var uiapp = s as UIApplication;
                try { Run(uiapp.Application); }
                catch (Exception ex) { Write("error.json", new { error = ex.ToString() }); }
                finally
                {
                    // done.json is always written last, after error.json on failure, so a watcher
                    // can treat it as the end marker; the process is then killed rather than
                    // closed.
                    Write("done.json", new { at = DateTime.Now });
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            };
        }

        /// <summary>
        /// Appends one timestamped line per call; Arm must have set dir first.
        /// </summary>
        static void Log(string line) => File.AppendAllText(Path.Combine(dir, "log.txt"), $"{DateTime.Now:HH:mm:ss} {line}\r\n");

        static void Write(string name, object data) =>
            File.WriteAllText(Path.Combine(dir, name), JsonConvert.SerializeObject(data, Out));

        /// Open the model, find a room small enough for the test cabinets, read it, wait for the app
        /// to write a scene, build it twice, read our own work back, then edit it as a user would.
        static void Run(Autodesk.Revit.ApplicationServices.Application app)
        {
            string model = Environment.GetEnvironmentVariable("IXMELIN_REVIT_MODEL");
            Log("opening " + model);
            var doc = app.OpenDocumentFile(model);
            try
            {
                var rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .OfType<Autodesk.Revit.DB.Architecture.Room>()
                    .Where(r => r.Area > 0).ToList();
                Log($"{rooms.Count} placed rooms");
                // Pick a small room to test in, unless one is named; big open-plan rooms would need
                // the app to cut the whole bay down, which is its job, not the self-test's.
                string wanted = Environment.GetEnvironmentVariable("IXMELIN_REVIT_ROOM");
                // A named room wins on a case-insensitive substring match; otherwise the largest
                // room of at most 40 m² is used, and First throws if no room qualifies. Area is in
                // square feet, so converting twice gives mm², e.g. 100 ft² is about 9,290,304 mm²,
                // or 9.29 m².
                var target = rooms.FirstOrDefault(r =>
                    !string.IsNullOrEmpty(wanted) && (r.Name ?? "").IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? rooms.Where(r => Mm.FromFeet(Mm.FromFeet(r.Area)) / 1e6 <= 40).OrderByDescending(r => r.Area).First();

                // 1. Read the room and hand it over.
                var warnings = new List<string>();
                var payload = RoomReader.Read(doc, target, warnings);
                Write("room.json", new { room = payload, warnings, name = target.Name, area_m2 = Math.Round(Mm.FromFeet(Mm.FromFeet(target.Area)) / 1e6, 2) });
                Log("room read: " + target.Name);

                // 2. Wait for the scene the app wrote from that room, and give it a moment to land.
                string scenePath = Path.Combine(dir, "scene.json");
                // Polls once a second for up to 300 seconds.
                for (int i = 0; i < 300 && !File.Exists(scenePath); i++) System.Threading.Thread.Sleep(1000);
                if (!File.Exists(scenePath)) throw new TimeoutException("No scene.json from the app within 5 minutes.");
                // The file can exist before the app has finished writing it, so there is a short
                // pause before reading.
                System.Threading.Thread.Sleep(500);
                var scene = JsonConvert.DeserializeObject<HostScene>(File.ReadAllText(scenePath));
                // The scene's elevation is set here in millimetres, while elev stays in feet for
                // the readers below.
                double elev = target.Level?.ProjectElevation ?? 0;
                scene.elevation = Mm.FromFeet(elev);
                Log($"scene: {scene.cabinets.Count} cabinets, {scene.slabs.Count} slabs");

                // 3. Build it, twice, and report both runs.
                CabinetBuilder.Report report;
                using (var t = new Transaction(doc, "Ixmelin self-test: build"))
                {
                    t.Start();
                    report = new CabinetBuilder(doc).Build(scene);
                    t.Commit();
                }
                CabinetBuilder.Report second;
                // The same scene is built a second time in its own transaction so both reports can
                // be compared and a repeat build can be checked in the model.
                using (var t = new Transaction(doc, "Ixmelin self-test: build again"))
                {
                    t.Start();
                    second = new CabinetBuilder(doc).Build(scene);
                    t.Commit();
                }

                // 4. Our own work, read back.
                var built = new CabinetBuilder(doc).Pieces(scene.room);
                var cabs = built.Where(p => p.Value.Kind == "cabinet").ToList();
                // First throws if the build left no cabinets.
                var sample = cabs.First().Key;
                Write("built.json", new
                {
                    first = report,
                    second,
                    cabinets = cabs.Count,
                    slabs = built.Count(p => p.Value.Kind == "slab"),
                    types_in_model = new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).GetElementCount(),
                    category = sample.Category?.Name,
                    frames = cabs.Select(c => new { c.Value.Id, c.Value.Frame, actual = CabinetBuilder.FrameOf(c.Key, elev) }).ToList(),
                    parameters = new[] { "WK Cabinet ID", "WK Room", "WK Type", "WK Code", "WK Revision", "WK Parts", "WK Carcass" }
                        .ToDictionary(n => n, n => sample.LookupParameter(n)?.AsString()),
                    wk_size = new
                    {
                        width = Params.GetLength(sample, "WK Width"),
                        height = Params.GetLength(sample, "WK Height"),
                        depth = Params.GetLength(sample, "WK Depth"),
                    },
                    solids = sample.get_Geometry(new Options()).OfType<GeometryInstance>()
                        .SelectMany(g => g.GetInstanceGeometry()).OfType<Solid>().Count(s => s.Volume > 0),
                });
                Log("built");

                // 5. The user works the model: move one, copy one, delete one, resize one.
                var ours = scene.cabinets.Select(c => cabs.First(x => x.Value.Id == c.id).Key).ToList();
                var placed = scene.cabinets.Select(c => c.id).ToList();
                var tweaked = new Dictionary<string, string>();
                using (var t = new Transaction(doc, "Ixmelin self-test: user edits"))
                {
                    t.Start();
                    // Each edit needs enough cabinets: the move always runs, the copy needs two,
                    // the delete three and the resize four, each using its own index.
                    var moved = ours[0];
                    var along = Mm.Dir(scene.cabinets[0].xaxis);
                    // The move is 100 mm along the cabinet's own x axis, converted to feet.
                    ElementTransformUtils.MoveElement(doc, moved.Id, along * Mm.ToFeet(100));
                    tweaked["moved"] = scene.cabinets[0].id;
                    if (ours.Count > 1)
                    {
                        // The copy is lifted 900 mm straight up.
                        var copy = ElementTransformUtils.CopyElement(doc, ours[1].Id, new XYZ(0, 0, Mm.ToFeet(900)));
                        tweaked["copied"] = $"{scene.cabinets[1].id} -> {string.Join(",", copy.Select(x => x.IntegerValue))}";
                    }
                    if (ours.Count > 2) { doc.Delete(ours[2].Id); tweaked["deleted"] = scene.cabinets[2].id; }
                    if (ours.Count > 3)
                    {
                        // The width is set 100 mm under the scene width, reading size[0] as the
                        // width.
                        Params.SetLength(ours[3], "WK Width", scene.cabinets[3].size[0] - 100);
                        tweaked["sized"] = scene.cabinets[3].id;
                    }
                    t.Commit();
                }
                // What the app makes of the edited model, through its own code.
                var edits = Edits.Read(doc, scene.room, elev, placed);
                Write("edits.json", new { tweaked, edits });
                Log("edits read");
            }
            finally { doc.Close(false); }
        }
    }
}
