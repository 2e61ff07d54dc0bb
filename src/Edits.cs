using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Ixmelin.Revit
{
    /// What the user changed in Revit since the cabinets were built: each cabinet as the model has it
    /// now, against the frame and size stored with it at the build (Storage.Piece).
    internal static class Edits
    {
        public class Placed
        {
            public string id;
            public double[][] frame;                           // as FrameOf reads it
        }

        public class Sized
        {
            public string id;
            public double[] size;                              // WK Width, Height, Depth, mm
        }

        public class Result
        {
            public List<Placed> moved = new List<Placed>();
            public List<Sized> resized = new List<Sized>();
            public List<Placed> copied = new List<Placed>();   // one entry for each copy
            public List<string> deleted = new List<string>();

            public bool Any => moved.Count + resized.Count + copied.Count + deleted.Count > 0;

            /// <summary>Takes the entries of these ids out: the user chose to overwrite them.</summary>
            public void Drop(IEnumerable<string> ids)
            {
                var drop = new HashSet<string>(ids);
                moved.RemoveAll(x => drop.Contains(x.id));
                resized.RemoveAll(x => drop.Contains(x.id));
                copied.RemoveAll(x => drop.Contains(x.id));
                deleted.RemoveAll(drop.Contains);
            }
        }

        static readonly string[] SizeParams = { "WK Width", "WK Height", "WK Depth" };

        /// <summary>
        /// The edits to the room's cabinets; known holds the ids last built, so one no longer in the
        /// room was deleted.
        /// </summary>
        public static Result Read(Document doc, string room, double levelElevationFeet, IEnumerable<string> known)
        {
            var r = new Result();
            var cabinets = new CabinetBuilder(doc).Pieces(room).Where(x => x.Value.Kind == "cabinet").GroupBy(x => x.Value.Id).ToList();
            foreach (var g in cabinets)
            {
                // The lowest element id is the one a build keeps; the others are copies.
                var all = g.OrderBy(x => x.Key.Id.IntegerValue).ToList();
                var kept = all[0];
                var frame = CabinetBuilder.FrameOf(kept.Key, levelElevationFeet);
                if (frame != null && !SameFrame(frame, kept.Value.Frame)) r.moved.Add(new Placed { id = g.Key, frame = frame });
                var size = SizeParams.Select(n => Params.GetLength(kept.Key, n)).ToList();
                if (size.All(v => v != null) && !Same(size.Select(v => v.Value), Numbers(kept.Value.Size), 0.01))
                    r.resized.Add(new Sized { id = g.Key, size = size.Select(v => Math.Round(v.Value, 2)).ToArray() });
                foreach (var copy in all.Skip(1))
                    r.copied.Add(new Placed { id = g.Key, frame = CabinetBuilder.FrameOf(copy.Key, levelElevationFeet) });
            }
            r.deleted.AddRange(known.Where(id => cabinets.All(g => g.Key != id)));
            return r;
        }

        /// <summary>
        /// FrameOf rounds the origin to 0.01 mm and the axes to six places, and the stored frame
        /// keeps three decimals of the scene's numbers, whose axes the build made unit vectors.
        /// </summary>
        static bool SameFrame(double[][] actual, string stored)
        {
            var v = (stored ?? "").Split(';').Select(Numbers).ToList();
            if (v.Count != 3 || v.Any(x => x.Length != 3)) return false;
            return Same(actual[0], v[0], 0.01) && Same(actual[1], Unit(v[1]), 0.001) && Same(actual[2], Unit(v[2]), 0.001);
        }

        static double[] Unit(double[] v)
        {
            var u = Mm.Dir(v);
            return new[] { u.X, u.Y, u.Z };
        }

        static bool Same(IEnumerable<double> a, double[] b, double within) =>
            a.Count() == b.Length && a.Zip(b, (x, y) => Math.Abs(x - y) <= within).All(ok => ok);

        static double[] Numbers(string text) =>
            string.IsNullOrEmpty(text) ? new double[0] : text.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
    }
}
