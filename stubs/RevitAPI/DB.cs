// Stand-in for the Revit API (Autodesk.Revit.DB and its namespaces), not Autodesk's code: Autodesk
// Revit is a CAD program that can't run here. A plain model of documents, elements, parameters,
// transactions and extensible storage, written from what the add-in calls, so that its jobs run
// unchanged. It is no simulator of Revit: lengths are feet, as in Revit, and nothing else is modelled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    /// The running program: its open documents, its events and its shared parameter file setting.
    public class Application
    {
        internal readonly List<Document> documents = new();
        /// <summary>
        /// The build string is always fixed here, whereas Revit reports the build of the running
        /// program.
        /// </summary>
        public string VersionBuild => "stand-in";
        public string SharedParametersFilename { get; set; } = "";
        public Creation.Application Create { get; } = new();
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// A model in the stand-in's own JSON format (stubs/kitchen.json); one already open is returned as it is.
        public Document OpenDocumentFile(string path)
        {
            path = Path.GetFullPath(path);
            return documents.FirstOrDefault(d => d.PathName == path) ?? ModelFile.Read(this, path);
        }

        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;

        internal void Changed(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
    }

    public class ControlledApplication : Application { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new() { Categories = categories };
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document doc;
        readonly ICollection<ElementId> added, modified, deleted;
        internal DocumentChangedEventArgs(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            this.doc = doc; this.added = added; this.modified = modified; this.deleted = deleted;
        }
        public Document GetDocument() => doc;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
        public ICollection<ElementId> GetDeletedElementIds() => deleted;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// These members are numbered upward from -100, so their integer values are not the ones Revit
    /// uses for the same categories; only the names match.
    /// </summary>
    public enum BuiltInCategory
    {
        OST_Levels = -100, OST_Views, OST_Walls, OST_Rooms, OST_Doors, OST_Windows, OST_Columns,
        OST_StructuralColumns, OST_GenericModel, OST_Casework,
    }

    public enum BuiltInParameter
    {
        ROOM_NAME, DOOR_WIDTH, DOOR_HEIGHT, WINDOW_WIDTH, WINDOW_HEIGHT, FAMILY_WIDTH_PARAM, FAMILY_HEIGHT_PARAM,
        INSTANCE_SILL_HEIGHT_PARAM,
    }

    public enum StorageType { Double, String }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new(-1);
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) : this((int)category) { }
        public int IntegerValue { get; }
        public override bool Equals(object o) => o is ElementId e && e.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a?.IntegerValue == b?.IntegerValue;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ElementSet { }

    public class Reference
    {
        internal Reference(Element e) { ElementId = e.Id; }
        public ElementId ElementId { get; }
    }

    public class Category
    {
        static readonly Dictionary<BuiltInCategory, Category> all = new();
        Category(BuiltInCategory c)
        {
            Id = new ElementId(c);
            // The name is made from the member name with "OST_" cut off and spaces put between
            // words. OST_GenericModel gives "Generic Model", where Revit reports its own,
            // localized category names.
            Name = Regex.Replace(c.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " ");
        }
        public ElementId Id { get; }
        public string Name { get; }
        internal static Category Of(BuiltInCategory c) => all.TryGetValue(c, out var k) ? k : all[c] = new Category(c);
    }

    public class CategorySet
    {
        readonly HashSet<Category> set = new();
        public bool Insert(Category c) => set.Add(c);
        public bool Contains(Category c) => set.Contains(c);
    }

    public class Settings { public Categories Categories { get; } = new(); }
    public class Categories { public Category get_Item(BuiltInCategory c) => Category.Of(c); }

    public class Document
    {
        internal readonly SortedDictionary<int, Element> elements = new();
        internal readonly string episode;
        internal bool loading;
        internal Transaction open;
        internal HashSet<ElementId> added, modified;
        internal Dictionary<ElementId, Element> deleted;
        int next = 1;

        internal Document(Application app, string path)
        {
            Application = app;
            PathName = path;
            Title = Path.GetFileNameWithoutExtension(path);
            ParameterBindings = new BindingMap(this);
            // The same model gives the same UniqueIds in every run.
            episode = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Title))).ToString();
            app.documents.Add(this);
        }

        public Application Application { get; }
        public string PathName { get; }
        public string Title { get; }
        /// <summary>
        /// A model is never read-only in this stub, unlike Revit.
        /// </summary>
        public bool IsReadOnly => false;
        public BindingMap ParameterBindings { get; }
        public Settings Settings { get; } = new();
        public View ActiveView { get; internal set; }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.IntegerValue, out var e) ? e : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference r) => GetElement(r?.ElementId);

        /// <summary>
        /// Only the given element is removed and returned. Revit also deletes the elements that
        /// depend on it and returns all of their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var e = GetElement(id) ?? throw new ArgumentException("The element " + id + " is not in the model.");
            Touch(null);
            elements.Remove(id.IntegerValue);
            modified.Remove(id);
            if (!added.Remove(id)) deleted[id] = e;
            return new List<ElementId> { id };
        }

        /// <summary>
        /// The save argument is ignored, and nothing is written to disk. Revit saves the model
        /// first when it is true.
        /// </summary>
        public bool Close(bool save) => Application.documents.Remove(this);

        /// Every change to the model goes through here: none is made with no transaction open.
        internal void Touch(Element e)
        {
            if (loading) return;
            if (open == null) throw new InvalidOperationException("The model can't be changed outside a transaction.");
            if (e != null && !added.Contains(e.Id)) modified.Add(e.Id);
        }

        internal T Add<T>(T e) where T : Element
        {
            Touch(null);
            e.Id = new ElementId(next++);
            elements.Add(e.Id.IntegerValue, e);
            if (!loading) added.Add(e.Id);
            return e;
        }
    }

    public class Transaction : IDisposable
    {
        readonly Document doc;
        bool started, ended;
        public Transaction(Document doc, string name) { this.doc = doc; Name = name; }
        public string Name { get; }

        /// <summary>
        /// Start, Commit and RollBack return nothing here, while in Revit each returns a
        /// TransactionStatus.
        /// </summary>
        public void Start()
        {
            if (doc.open != null) throw new InvalidOperationException("Another transaction is already open.");
            doc.open = this;
            started = true;
            doc.added = new(); doc.modified = new(); doc.deleted = new();
        }

        public void Commit()
        {
            End();
            // DocumentChanged is raised on every commit, with the ids gathered by Touch, Add and
            // Delete since Start.
            doc.Application.Changed(new DocumentChangedEventArgs(doc, doc.added, doc.modified, doc.deleted.Keys));
        }

        /// Undoes what the transaction added and deleted.
        public void RollBack()
        {
            // Only elements added or deleted within the transaction are restored. Changed names,
            // parameter values, moves, hidden elements and storage entities keep their new values,
            // unlike a Revit rollback, which undoes every change.
            foreach (var id in doc.added) doc.elements.Remove(id.IntegerValue);
            foreach (var e in doc.deleted.Values) doc.elements[e.Id.IntegerValue] = e;
            End();
        }

        void End()
        {
            if (doc.open != this) throw new InvalidOperationException("The transaction is not open.");
            ended = true;
            doc.open = null;
        }

        public bool HasStarted() => started;
        public bool HasEnded() => ended;
        public void Dispose() { if (started && !ended) RollBack(); }
    }

    public class Element
    {
        internal Dictionary<string, Parameter> named = new();
        internal Dictionary<BuiltInParameter, Parameter> builtIn = new();
        internal Dictionary<Guid, Entity> entities = new();
        internal BoundingBoxXYZ box;
        internal string name;

        internal Element(Document doc) { Document = doc; }
        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public string UniqueId => Document.episode + "-" + Id.IntegerValue.ToString("x8");
        public Category Category { get; internal set; }
        public Location Location { get; internal set; }
        public string Name { get => name; set { Document.Touch(this); name = value; } }
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
        /// <summary>
        /// The view argument is ignored: the one stored box is returned for any view. In Revit, a
        /// view can give a different box or none.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => box;
        public bool IsHidden(View view) => view.hidden.Contains(Id);
        public Parameter get_Parameter(BuiltInParameter p) => builtIn.TryGetValue(p, out var v) ? v : null;

        /// A named parameter of the element's own, else a shared one bound to its category.
        public Parameter LookupParameter(string n)
        {
            if (named.TryGetValue(n, out var p)) return p;
            var def = Document.ParameterBindings.Bound(n, Category);
            return def == null ? null : named[n] = new Parameter(this, def.Name, def.GetDataType() == SpecTypeId.Length ? StorageType.Double : StorageType.String, null);
        }

        public Entity GetEntity(Schema s) => entities.TryGetValue(s.GUID, out var e) ? e : new Entity();
        public void SetEntity(Entity e) { Document.Touch(this); entities[e.Schema.GUID] = e; }

        internal virtual void MoveBy(XYZ d)
        {
            if (box != null) box = new BoundingBoxXYZ { Min = box.Min + d, Max = box.Max + d };
            // Only the stored box and a point location are shifted; any other kind of location
            // stays as it was.
            if (Location is LocationPoint p) Location = new LocationPoint(p.Point + d);
        }

        /// A copy with its own parameters; its extensible storage comes along.
        internal Element Copy()
        {
            var c = (Element)MemberwiseClone();
            c.named = named.ToDictionary(x => x.Key, x => x.Value.For(c));
            c.builtIn = builtIn.ToDictionary(x => x.Key, x => x.Value.For(c));
            c.entities = new Dictionary<Guid, Entity>(entities);
            return c;
        }
    }

    public class ElementType : Element { internal ElementType(Document d) : base(d) { } }
    /// Elevation is measured from the model's elevation base (its project base point), ProjectElevation from
    /// the internal origin, where all geometry is.
    public class Level : Element
    {
        internal Level(Document d) : base(d) { }
        public double Elevation { get; internal set; }
        public double ProjectElevation { get; internal set; }
    }
    public class Wall : Element { internal Wall(Document d) : base(d) { } public double Width { get; internal set; } }
    public class FamilySymbol : ElementType { internal FamilySymbol(Document d) : base(d) { } }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document d) : base(d) { }
        public Element Host { get; internal set; }
        public FamilySymbol Symbol { get; internal set; }
        public override ElementId GetTypeId() => Symbol?.Id ?? ElementId.InvalidElementId;
    }

    public class DataStorage : Element
    {
        DataStorage(Document d) : base(d) { }
        public static DataStorage Create(Document doc) => doc.Add(new DataStorage(doc));
    }

    public class View : Element
    {
        internal readonly HashSet<ElementId> hidden = new();
        internal View(Document d) : base(d) { }
        /// <summary>
        /// Any ids are accepted and added to the view's hidden set without checking them, whereas
        /// Revit throws for elements that can't be hidden.
        /// </summary>
        public void HideElements(ICollection<ElementId> ids) { Document.Touch(this); hidden.UnionWith(ids); }
    }

    public class Location { }
    public class LocationPoint : Location { internal LocationPoint(XYZ p) { Point = p; } public XYZ Point { get; } }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var p = points.ToList();
            return p.Count == 0 ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
                Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)),
            };
        }
    }

    public class Outline
    {
        internal readonly XYZ min, max;
        public Outline(XYZ min, XYZ max) { this.min = min; this.max = max; }
    }

    // ---- parameters ----

    public class Parameter
    {
        readonly Element owner;
        object value;
        internal Parameter(Element owner, string name, StorageType type, object value)
        {
            this.owner = owner; Definition = new Definition(name, null); StorageType = type; this.value = value;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public string AsString() => value as string;
        public double AsDouble() => value is double d ? d : 0;
        public bool Set(string v) => Put(v, StorageType.String);
        public bool Set(double v) => Put(v, StorageType.Double);
        bool Put(object v, StorageType type)
        {
            if (type != StorageType) throw new InvalidOperationException("The parameter " + Definition.Name + " holds a " + StorageType + ".");
            owner.Document.Touch(owner);
            value = v;
            return true;
        }
        internal Parameter For(Element e) => new(e, Definition.Name, StorageType, value);
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object o) => o is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a?.TypeId == b?.TypeId;
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("length");
        public static class String { public static ForgeTypeId Text { get; } = new("text"); }
    }

    public class Definition
    {
        readonly ForgeTypeId type;
        internal Definition(string name, ForgeTypeId type) { Name = name; this.type = type; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => type;
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
    }

    /// A shared parameter file, in the stand-in's own plain format: a line a definition, "group TAB name TAB type".
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Groups = new DefinitionGroups(path);
            // Lines that do not split into exactly three tab-separated fields are skipped. A Revit
            // shared parameter file has its own layout and GUIDs, which this stub neither reads
            // nor writes.
            foreach (var f in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(f => f.Length == 3))
                (Groups.get_Item(f[0]) ?? Groups.Create(f[0])).Definitions.list.Add(new Definition(f[1], new ForgeTypeId(f[2])));
        }
        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups
    {
        readonly List<DefinitionGroup> list = new();
        internal readonly string path;
        internal DefinitionGroups(string path) { this.path = path; }
        public DefinitionGroup get_Item(string name) => list.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name) { var g = new DefinitionGroup(this, name); list.Add(g); return g; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionGroups groups, string name) { Name = name; Definitions = new Definitions(this, groups); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions
    {
        internal readonly List<Definition> list = new();
        readonly DefinitionGroup group;
        readonly DefinitionGroups groups;
        internal Definitions(DefinitionGroup group, DefinitionGroups groups) { this.group = group; this.groups = groups; }
        public Definition get_Item(string name) => list.FirstOrDefault(d => d.Name == name);

        /// Saved to the shared parameter file at once.
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            var d = new Definition(o.Name, o.Type);
            list.Add(d);
            File.AppendAllText(groups.path, group.Name + "\t" + o.Name + "\t" + o.Type.TypeId + "\n");
            return d;
        }
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding { public CategorySet Categories { get; internal set; } }
    public class InstanceBinding : ElementBinding { }

    public class BindingMap
    {
        readonly Document doc;
        readonly List<KeyValuePair<Definition, Binding>> map = new();
        internal BindingMap(Document doc) { this.doc = doc; }

        public bool Insert(Definition d, Binding b)
        {
            if (map.Any(x => x.Key.Name == d.Name)) return false;
            doc.Touch(null);
            map.Add(new KeyValuePair<Definition, Binding>(d, b));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new(map.ToList());

        internal Definition Bound(string name, Category c) =>
            map.FirstOrDefault(x => x.Key.Name == name && x.Value is ElementBinding b && b.Categories.Contains(c)).Key;
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<Definition, Binding>> items;
        int at = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }
        public bool MoveNext() => ++at < items.Count;
        public Definition Key => items[at].Key;
    }

    // ---- finding elements ----

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;
        public FilteredElementCollector(Document doc) { items = doc.elements.Values.ToList(); }
        FilteredElementCollector Where(Func<Element, bool> f) { items = items.Where(f); return this; }
        public FilteredElementCollector OfClass(Type t) => Where(t.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory c) => Where(e => e.Category?.Id.IntegerValue == (int)c);
        public FilteredElementCollector WherePasses(ElementFilter f) => Where(f.Passes);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public int GetElementCount() => items.Count();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter { internal abstract bool Passes(Element e); }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<int> ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats) { ids = new HashSet<int>(cats.Select(c => (int)c)); }
        internal override bool Passes(Element e) => e.Category != null && ids.Contains(e.Category.Id.IntegerValue);
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline o;
        public BoundingBoxIntersectsFilter(Outline o) { this.o = o; }
        internal override bool Passes(Element e)
        {
            var b = e.get_BoundingBox(null);
            return b != null && b.Min.X <= o.max.X && b.Max.X >= o.min.X && b.Min.Y <= o.max.Y && b.Max.Y >= o.min.Y
                && b.Min.Z <= o.max.Z && b.Max.Z >= o.min.Z;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ by)
        {
            var e = doc.GetElement(id);
            doc.Touch(e);
            e.MoveBy(by);
        }

        public static ICollection<ElementId> CopyElement(Document doc, ElementId id, XYZ by)
        {
            var c = doc.Add(doc.GetElement(id).Copy());
            c.MoveBy(by);
            return new List<ElementId> { c.Id };
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Application, Vendor }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> all = new();
        internal readonly Dictionary<string, Type> fields;
        internal Schema(Guid guid, string name, Dictionary<string, Type> fields) { GUID = guid; SchemaName = name; this.fields = fields; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        public static Schema Lookup(Guid guid) => all.TryGetValue(guid, out var s) ? s : null;
        internal static Schema Register(Schema s) { all.Add(s.GUID, s); return s; }
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly Dictionary<string, Type> fields = new();
        string name, vendor;
        AccessLevel read, write;
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string n) => name = n;
        public void SetVendorId(string v) => vendor = v;
        public void SetReadAccessLevel(AccessLevel a) => read = a;
        public void SetWriteAccessLevel(AccessLevel a) => write = a;
        public void AddSimpleField(string n, Type t) => fields.Add(n, t);
        public Schema Finish() => Schema.Register(new Schema(guid, name, fields) { VendorId = vendor, ReadAccessLevel = read, WriteAccessLevel = write });
    }

    public class Entity
    {
        readonly Dictionary<string, object> values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<T>(string field, T value)
        {
            if (!Schema.fields.TryGetValue(field, out var t) || t != typeof(T))
                throw new ArgumentException("The schema " + Schema.SchemaName + " has no " + typeof(T).Name + " field " + field + ".");
            values[field] = value;
        }

        public T Get<T>(string field) => values.TryGetValue(field, out var v) ? (T)v : default;
    }
}
