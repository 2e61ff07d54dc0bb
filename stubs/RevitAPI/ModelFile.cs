// Part of the Revit API stand-in, not Autodesk's code: reads the stand-in's own model file, a plain
// JSON in millimetres (stubs/kitchen.json), where Revit would read an .rvt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        /// Levels, walls, family instances (doors and windows in a host wall, columns, other elements
        /// by their box), then rooms, whose boundary loops name the element each segment runs along.
        public static Document Read(Application app, string path)
        {
            var m = JObject.Parse(File.ReadAllText(path));
            var doc = new Document(app, path) { loading = true };
            var named = new Dictionary<string, Element>();
            T Add<T>(T e, JToken j, BuiltInCategory c) where T : Element
            {
                e.name = (string)j["name"];
                e.Category = Category.Of(c);
                foreach (var p in (j["params"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    bool text = p.Value.Type == JTokenType.String;
                    var prm = new Parameter(e, p.Name, text ? StorageType.String : StorageType.Double, text ? (object)(string)p.Value : Ft(p.Value));
                    if (Enum.TryParse(p.Name, out BuiltInParameter bip)) e.builtIn[bip] = prm; else e.named[p.Name] = prm;
                }
                named[e.name] = doc.Add(e);
                return e;
            }

            // A level's elevation in the file is from the internal origin; "base" raises the elevation base above it.
            foreach (var j in m["levels"])
                Add(new Level(doc) { ProjectElevation = Ft(j["elevation"]), Elevation = Ft(j["elevation"]) - Ft(m["base"]) }, j, BuiltInCategory.OST_Levels);
            foreach (var j in m["walls"]) Add(new Wall(doc) { Width = Ft(j["width"]) }, j, BuiltInCategory.OST_Walls);
            foreach (var j in m["instances"])
            {
                var cat = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_" + j["category"]);
                Add(new FamilyInstance(doc)
                {
                    Symbol = j["type"] == null ? null : Add(new FamilySymbol(doc), j["type"], cat),
                    Host = j["host"] == null ? null : named[(string)j["host"]],
                    Location = j["at"] == null ? null : new LocationPoint(Point(j["at"])),
                    box = j["box"] == null ? null : new BoundingBoxXYZ { Min = Point(j["box"][0]), Max = Point(j["box"][1]) },
                }, j, cat);
            }
            foreach (var j in m["rooms"])
            {
                var level = (Level)named[(string)j["level"]];
                var room = Add(new Room(doc) { Number = (string)j["number"], Level = level, UnboundedHeight = Ft(j["height"]) }, j, BuiltInCategory.OST_Rooms);
                room.builtIn[BuiltInParameter.ROOM_NAME] = new Parameter(room, "Name", StorageType.String, room.name);
                XYZ At(JToken p) => new(Ft(p[0]), Ft(p[1]), level.ProjectElevation);
                room.loops = (j["loops"] ?? new JArray()).Select(l => (IList<BoundarySegment>)l.Select(s => new BoundarySegment(
                    s["through"] == null ? Line.CreateBound(At(s["a"]), At(s["b"])) : Arc.Create(At(s["a"]), At(s["b"]), At(s["through"])),
                    named[(string)s["by"]].Id)).ToList()).ToList();
            }
            doc.ActiveView = Add(new View(doc), new JObject { ["name"] = "Floor plan" }, BuiltInCategory.OST_Views);
            doc.loading = false;
            return doc;
        }

        static double Ft(JToken mm) => ((double?)mm ?? 0) / 304.8;
        static XYZ Point(JToken p) => new(Ft(p[0]), Ft(p[1]), Ft(p[2]));
    }
}
