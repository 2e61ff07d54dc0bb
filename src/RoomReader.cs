using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Ixmelin.Revit
{
    // Reads the room the designer has open: its boundary, its level and height,
    // and what stands inside it.
    //
    // Coordinates leave in millimetres, two decimals.
    internal static class RoomReader
    {
        /// <summary>
        /// Feet become millimetres rounded to two decimals, in plan only: Z is dropped, so every
        /// point leaves as [x, y].
        /// </summary>
        static double[] P(XYZ p) => new[] { Math.Round(Mm.FromFeet(p.X), 2), Math.Round(Mm.FromFeet(p.Y), 2) };

        /// <summary>
        /// The "rvt:" prefix keeps a Revit room's key apart from keys of other hosts; UniqueId
        /// stays stable across sessions.
        /// </summary>
        public static string KeyOf(Room room) => "rvt:" + room.UniqueId;

        public static object Read(Document doc, Room room, List<string> notes)
        {
            // 1. The boundary: the OUTERMOST segment loop, not "the first": a column or a
            //    block of cabinets standing inside the room has its own loop, and taking
            //    that one would draw the kitchen around a pillar. With no obstacles there
            //    is one loop, so nothing changes.
            var opts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            var loops = room.GetBoundarySegments(opts);
            if (loops == null || loops.Count == 0)
                throw new InvalidOperationException("This room has no boundary: it is not enclosed or not placed.");
            if (loops.Count > 1)
                notes.Add("The room has columns or walls standing inside it: only its outer edge is read; they are listed as obstacles.");
            // Area is signed by the loop's winding, so the absolute value is compared; the largest
            // enclosed area is the outer edge.
            var loop = loops.OrderByDescending(l => Math.Abs(Area(l))).First();

            var walls = new List<object>();
            // Only walls of the chosen outer loop go in here; openings hosted elsewhere are later
            // skipped.
            var roomWalls = new HashSet<ElementId>();
            foreach (var s in loop)
            {
                var curve = s.GetCurve();
                var host = doc.GetElement(s.ElementId);
                var wall = host as Wall;
                if (wall != null) roomWalls.Add(wall.Id);
                // Arcs and other curves are tessellated into chords; each chord leaves as its own
                // segment flagged arc, so a curved wall becomes several short walls.
                var pts = curve is Line
                    ? new List<XYZ> { curve.GetEndPoint(0), curve.GetEndPoint(1) }
                    : curve.Tessellate().ToList();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    walls.Add(new
                    {
                        a = P(pts[i]), b = P(pts[i + 1]),
                        host = host?.UniqueId,
                        kind = wall != null ? "wall" : "line",
                        width = wall != null ? (double?)Math.Round(Mm.FromFeet(wall.Width), 1) : null,
                        arc = curve is Line ? (bool?)null : true
                    });
                }
            }

            // 2. The level and its height.
            var level = room.Level;
            // Geometry is in the model's internal coordinates, so the level's height is taken from the
            // internal origin, not from the elevation base; a room with no level is measured from zero.
            double zLevel = level?.ProjectElevation ?? 0;
            // Zero or negative unbounded height is treated as unknown and leaves as a null height.
            double height = room.UnboundedHeight > 0 ? room.UnboundedHeight : 0;

            // 3. Doors and windows standing in those walls.
            var openings = new List<object>();
            foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                var cat = fi.Category?.Id.IntegerValue;
                bool isDoor = cat == (int)BuiltInCategory.OST_Doors;
                bool isWindow = cat == (int)BuiltInCategory.OST_Windows;
                // Only the door and window categories count; any other family instance is skipped
                // here.
                if (!(isDoor || isWindow)) continue;           // generic models stay furniture
                if (fi.Host == null || !roomWalls.Contains(fi.Host.Id)) continue;   // not in this room's walls
                var lp = fi.Location as LocationPoint;
                if (lp == null) continue;
                // Width parameters are tried in order, on the instance first and then on its type;
                // the first positive double wins.
                double w = Param(fi, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH,
                                 BuiltInParameter.FAMILY_WIDTH_PARAM);
                double h = Param(fi, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.DOOR_HEIGHT,
                                 BuiltInParameter.FAMILY_HEIGHT_PARAM);
                // Families that do not use the built-in parameters often carry these names; a zero
                // from the built-ins falls back to them.
                if (w <= 0) w = Named(fi, "Width", "Rough Width", "Opening Width");
                if (h <= 0) h = Named(fi, "Height", "Rough Height", "Opening Height");
                // An opening without both dimensions is reported in the notes and dropped rather
                // than sent with a zero size.
                if (w <= 0 || h <= 0) { notes.Add($"The {(isDoor ? "door" : "window")} {fi.Name} has no width or height Ixmelin can read: left out."); continue; }
                // Doors always leave with a sill of zero.
                double sill = isWindow ? Param(fi, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) : 0;
                openings.Add(new
                {
                    host = fi.UniqueId,
                    kind = isDoor ? "door" : "window",
                    wall = fi.Host.UniqueId,
                    at = P(lp.Point),
                    width = Math.Round(Mm.FromFeet(w), 1),
                    height = Math.Round(Mm.FromFeet(h), 1),
                    sill = Math.Round(Mm.FromFeet(sill), 1)
                });
            }

            // 4. What stands inside the room: columns, architectural and structural.
            //    Only those: a desk, a chair and a plant are the designer's furnishing,
            //    not the room's shape; a door or a window is not an obstacle at all.
            var obstacles = new List<object>();
            var columns = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns });
            // A room with no bounding box yields no obstacles at all.
            var bb = room.get_BoundingBox(null);
            if (bb != null)
            {
                var inBox = new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max));
                foreach (var el in new FilteredElementCollector(doc).WherePasses(columns).WherePasses(inBox).WhereElementIsNotElementType())
                {
                    var cb = el.get_BoundingBox(null);
                    if (cb == null) continue;
                    // Inside the room's rectangle is not the same as standing in the
                    // room: the column's own middle, probed just above the level, must
                    // lie in the room; an element that lies close along a boundary
                    // segment - a column seated in the wall - counts too.
                    var o = (cb.Min + cb.Max) / 2;
                    // One foot above the level, so the probe does not sit exactly on the floor
                    // plane where the in-room test can fail.
                    var probe = new XYZ(o.X, o.Y, zLevel + 1);
                    // Half a foot is about 152 mm: a column whose middle is that close to a
                    // boundary curve still counts.
                    if (!room.IsPointInRoom(probe) && !CloseToOutline(loop, probe, 0.5)) continue;
                    // The outline is the column's axis-aligned bounding rectangle, so a rotated
                    // column leaves as a larger box.
                    obstacles.Add(new { host = el.UniqueId, shape = "column", outline = new[] { P(cb.Min), P(new XYZ(cb.Max.X, cb.Min.Y, 0)), P(cb.Max), P(new XYZ(cb.Min.X, cb.Max.Y, 0)) },
                        from = Math.Round(Mm.FromFeet(Math.Max(0, cb.Min.Z - zLevel)), 1), to = Math.Round(Mm.FromFeet(cb.Max.Z - zLevel), 1), name = el.Name });
                }
            }

            // What a plan does not show: sockets, pipes and other services.
            notes.Add("Sockets, pipes and other services are not read from Revit yet: add them on the site visit if they matter.");

            var roomName = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();

            return new
            {
                contract = "ixmelin-host-room",
                v = 1,
                room = KeyOf(room),
                name = string.IsNullOrWhiteSpace(roomName) ? null : roomName.Trim(),
                briefRoom = room.Number,
                // The room's level, read as data: its id, name and elevation.
                level = level == null ? null : new { id = level.UniqueId, name = level.Name, mm = Math.Round(Mm.FromFeet(level.Elevation), 1) },
                height = height > 0 ? (double?)Math.Round(Mm.FromFeet(height), 1) : null,
                walls = walls, openings = openings, obstacles = obstacles
            };
        }

        static double Param(Element el, params BuiltInParameter[] ids)
        {
            foreach (var bip in ids)
            {
                var p = el.get_Parameter(bip) ?? (el as FamilyInstance)?.Symbol?.get_Parameter(bip);
                // Only positive doubles are accepted, so a zero or non-length parameter falls
                // through to the next id.
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
            }
            return 0;
        }

        static double Named(FamilyInstance fi, params string[] names)
        {
            foreach (var n in names)
            {
                var p = fi.LookupParameter(n) ?? fi.Symbol?.LookupParameter(n);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>
        /// Shoelace sum over segment endpoints only: arcs count as their chord, which is enough to
        /// rank loops by size.
        /// </summary>
        static double Area(IList<BoundarySegment> loop)
        {
            double a = 0;
            foreach (var s in loop)
            {
                var c = s.GetCurve();
                var p = c.GetEndPoint(0); var q = c.GetEndPoint(1);
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        // Whether a point lies within the given distance of the loop's curves in
        // plan, measured at each curve's own height.
        static bool CloseToOutline(IList<BoundarySegment> loop, XYZ p, double feet)
        {
            foreach (var s in loop)
            {
                var c = s.GetCurve();
                // The point is moved to the curve's own height so the distance is measured in
                // plan, not through the level difference.
                var probe = new XYZ(p.X, p.Y, c.GetEndPoint(0).Z);
                if (c.Distance(probe) <= feet) return true;
            }
            return false;
        }
    }
}
