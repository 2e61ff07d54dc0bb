/*
 * Keeps the app's bookkeeping on the model in Revit extensible storage, under two schemas. The job
 * schema has one string field, which holds the whole job as JSON on a DataStorage element. The
 * piece schema puts eight string fields on each built element. Each schema accessor returns the
 * schema already registered under its GUID, or defines it, so reads and writes share one
 * definition. ReadJob and WriteJob find the job on the first DataStorage that carries a valid job
 * entity, and Read and Write move a Piece to and from an element.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace Ixmelin.Revit
{
    /// Where the app keeps its bookkeeping on the model: one job, and whose instances are whose.
    /// Extensible storage, so it travels with the file and nobody else's elements are touched.
    internal static class Storage
    {
        public const string Vendor = "IXMELIN";
        /// <summary>
        /// A schema is found again by its GUID, so changing one leaves data already saved under the
        /// old value unreachable by this code.
        /// </summary>
        static readonly Guid JobGuid = new Guid("A3C1E6F0-2B4D-4F7A-9E11-5C0D7B3A8E21");
        static readonly Guid PieceGuid = new Guid("B7D2F1A4-6C3E-48B9-A0F2-1E9C4D6B7A32");

        static Schema JobSchema()
        {
            // Reuse the schema if this session already knows it, and define it only otherwise.
            var existing = Schema.Lookup(JobGuid);
            if (existing != null) return existing;
            var b = new SchemaBuilder(JobGuid);
            b.SetSchemaName("IxmelinJob");
            b.SetVendorId(Vendor);
            b.SetReadAccessLevel(AccessLevel.Public);
            // Anyone may read these fields, but only code registered under the vendor id may write
            // them.
            b.SetWriteAccessLevel(AccessLevel.Vendor);
            b.AddSimpleField("Json", typeof(string)); // the whole job, as the app sees it
            return b.Finish();
        }

        static Schema PieceSchema()
        {
            var existing = Schema.Lookup(PieceGuid);
            if (existing != null) return existing;
            var b = new SchemaBuilder(PieceGuid);
            b.SetSchemaName("IxmelinPiece");
            b.SetVendorId(Vendor);
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Vendor);
            foreach (var f in new[] { "Kind", "Id", "Rev", "Code", "Label", "Frame", "Size", "Room" })
                b.AddSimpleField(f, typeof(string));
            return b.Finish();
        }

        public static string ReadJob(Document doc)
        {
            var schema = JobSchema();
            // The first DataStorage holding a valid job entity is the job; with none, ReadJob
            // returns null rather than an empty string.
            var ds = new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                .Cast<DataStorage>().FirstOrDefault(d => d.GetEntity(schema).IsValid());
            return ds?.GetEntity(schema).Get<string>("Json");
        }

        public static void WriteJob(Document doc, string json)
        {
            var schema = JobSchema();
            var ds = new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                .Cast<DataStorage>().FirstOrDefault(d => d.GetEntity(schema).IsValid());
            // Creating a DataStorage and setting an entity change the model, so the caller must
            // have a transaction open.
            if (ds == null) ds = DataStorage.Create(doc);
            var e = new Entity(schema);
            // A null job is stored as an empty string, so a later ReadJob returns "" and not null.
            e.Set("Json", json ?? "");
            ds.SetEntity(e);
        }

        public class Piece
        {
            public string Kind, Id, Rev, Code, Label, Frame, Size, Room;
        }

        public static Piece Read(Element el)
        {
            if (el == null) return null;
            var schema = PieceSchema();
            Entity e;
            // An element whose entity cannot be read counts as not ours, the same as one with no
            // entity at all.
            try { e = el.GetEntity(schema); }
            catch { return null; }
            if (!e.IsValid()) return null;
            return new Piece
            {
                Kind = e.Get<string>("Kind"),
                Id = e.Get<string>("Id"),
                Rev = e.Get<string>("Rev"),
                Code = e.Get<string>("Code"),
                Label = e.Get<string>("Label"),
                Frame = e.Get<string>("Frame"),
                Size = e.Get<string>("Size"),
                Room = e.Get<string>("Room"),
            };
        }

        public static void Write(Element el, Piece p)
        {
            var e = new Entity(PieceSchema());
            // Null fields are stored as empty strings, so reading back yields "" where the Piece
            // had null.
            e.Set("Kind", p.Kind ?? "");
            e.Set("Id", p.Id ?? "");
            e.Set("Rev", p.Rev ?? "");
            e.Set("Code", p.Code ?? "");
            e.Set("Label", p.Label ?? "");
            e.Set("Frame", p.Frame ?? "");
            e.Set("Size", p.Size ?? "");
            e.Set("Room", p.Room ?? "");
            // Setting the entity replaces any earlier piece record on the element.
            el.SetEntity(e);
        }
    }
}
