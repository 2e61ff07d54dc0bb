// Stand-in for the Revit API's geometry, direct shapes and rooms (Autodesk.Revit.DB), not Autodesk's
// code: points, transforms, lines and arcs, extrusions and tessellated shapes with their computed
// volume, and rooms bounded by loops of curves. Written from what the add-in calls; lengths in feet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new(0, 0, 0);
        public static XYZ BasisX => new(1, 0, 0);
        public static XYZ BasisY => new(0, 1, 0);
        public static XYZ BasisZ => new(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator /(XYZ a, double k) => new(a.X / k, a.Y / k, a.Z / k);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? this : this / l; }

        /// The area vector of a closed polygon: its length is the area, its direction the side it turns about.
        internal static XYZ Area(IList<XYZ> p) =>
            p.Select((q, i) => q.CrossProduct(p[(i + 1) % p.Count])).Aggregate(Zero, (a, b) => a + b) / 2;
    }

    public class Transform
    {
        public static Transform Identity => new() { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        internal Transform Moved(XYZ d) => new() { Origin = Origin + d, BasisX = BasisX, BasisY = BasisY, BasisZ = BasisZ };
    }

    /// <summary>
    /// Options carries no settings in this stub, whereas Revit's Options sets the detail level, the
    /// view and whether references are computed.
    /// </summary>
    public class Options { }

    public abstract class GeometryObject
    {
        internal abstract IEnumerable<XYZ> Points { get; }
        internal abstract GeometryObject Transformed(Transform t);
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly IList<GeometryObject> shape;
        internal GeometryInstance(Transform t, IList<GeometryObject> shape) { Transform = t; this.shape = shape; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => new(shape.Select(g => g.Transformed(Transform)));
        internal override IEnumerable<XYZ> Points => GetInstanceGeometry().SelectMany(g => g.Points);
        internal override GeometryObject Transformed(Transform t) => new GeometryInstance(t, GetInstanceGeometry().ToList());
    }

    public class Solid : GeometryObject
    {
        readonly List<XYZ> points;
        internal Solid(double volume, IEnumerable<XYZ> points) { Volume = volume; this.points = points.ToList(); }
        public double Volume { get; }
        internal override IEnumerable<XYZ> Points => points;
        internal override GeometryObject Transformed(Transform t) => new Solid(Volume, points.Select(t.OfPoint));
    }

    public class Mesh : GeometryObject
    {
        readonly List<XYZ> points;
        internal Mesh(IEnumerable<XYZ> points) { this.points = points.ToList(); }
        internal override IEnumerable<XYZ> Points => points;
        internal override GeometryObject Transformed(Transform t) => new Mesh(points.Select(t.OfPoint));
    }

    // ---- curves ----

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract IList<XYZ> Tessellate();
        public abstract double Distance(XYZ p);
        internal abstract Curve Reversed();
    }

    public class Line : Curve
    {
        readonly XYZ a, b;
        Line(XYZ a, XYZ b) { this.a = a; this.b = b; }
        /// Revit refuses a line shorter than its short-curve tolerance, about 0.8 mm.
        public static Line CreateBound(XYZ a, XYZ b) =>
            a.DistanceTo(b) < 0.8 / 304.8 ? throw new ArgumentException("The curve is too short for Revit's tolerance.") : new(a, b);
        public override XYZ GetEndPoint(int i) => i == 0 ? a : b;
        public override IList<XYZ> Tessellate() => new List<XYZ> { a, b };
        internal override Curve Reversed() => new Line(b, a);

        public override double Distance(XYZ p)
        {
            XYZ d = b - a;
            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / d.DotProduct(d)));
            return p.DistanceTo(a + d * t);
        }
    }

    /// An arc of a circle: centre, radius and the plane's axes, from one angle to a larger one.
    public class Arc : Curve
    {
        readonly XYZ c, x, y;
        readonly double r, from, to;
        Arc(XYZ c, XYZ x, XYZ y, double r, double from, double to) { this.c = c; this.x = x; this.y = y; this.r = r; this.from = from; this.to = to; }

        public static Arc Create(Plane p, double radius, double start, double end) => new(p.Origin, p.XVec, p.YVec, radius, start, end);

        /// The arc from one end to the other through a third point.
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ u = end1 - end0, v = pointOnArc - end0, w = u.CrossProduct(v);
            XYZ c = end0 + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * w.DotProduct(w));
            XYZ n = v.CrossProduct(u).Normalize(), x = (end0 - c).Normalize(), y = n.CrossProduct(x);
            double end = Math.Atan2((end1 - c).DotProduct(y), (end1 - c).DotProduct(x));
            return new Arc(c, x, y, end0.DistanceTo(c), 0, end <= 0 ? end + 2 * Math.PI : end);
        }

        XYZ At(double t) => c + x * (r * Math.Cos(t)) + y * (r * Math.Sin(t));
        public override XYZ GetEndPoint(int i) => At(i == 0 ? from : to);
        internal override Curve Reversed() => new Arc(c, x, -y, r, -to, -from);

        public override IList<XYZ> Tessellate()
        {
            // The arc is cut into steps of at most 5 degrees (π/36), never fewer than two; Revit
            // tessellates by its own tolerance, so its point counts differ.
            int n = Math.Max(2, (int)Math.Ceiling((to - from) / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => At(from + (to - from) * i / n)).ToList();
        }

        public override double Distance(XYZ p)
        {
            XYZ q = p - c;
            double t = Math.Atan2(q.DotProduct(y), q.DotProduct(x));
            while (t < from) t += 2 * Math.PI;
            return t <= to ? p.DistanceTo(At(t)) : Math.Min(p.DistanceTo(At(from)), p.DistanceTo(At(to)));
        }
    }

    public class Plane
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize(), x = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        List<Curve> curves = new();
        /// <summary>
        /// Curves are appended with no check that each starts where the last one ended; Revit's
        /// CurveLoop.Append throws when a curve isn't contiguous with the loop.
        /// </summary>
        public void Append(Curve c) => curves.Add(c);
        public bool IsCounterclockwise(XYZ normal) => XYZ.Area(Polygon()).DotProduct(normal) > 0;
        public void Flip() { curves = curves.Select(c => c.Reversed()).Reverse().ToList(); }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal IList<XYZ> Polygon() => curves.SelectMany(c => c.Tessellate().Skip(1)).ToList();
    }

    public static class GeometryCreationUtilities
    {
        /// The profile (outer loop and holes, turned opposite ways) swept along the direction.
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance)
        {
            XYZ d = direction.Normalize();
            var ring = profile.SelectMany(l => l.Polygon()).ToList();
            double area = profile.Sum(l => XYZ.Area(l.Polygon()).DotProduct(d));
            return new Solid(Math.Abs(area) * distance, ring.Concat(ring.Select(p => p + d * distance)));
        }
    }

    // ---- tessellated shapes ----

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    public class TessellatedFace
    {
        internal readonly IList<XYZ> loop;
        /// <summary>
        /// The material id is dropped in this stub; in Revit the face keeps it and the built shape
        /// uses it.
        /// </summary>
        public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId) { loop = outerLoop; }
    }

    public class TessellatedShapeBuilderResult
    {
        readonly IList<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects) { this.objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => objects;
    }

    public class TessellatedShapeBuilder
    {
        readonly List<TessellatedFace> faces = new();
        bool open;
        TessellatedShapeBuilderResult result;
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        /// <summary>
        /// The isSolid argument is ignored here; in Revit it says whether the face set is meant to
        /// close into a solid.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid) => open = true;
        public void CloseConnectedFaceSet() => open = false;

        public void AddFace(TessellatedFace f)
        {
            if (!open) throw new InvalidOperationException("No face set is open.");
            faces.Add(f);
        }

        /// A solid target gives a solid whose volume is summed from its faces; a mesh target a mesh.
        public void Build()
        {
            // Nothing here checks that the faces close up, and Fallback is never read, so a Solid
            // or AnyGeometry target always yields a Solid; Revit instead falls back to a mesh,
            // salvages or aborts when the faces don't form a closed shell.
            var points = faces.SelectMany(f => f.loop);
            double v = faces.Sum(f => Enumerable.Range(1, f.loop.Count - 2)
                .Sum(i => f.loop[0].DotProduct(f.loop[i].CrossProduct(f.loop[i + 1])))) / 6;
            result = new TessellatedShapeBuilderResult(new List<GeometryObject>
                { Target == TessellatedShapeBuilderTarget.Mesh ? new Mesh(points) : new Solid(Math.Abs(v), points) });
        }

        public TessellatedShapeBuilderResult GetBuildResult() => result;
    }

    // ---- direct shapes ----

    public class DirectShapeType : ElementType
    {
        internal IList<GeometryObject> shape = new List<GeometryObject>();
        DirectShapeType(Document d) : base(d) { }

        public static DirectShapeType Create(Document doc, string name, ElementId category) =>
            doc.Add(new DirectShapeType(doc) { name = name, Category = Category.Of((BuiltInCategory)category.IntegerValue) });

        public void SetShape(IList<GeometryObject> g) { Document.Touch(this); shape = g.ToList(); }
    }

    /// A shape of its own, or an instance of a direct shape type placed with a transform.
    public class DirectShape : Element
    {
        IList<GeometryObject> shape = new List<GeometryObject>();
        Transform placement;
        ElementId typeId = ElementId.InvalidElementId;
        DirectShape(Document d) : base(d) { }
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }

        public static DirectShape CreateElement(Document doc, ElementId category) =>
            doc.Add(new DirectShape(doc) { Category = Category.Of((BuiltInCategory)category.IntegerValue) });

        public static DirectShape CreateElementInstance(Document doc, ElementId typeId, ElementId category, string definitionId, Transform t)
        {
            if (!(doc.GetElement(typeId) is DirectShapeType))
                throw new ArgumentException("The type " + typeId + " is not a direct shape type.");
            var ds = CreateElement(doc, category);
            ds.typeId = typeId;
            ds.placement = t;
            return ds;
        }

        public void SetShape(IList<GeometryObject> g) { Document.Touch(this); shape = g.ToList(); }
        public void SetTypeId(ElementId id) { Document.Touch(this); typeId = id; }
        public override ElementId GetTypeId() => typeId;

        /// <summary>
        /// The Options argument is not read in this stub; Revit applies its detail level, view and
        /// reference settings to the geometry it returns.
        /// </summary>
        public GeometryElement get_Geometry(Options o) => new(placement == null ? shape
            : new[] { new GeometryInstance(placement, ((DirectShapeType)Document.GetElement(typeId)).shape) });

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Around(get_Geometry(null).SelectMany(g => g.Points));

        internal override void MoveBy(XYZ d)
        {
            if (placement != null) placement = placement.Moved(d);
            else shape = shape.Select(g => g.Transformed(Transform.Identity.Moved(d))).ToList();
        }
    }

    public class DirectShapeLibrary
    {
        static readonly Dictionary<Document, DirectShapeLibrary> all = new();
        readonly Dictionary<string, ElementId> types = new();
        public static DirectShapeLibrary GetDirectShapeLibrary(Document doc) =>
            all.TryGetValue(doc, out var l) ? l : all[doc] = new DirectShapeLibrary();
        public bool Contains(string id) => types.ContainsKey(id);
        public void AddDefinitionType(string id, ElementId typeId) => types.Add(id, typeId);
    }

    // ---- rooms ----

    public enum SpatialElementBoundaryLocation { Finish, Center }
    public class SpatialElementBoundaryOptions { public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } }

    public class BoundarySegment
    {
        readonly Curve curve;
        internal BoundarySegment(Curve curve, ElementId by) { this.curve = curve; ElementId = by; }
        public Curve GetCurve() => curve;
        public ElementId ElementId { get; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// A room: loops of boundary segments (none while it is unplaced) on a level, up to its height.
    public class Room : Element
    {
        internal List<IList<BoundarySegment>> loops = new();
        internal Room(Document d) : base(d) { }
        public string Number { get; internal set; }
        public Level Level { get; internal set; }
        public double UnboundedHeight { get; internal set; }

        IEnumerable<IList<XYZ>> Rings => loops.Select(l => l.SelectMany(s => s.GetCurve().Tessellate().Skip(1)).ToList());

        /// The outer loop's area less the loops inside it.
        public double Area
        {
            get
            {
                var a = Rings.Select(r => Math.Abs(XYZ.Area(r).Z)).OrderByDescending(v => v).ToList();
                return a.Count == 0 ? 0 : a[0] - a.Skip(1).Sum();
            }
        }

        /// <summary>
        /// The options are not read, so Finish and Center give the same segments here, whereas
        /// Revit takes the boundary at the wall finish or the wall centre as asked.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o) => loops.ToList();

        /// Inside the outer loop, outside the inner ones, and between the level and the room's height.
        public bool IsPointInRoom(XYZ p)
        {
            double z = Level?.ProjectElevation ?? 0;
            if (loops.Count == 0 || p.Z < z || p.Z > z + UnboundedHeight) return false;
            int crossings = 0;
            foreach (var r in Rings)
                for (int i = 0; i < r.Count; i++)
                {
                    XYZ a = r[i], b = r[(i + 1) % r.Count];
                    if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) crossings++;
                }
            return crossings % 2 == 1;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var b = BoundingBoxXYZ.Around(Rings.SelectMany(r => r));
            double z = Level?.ProjectElevation ?? 0;
            return b == null ? null : new BoundingBoxXYZ { Min = new XYZ(b.Min.X, b.Min.Y, z), Max = new XYZ(b.Max.X, b.Max.Y, z + UnboundedHeight) };
        }
    }
}
