/*
 * Plain field-only classes that describe a scene as nested data, with no behaviour of their own. A
 * root `HostScene` holds materials, slabs, cabinets and a `force` string list, and each cabinet
 * holds its panels, boxes, cylinders and meshes. Panels refer to materials by name rather than by
 * reference.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixmelin.Revit
{
    // The wire format of the cabinets a host sends home.
    internal class HostScene
    {
        public string contract;
        public int v;
        public string name;
        public string room;                                // the host's id: which room the cabinet stands in
        public double elevation;
        /// <summary>
        /// These lists start empty, so code that fills a newly constructed scene needs no null
        /// checks before adding.
        /// </summary>
        public List<HostMaterial> materials = new List<HostMaterial>();
        public List<HostSlab> slabs = new List<HostSlab>();
        public List<HostCabinet> cabinets = new List<HostCabinet>();
        public List<string> force = new List<string>();
    }

    /// <summary>
    /// `alpha` is nullable, so a missing value stays distinct from zero.
    /// </summary>
    internal class HostMaterial { public string name; public string color; public double? alpha; }

    // A real panel: what the cut list is counted from.
    internal class HostPanel
    {
        public string id, name;
        public int item;
        public string role;
        public double length, width, thickness;
        public string material;                            // a key into `materials`
        public double[] box;
        public string m;
    }

    internal class HostBox { public double[][] c; public string m; }
    internal class HostCyl { public double[] a, b; public double r; public string m; }
    internal class HostMesh
    {
        public string name;
        public string m;
        public double[] pts;           // x y z ...
        /// <summary>
        /// Each index picks a point's triple in `pts`: index 2 reads pts[6], pts[7] and pts[8].
        /// </summary>
        public int[] tris;             // i j k ...
        public double smooth;
    }

    internal class HostCabinet
    {
        public string id, code, label, type;
        public string template, rev;
        public double[] size;
        public double[] origin;
        public double[] xaxis;
        public double[] yaxis;
        public List<HostPanel> panels = new List<HostPanel>();
        public List<HostBox> boxes = new List<HostBox>();
        public List<HostCyl> cyls = new List<HostCyl>();
        public List<HostMesh> meshes = new List<HostMesh>();
        public Dictionary<string, object> info = new Dictionary<string, object>();
    }

    /// <summary>
    /// `holes` nests one level deeper than `outer` because it holds several point loops.
    /// </summary>
    internal class HostSlab { public string kind; public double[][] outer; public double[][][] holes; public double z0, z1; public string m; }
}
