using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ixmelin.Revit
{
    /// Convert: cabinets modelled in Revit by hand (boards as generic models and the like) go to the
    /// app as pieces, and once the app has made them its own, the originals are set aside.
    internal static class HostConvert
    {
        /// <summary>
        /// The selected elements that are not Ixmelin's own pieces, each with its box in mm, z from
        /// the level; an element with no box is left out.
        /// </summary>
        public static object Payload(UIDocument ui, double levelElevationFeet)
        {
            Document doc = ui.Document;
            var objects = new List<object>();
            foreach (Element el in ui.Selection.GetElementIds().Select(doc.GetElement))
            {
                if (el == null || Storage.Read(el) != null) continue;
                var bb = el.get_BoundingBox(null);
                if (bb == null) continue;
                objects.Add(new
                {
                    @ref = el.UniqueId,
                    name = el.Name,
                    category = el.Category?.Name,
                    box = new { min = P(bb.Min, levelElevationFeet), max = P(bb.Max, levelElevationFeet) },
                });
            }
            return new { objects };
        }

        static double[] P(XYZ p, double z0) => new[] {
            Math.Round(Mm.FromFeet(p.X), 2), Math.Round(Mm.FromFeet(p.Y), 2), Math.Round(Mm.FromFeet(p.Z - z0), 2) };

        /// <summary>
        /// The converted elements are hidden in the active view, not deleted: the user can still
        /// bring them back. A ref no longer in the model is skipped.
        /// </summary>
        public static void SetAside(UIDocument ui, IEnumerable<(string foreign, string model)> pairs)
        {
            Document doc = ui.Document;
            var ids = pairs.Select(p => doc.GetElement(p.foreign)).Where(e => e != null).Select(e => e.Id).ToList();
            if (ids.Count == 0) return;
            using (var t = new Transaction(doc, "Ixmelin: set the converted elements aside"))
            {
                t.Start();
                ui.ActiveView.HideElements(ids);
                t.Commit();
            }
        }
    }
}
