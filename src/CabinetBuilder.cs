using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Ixmelin.Revit
{
    // Turns the host's plain-Json scene into Revit direct shapes.
    //
    // Every cabinet records the revision and frame it was built from (Storage.Piece).
    // On each build:
    //   - cabinet still in the scene, same revision, same frame → KEEP; only its
    //     parameters are refreshed.
    //   - same revision, new frame → the instance is replaced by a new instance of
    //     the same type at the new place.
    //   - revision changed → instance and (unused) type are deleted and built anew.
    //   - cabinet not in the scene any more → DELETE it and its unused type.
    //   - new cabinet → CREATE it.
    internal class CabinetBuilder
    {
        private readonly Document doc;

        public CabinetBuilder(Document doc)
        {
            this.doc = doc;
        }

        // The cabinets of a room by piece id; where an id occurs more than once,
        // the first one found.
        public Dictionary<string, DirectShape> Cabinets(string room)
        {
            return Pieces(room)
                .Where(x => x.Value.Kind == "cabinet")
                .GroupBy(x => x.Value.Id)
                .ToDictionary(g => g.Key, g => g.First().Key);
        }

        // All pieces this designer owns. With a room given, scoped to that room —
        // a piece in another room is someone else's, not an orphan.
        public List<KeyValuePair<DirectShape, Storage.Piece>> Pieces(string room)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Select(d => new KeyValuePair<DirectShape, Storage.Piece>(d, Storage.Read(d)))
                .Where(x => x.Value != null && (room == null || x.Value.Room == room))
                .ToList();
        }

        public Report Build(HostScene scene)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = new Report();
            var casework = new ElementId(BuiltInCategory.OST_Casework);
            Params.Ensure(doc);

            // Only pieces of this scene's room are considered, so cabinets and slabs stored for
            // other rooms are never deleted or reused by this build.
            var existing = Pieces(scene.room);
            // Ids the scene asks for; a cabinet id listed twice in the scene counts once here and
            // is matched to one stored piece.
            var wanted = new HashSet<string>(scene.cabinets.Select(c => c.id));
            double z0 = Mm.ToFeet(scene.elevation);

            // 1. Cabinets that left the scene: delete. Duplicates of a wanted cabinet
            //    are deleted too, keeping the one with the lowest element id.
            foreach (var pair in existing)
            {
                // Slabs are skipped here and handled as a set in step 3; only cabinets whose id
                // the scene no longer lists are removed.
                if (pair.Value.Kind != "cabinet" || wanted.Contains(pair.Value.Id)) continue;
                r.removed.Add(pair.Value.Id);
                var type = pair.Key.GetTypeId();
                doc.Delete(pair.Key.Id);
                // A type is deleted only once no direct shape refers to it, since moved cabinets
                // share the type of the instance they replace.
                if (type != ElementId.InvalidElementId && !InUse(type)) doc.Delete(type);
            }

            // Stored pieces for wanted ids, grouped so that repeated copies of one id can be
            // reduced to a single survivor.
            var indexed = existing
                .Where(x => x.Value.Kind == "cabinet" && wanted.Contains(x.Value.Id))
                .GroupBy(x => x.Value.Id)
                .ToList();
            // The lowest element id survives each group; the copies after it are deleted, leaving
            // their types behind.
            foreach (var g in indexed)
                foreach (var dup in g.OrderBy(x => x.Key.Id.IntegerValue).Skip(1))
                    doc.Delete(dup.Key.Id);
            // Same ordering as the deletion above, so the piece chosen here is always the one that
            // was not deleted.
            var single = indexed.ToDictionary(g => g.Key, g => g.OrderBy(x => x.Key.Id.IntegerValue).First());

            // 2. Cabinets: keep / move / rebuild / create.
            foreach (var c in scene.cabinets)
            {
                // A failing cabinet is recorded in the report and the loop goes on with the next
                // one; the others are still built.
                try
                {
                    // Frame and size are compared as text with three decimals in invariant
                    // culture, so a move smaller than 0.0005 mm reads as no move.
                    string frame = FrameText(c);
                    string size = string.Join(",", c.size.Select(v => v.ToString("0.###", Inv)));
                    KeyValuePair<DirectShape, Storage.Piece> hit;
                    if (single.TryGetValue(c.id, out hit))
                    {
                        var ds = hit.Key;
                        // A kept cabinet has no geometry work at all; only its parameters are
                        // refreshed, so room or label changes still reach them.
                        if (hit.Value.Rev == c.rev && hit.Value.Frame == frame)
                        {
                            r.kept.Add(c.id);
                            SetParams(ds, c, scene.room);
                            continue;
                        }
                        // Same revision but a different frame text: the geometry is unchanged, so
                        // the existing type is reused under the new transform.
                        if (hit.Value.Rev == c.rev)
                        {
                            var oldType = ds.GetTypeId();
                            // The instance is deleted before the new one is placed; the type stays
                            // because it is passed on to Place and must not be removed.
                            doc.Delete(ds.Id);
                            Place(c, oldType, casework, z0, scene.room, frame, size);
                            r.moved.Add(c.id);
                            continue;
                        }
                        // Edited: retire this instance and its type, then build fresh.
                        var oldT = ds.GetTypeId();
                        doc.Delete(ds.Id);
                        // After an edit the old type is dropped only when no other instance uses
                        // it, then control falls through to building a new type.
                        if (oldT != ElementId.InvalidElementId && !InUse(oldT)) doc.Delete(oldT);
                        // fall through to create
                    }

                    // The type name carries the id as well as code and label, so two cabinets with
                    // equal code and label still get distinct type names.
                    var type = DirectShapeType.Create(doc, "Ixmelin " + c.code + " " + c.label + " " + c.id, casework);
                    type.SetShape(Shape(c));
                    Place(c, type.Id, casework, z0, scene.room, frame, size);
                    r.built.Add(c.id);
                }
                catch (Exception e) { r.errors.Add(c.code + ": " + e.Message); }
            }

            // 3. Slabs: countertop / splashback / plinth have no stable id (their identity
            //    is the whole line of cabinets), so they're rebuilt as a set.
            foreach (var pair in existing) if (pair.Value.Kind == "slab") doc.Delete(pair.Key.Id);
            // Running index that makes each slab's application data id unique within the room,
            // even for slabs of the same kind.
            int n = 0;
            foreach (var s in scene.slabs)
            {
                try
                {
                    var solid = Slab(s, z0);
                    // Slabs with too few corners, under 0.5 mm thick or with a collapsed outline
                    // give no solid and are skipped without an error.
                    if (solid == null) continue;
                    var ds = DirectShape.CreateElement(doc, casework);
                    ds.ApplicationId = "Ixmelin";
                    // Format is room/kind/index, for example "K1/worktop/0"; the index counts
                    // slabs actually created.
                    ds.ApplicationDataId = string.Format("{0}/{1}/{2}", scene.room, s.kind, n++);
                    ds.SetShape(new List<GeometryObject> { solid });
                    ds.Name = s.kind == "worktop" ? "Ixmelin worktop" : s.kind == "splashback" ? "Ixmelin splashback" : "Ixmelin plinth";
                    // Stored with kind "slab", so the next build deletes these in step 3 instead
                    // of matching them as cabinets.
                    Storage.Write(ds, new Storage.Piece { Kind = "slab", Id = s.kind, Room = scene.room });
                }
                catch (Exception e) { r.errors.Add(s.kind + ": " + e.Message); }
            }
            sw.Stop();
            r.seconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
            return r;
        }

        private bool InUse(ElementId typeId)
        {
            // Scans every direct shape in the document, not just this room's, so a type used in
            // another room is kept.
            return new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
                .Any(e => e.GetTypeId() == typeId);
        }

        // Places an instance of the type at the cabinet's frame. The type is registered
        // in the direct shape library under a key made from its id.
        private void Place(HostCabinet c, ElementId typeId, ElementId cat, double z0, string room, string frame, string size)
        {
            var map = DirectShapeLibrary.GetDirectShapeLibrary(doc);
            // The library key comes from the type's element id, for example "ixmelin:123456"; a
            // key already present is reused as is.
            string key = "ixmelin:" + typeId.IntegerValue;
            if (!map.Contains(key)) map.AddDefinitionType(key, typeId);

            // Origin and both plan axes come from the cabinet; Z is forced to straight up, so the
            // transform only turns in plan.
            var t = Transform.Identity;
            t.Origin = Mm.Point(c.origin, z0);
            t.BasisX = Mm.Dir(c.xaxis);
            t.BasisY = Mm.Dir(c.yaxis);
            t.BasisZ = XYZ.BasisZ;
            var ds = DirectShape.CreateElementInstance(doc, typeId, cat, key, t);
            ds.SetTypeId(typeId);
            ds.ApplicationId = "Ixmelin";
            ds.ApplicationDataId = c.id;
            ds.Name = c.code + " " + c.label;
            // This stored frame and revision are what the next build compares against to choose
            // keep, move or rebuild.
            Storage.Write(ds, new Storage.Piece { Kind = "cabinet", Id = c.id, Rev = c.rev, Code = c.code, Label = c.label, Frame = frame, Size = size, Room = room });
            SetParams(ds, c, room);
        }

        private void SetParams(Element el, HostCabinet c, string room)
        {
            Params.Set(el, "WK Cabinet ID", c.id);
            Params.Set(el, "WK Room", room);
            Params.Set(el, "WK Type", c.label);
            Params.Set(el, "WK Code", c.code);
            Params.SetLength(el, "WK Width", c.size[0]);
            Params.SetLength(el, "WK Height", c.size[1]);
            Params.SetLength(el, "WK Depth", c.size[2]);
            Params.Set(el, "WK Revision", c.rev);
            // Only panels with item above zero are counted as parts.
            Params.Set(el, "WK Parts", c.panels.Count(p => p.item > 0).ToString(Inv));
            object carcass;
            // The carcass value is optional; without an info entry named "carcass" the parameter
            // is left as it was.
            if (c.info != null && c.info.TryGetValue("carcass", out carcass))
                Params.Set(el, "WK Carcass", Convert.ToString(carcass, Inv));
        }

        // Origin + both axes, mm, as stored with the piece and compared on the next build.
        private static string FrameText(HostCabinet c)
        {
            // Example: origin (100,0,0), x (1,0,0), y (0,1,0) gives "100,0,0;1,0,0;0,1,0".
            return string.Join(";", new[] { c.origin, c.xaxis, c.yaxis }.Select(
                v => string.Join(",", v.Select(x => x.ToString("0.###", Inv)))));
        }

        // The solid, shared by every instance of the type.
        private static IList<GeometryObject> Shape(HostCabinet c)
        {
            var shapes = new List<GeometryObject>();
            foreach (var p in c.panels)
            {
                var s = BoxSolid(p.box[0], p.box[1], p.box[2], p.box[3], p.box[4], p.box[5]);
                if (s != null) shapes.Add(s);
            }
            foreach (var b in c.boxes)
            {
                // Boxes without exactly eight corners are left out rather than failing the
                // cabinet.
                if (b.c == null || b.c.Length != 8) continue;
                if (Upright(b.c))
                {
                    var s = PrismSolid(b.c);
                    if (s != null) shapes.Add(s);
                }
                else
                {
                    shapes.AddRange(HexaShape(b.c));
                }
            }
            // Round rods.
            if (c.cyls != null)
                foreach (var y in c.cyls)
                {
                    // A rod that throws is dropped on its own; the rest of the cabinet's solids
                    // are kept.
                    try { var s = CylSolid(y); if (s != null) shapes.Add(s); }
                    catch (Exception) { /* one bad rod is not worth the cabinet */ }
                }
            // Triangle meshes, as given.
            if (c.meshes != null)
                foreach (var m in c.meshes) shapes.AddRange(MeshShape(m));
            return shapes;
        }

        // TessellatedShapeBuilder: hand Revit the triangles themselves.
        private static IList<GeometryObject> MeshShape(HostMesh m)
        {
            var shapes = new List<GeometryObject>();
            if (m.pts == null || m.tris == null || m.tris.Length < 3) return shapes;

            var tsb = new TessellatedShapeBuilder();
            // The result is a mesh, not a solid, so open or non-manifold triangle sets are
            // accepted; Abort gives no partial output.
            tsb.Target = TessellatedShapeBuilderTarget.Mesh;
            tsb.Fallback = TessellatedShapeBuilderFallback.Abort;
            tsb.OpenConnectedFaceSet(false);
            double tol = Mm.ToFeet(1.0);                       // triangles with a side under 1 mm are skipped
            int added = 0;
            // Indices are read in threes; a trailing one or two left over are ignored.
            for (int i = 0; i + 2 < m.tris.Length; i += 3)
            {
                var pt = new XYZ[3];
                bool ok = true;
                for (int j = 0; j < 3; j++)
                {
                    // Each vertex takes three numbers in pts, so index 5 reads pts[15..17]; an
                    // index out of range drops the whole triangle.
                    int vi = m.tris[i + j] * 3;
                    if (vi < 0 || vi + 2 >= m.pts.Length) { ok = false; break; }
                    pt[j] = new XYZ(Mm.ToFeet(m.pts[vi]), Mm.ToFeet(m.pts[vi + 1]), Mm.ToFeet(m.pts[vi + 2]));
                }
                if (!ok || pt[0].DistanceTo(pt[1]) < tol || pt[1].DistanceTo(pt[2]) < tol || pt[2].DistanceTo(pt[0]) < tol) continue;
                tsb.AddFace(new TessellatedFace(new List<XYZ>(pt), ElementId.InvalidElementId));
                added++;
            }
            tsb.CloseConnectedFaceSet();
            // Build is only called when at least one triangle survived, so an all-skipped mesh
            // adds nothing.
            if (added == 0) return shapes;
            tsb.Build();
            shapes.AddRange(tsb.GetBuildResult().GetGeometricalObjects());
            return shapes;
        }

        // A model-mm point in feet
        private static XYZ Ft(double[] q)
        {
            return new XYZ(Mm.ToFeet(q[0]), Mm.ToFeet(q[1]), Mm.ToFeet(q[2]));
        }

        // Eight corners: c[0..3] = bottom ring, c[4..7] = top ring. Upright when every top
        // corner lies over its bottom corner (within 0.5 mm in plan).
        private static bool Upright(double[][] c)
        {
            for (int i = 0; i < 4; i++)
                if (Math.Abs(c[i][0] - c[i + 4][0]) > 0.5 || Math.Abs(c[i][1] - c[i + 4][1]) > 0.5) return false;
            return true;
        }

        // A slanted box is built from the six quadrilateral faces of its corners.
        private static IList<GeometryObject> HexaShape(double[][] c)
        {
            int[][] faces = {
                new[]{0,3,2,1}, new[]{4,5,6,7},                    // bottom, top
                new[]{0,1,5,4}, new[]{1,2,6,5}, new[]{2,3,7,6}, new[]{3,0,4,7},
            };
            var tsb = new TessellatedShapeBuilder();
            tsb.Target = TessellatedShapeBuilderTarget.Solid;
            // Salvage keeps whatever Revit can make of the six faces instead of failing, so a
            // twisted box may come back as something other than a solid.
            tsb.Fallback = TessellatedShapeBuilderFallback.Salvage;
            tsb.OpenConnectedFaceSet(true);
            foreach (var f in faces)
                tsb.AddFace(new TessellatedFace(f.Select(i => Ft(c[i])).ToList(), ElementId.InvalidElementId));
            tsb.CloseConnectedFaceSet();
            tsb.Build();
            return tsb.GetBuildResult().GetGeometricalObjects();
        }

        // A round rod: a circle normal to the axis, extruded from a to b.
        private static Solid CylSolid(HostCyl y)
        {
            // Rods under 1.5 mm radius are left out.
            if (y.a == null || y.b == null || y.r < 1.5) return null;
            XYZ p0 = Ft(y.a), p1 = Ft(y.b);
            double h = p0.DistanceTo(p1);
            if (h < Mm.ToFeet(1.0)) return null;                     // degenerate run
            XYZ axis = (p1 - p0).Normalize();
            var pl = Plane.CreateByNormalAndOrigin(axis, p0);
            double rf = Mm.ToFeet(y.r);
            var loop = new CurveLoop();
            // One full circle cannot be a single arc, so two halves form the closed loop.
            loop.Append(Arc.Create(pl, rf, 0, Math.PI));
            loop.Append(Arc.Create(pl, rf, Math.PI, 2 * Math.PI));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, axis, h);
        }

        private static Solid BoxSolid(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            double x0s = Math.Min(x0, x1), x1e = Math.Max(x0, x1);
            double y0s = Math.Min(y0, y1), y1e = Math.Max(y0, y1);
            double z0s = Math.Min(z0, z1), z1e = Math.Max(z0, z1);
            // Corners may arrive in any order; Min and Max normalise them, and any side under 0.5
            // mm gives no solid.
            if (x1e - x0s < 0.5 || y1e - y0s < 0.5 || z1e - z0s < 0.5) return null;
            var pts = new[] {
                new XYZ(Mm.ToFeet(x0s), Mm.ToFeet(y0s), Mm.ToFeet(z0s)),
                new XYZ(Mm.ToFeet(x1e), Mm.ToFeet(y0s), Mm.ToFeet(z0s)),
                new XYZ(Mm.ToFeet(x1e), Mm.ToFeet(y1e), Mm.ToFeet(z0s)),
                new XYZ(Mm.ToFeet(x0s), Mm.ToFeet(y1e), Mm.ToFeet(z0s)),
            };
            return Extrude(pts, Mm.ToFeet(z1e - z0s));
        }

        // Upright box: the bottom ring, flattened to its first corner's height, extruded
        // up to the top ring.
        private static Solid PrismSolid(double[][] c)
        {
            var pts = c.Take(4).Select(q => new XYZ(Mm.ToFeet(q[0]), Mm.ToFeet(q[1]), Mm.ToFeet(q[2]))).ToArray();
            double h = Mm.ToFeet(c[4][2] - c[0][2]);
            if (h < Mm.ToFeet(0.5)) return null;
            // All four bottom corners are set to the first corner's height, so a tilted bottom
            // ring still gives a flat profile.
            double z = pts[0].Z;
            return Extrude(pts.Select(q => new XYZ(q.X, q.Y, z)).ToArray(), h);
        }

        // Swallows bad loops (degenerate segments, collapsed quads) instead of killing
        // the whole build — the piece is then simply left out.
        private static Solid Extrude(XYZ[] pts, double height)
        {
            try
            {
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Length; i++)
                {
                    XYZ a = pts[i], b = pts[(i + 1) % pts.Length];
                    if (a.DistanceTo(b) < 0.0001) return null;     // too short for a line
                    loop.Append(Line.CreateBound(a, b));
                }
                // The loop is turned counterclockwise so that extruding along +Z gives positive
                // volume whatever the corner order.
                if (!loop.IsCounterclockwise(XYZ.BasisZ)) loop.Flip();
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height);
            }
            catch { return null; }
        }

        private static Solid Slab(HostSlab s, double z0)
        {
            // Slab heights are mm relative to the level, for example z0 = 850 and z1 = 888 give a
            // 38 mm worktop.
            if (s.outer == null || s.outer.Length < 3 || s.z1 - s.z0 < 0.5) return null;
            var loops = new List<CurveLoop>();
            var outer = Loop(s.outer, z0 + Mm.ToFeet(s.z0));
            if (outer == null) return null;
            if (!outer.IsCounterclockwise(XYZ.BasisZ)) outer.Flip();
            loops.Add(outer);
            foreach (var hole in s.holes ?? new double[0][][])
            {
                var l = Loop(hole, z0 + Mm.ToFeet(s.z0));
                if (l == null) continue;
                // Holes are turned clockwise, opposite to the outer loop, so that they cut the
                // slab.
                if (l.IsCounterclockwise(XYZ.BasisZ)) l.Flip();
                loops.Add(l);
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, Mm.ToFeet(s.z1 - s.z0));
        }

        private static CurveLoop Loop(double[][] pts, double z)
        {
            var xs = pts.Select(p => new XYZ(Mm.ToFeet(p[0]), Mm.ToFeet(p[1]), z)).ToList();
            // A corner under 1 mm from the next is dropped so that its neighbours join: Revit draws no
            // line shorter than its short-curve tolerance (about 0.8 mm).
            xs = xs.Where((p, i) => p.DistanceTo(xs[(i + 1) % xs.Count]) >= Mm.ToFeet(1.0)).ToList();
            var loop = new CurveLoop();
            for (int i = 0; i < xs.Count; i++)
            {
                XYZ a = xs[i], b = xs[(i + 1) % xs.Count];
                // Repeated points are skipped instead of failing, unlike Extrude, which gives up
                // on the first short side.
                if (a.DistanceTo(b) < 0.0001) continue;
                loop.Append(Line.CreateBound(a, b));
            }
            return loop.Count() < 3 ? null : loop;     // < 3: collapsed, not a polygon
        }

        // Front frame of a direct shape built by this tool: origin + the two plan axes it
        // was placed with, expressed in the model the browser uses (mm, level-relative z).
        // DirectShapes are always written as a transform, so there is exactly one of these.
        public static double[][] FrameOf(DirectShape ds, double levelElevationFeet)
        {
            // Only the first geometry instance is read; a shape with none gives null.
            var inst = ds.get_Geometry(new Options()).OfType<GeometryInstance>().FirstOrDefault();
            if (inst == null) return null;
            var t = inst.Transform;
            return new[] {
                new[] { R(Mm.FromFeet(t.Origin.X)), R(Mm.FromFeet(t.Origin.Y)), R(Mm.FromFeet(t.Origin.Z - levelElevationFeet)) },
                new[] { R6(t.BasisX.X), R6(t.BasisX.Y), R6(t.BasisX.Z) },
                new[] { R6(t.BasisY.X), R6(t.BasisY.Y), R6(t.BasisY.Z) },
            };
        }

        private static double R(double v) { return Math.Round(v, 2); }
        private static double R6(double v) { return Math.Round(v, 6); }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public class Report
        {
            public List<string> built = new List<string>();
            public List<string> moved = new List<string>();   // same revision, new place
            public List<string> kept = new List<string>();    // untouched — no geometry work at all
            public List<string> removed = new List<string>();
            public List<string> edited = new List<string>();
            public List<string> errors = new List<string>();
            public double seconds;
            /// <summary>
            /// Nothing in Build sets this flag or fills the edited list; edited cabinets are
            /// counted as built.
            /// </summary>
            public bool aborted;
        }
    }
}
