using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Ixmelin.Revit
{
    /// The WK parameters on built cabinets: shared parameters of the add-in's own, bound to Casework as
    /// instance parameters, so schedules and tags can read what Ixmelin built.
    internal static class Params
    {
        static readonly string[] Texts = { "WK Cabinet ID", "WK Room", "WK Type", "WK Code", "WK Revision", "WK Parts", "WK Carcass" };
        static readonly string[] Lengths = { "WK Width", "WK Height", "WK Depth" };

        /// <summary>
        /// Binds the WK parameters that the model does not have yet; names already bound are left
        /// alone. Runs inside the build's transaction.
        /// </summary>
        public static void Ensure(Document doc)
        {
            var bound = new HashSet<string>();
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext()) bound.Add(it.Key.Name);
            var missing = Texts.Concat(Lengths).Where(n => !bound.Contains(n)).ToList();
            if (missing.Count == 0) return;

            // The shared parameter file is an application setting: ours is used for the binding, and
            // the user's own is put back afterwards.
            var app = doc.Application;
            string previous = app.SharedParametersFilename;
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixmelin")).FullName, "revit-parameters.txt");
            if (!File.Exists(file)) File.WriteAllText(file, "");
            try
            {
                app.SharedParametersFilename = file;
                DefinitionFile defs = app.OpenSharedParameterFile();
                DefinitionGroup group = defs.Groups.get_Item("Ixmelin") ?? defs.Groups.Create("Ixmelin");
                CategorySet cats = app.Create.NewCategorySet();
                cats.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Casework));
                InstanceBinding binding = app.Create.NewInstanceBinding(cats);
                foreach (var n in missing)
                {
                    Definition def = group.Definitions.get_Item(n) ?? group.Definitions.Create(
                        new ExternalDefinitionCreationOptions(n, Lengths.Contains(n) ? SpecTypeId.Length : SpecTypeId.String.Text));
                    doc.ParameterBindings.Insert(def, binding);
                }
            }
            finally { app.SharedParametersFilename = previous; }
        }

        public static void Set(Element el, string name, string text) => el.LookupParameter(name)?.Set(text);

        /// Revit keeps lengths in feet.
        public static void SetLength(Element el, string name, double mm) => el.LookupParameter(name)?.Set(Mm.ToFeet(mm));

        /// <summary>The length in mm; null where the element has no such parameter.</summary>
        public static double? GetLength(Element el, string name)
        {
            var p = el.LookupParameter(name);
            return p == null ? (double?)null : Mm.FromFeet(p.AsDouble());
        }
    }
}
