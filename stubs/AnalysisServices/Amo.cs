// Stand-in for Analysis Services and its management library (AMO, Microsoft.AnalysisServices): only the
// members the parts call. A server is a folder named by the connection's Data Source under a root folder
// (environment variable ANALYSIS_SERVICES_ROOT, else "AnalysisServices" beside the exe); a database is one
// XML file in it (see README). Update() writes the file back; processing marks objects processed and raises
// session trace events; Execute runs XMLA Process/ClearCache/Alter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices
{
    public enum UpdateOptions { Default, ExpandFull }
    public enum ProcessType { ProcessDefault, ProcessFull, ProcessData, ProcessIndexes, ProcessUpdate, ProcessAdd, ProcessClear, ProcessStructure, ProcessClearStructureOnly, ProcessScriptCache, ProcessRecalc }
    public enum AnalysisState { Unprocessed, Processed }
    public enum ReadDefinitionAccess { None, Basic, Allowed }
    public enum ReadAccess { None, Allowed }
    public enum WriteAccess { None, Allowed }
    public enum TraceEventClass { ProgressReportBegin, ProgressReportEnd }
    public enum TraceEventSubclass { Process }
    public enum TraceEventSuccess { Success, Failure }

    public abstract class ModelComponent
    {
        internal ModelComponent parent;
        internal IList owner;
        internal List<XElement> extra = new List<XElement>(); // elements the model does not hold (cells, members), kept as written
        internal virtual string Key { get { return null; } }
        internal virtual Database OwnerDb { get { return parent == null ? null : parent.OwnerDb; } }
        public void Update() { Update(UpdateOptions.Default); }
        /// <summary>
        /// In this stub the options are ignored, and the whole owning database file is written
        /// back, so every pending change anywhere in that database is saved. In AMO, Update with
        /// Default sends only this object, and ExpandFull is needed to include its child major
        /// objects.
        /// </summary>
        public void Update(UpdateOptions options)
        {
            Database db = OwnerDb;
            if (db == null || db.server == null) throw new InvalidOperationException("The " + GetType().Name + " is not attached to a connected server.");
            db.Save();
        }
    }

    public class NamedComponent : ModelComponent
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        internal override string Key { get { return ID; } }
        public override string ToString() { return Name; }
    }

    public abstract class ProcessableMajorObject : NamedComponent
    {
        public AnalysisState State { get; internal set; }
        internal virtual IEnumerable<ProcessableMajorObject> Parts { get { return new ProcessableMajorObject[0]; } }
    }

    public class ModelComponentCollection<T> : System.Collections.ObjectModel.Collection<T> where T : ModelComponent, new()
    {
        internal readonly ModelComponent parent;
        internal ModelComponentCollection(ModelComponent parent) { this.parent = parent; }
        public T Find(string key) { return Items.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase)); }
        internal bool Contains(string key) { return Find(key) != null; }
        public new T Add(T item) { base.Add(item); return item; }
        protected override void InsertItem(int index, T item)
        {
            if (item.Key != null && Contains(item.Key)) throw new ArgumentException("The collection already has an item with the key '" + item.Key + "'.");
            base.InsertItem(index, item); item.parent = parent; item.owner = this;
        }
        protected override void RemoveItem(int index) { Items[index].parent = null; Items[index].owner = null; base.RemoveItem(index); }
        protected override void ClearItems() { foreach (T o in Items) { o.parent = null; o.owner = null; } base.ClearItems(); }
    }

    public class NamedComponentCollection<T> : ModelComponentCollection<T> where T : NamedComponent, new()
    {
        internal NamedComponentCollection(ModelComponent parent) : base(parent) { }
        public T FindByName(string name) { return Items.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public T GetByName(string name)
        {
            T o = FindByName(name);
            if (o == null) throw new AmoException("Cannot find the " + typeof(T).Name + " with the name '" + name + "'.");
            return o;
        }
        string GetNewID(string name) { string id = name; for (int i = 1; Contains(id); i++) id = name + " " + i; return id; }
        public T Add(string name) { T o = new T(); o.Name = name; o.ID = GetNewID(name); return Add(o); }
    }

    public class PermissionCollection<T> : NamedComponentCollection<T> where T : Permission, new()
    {
        internal PermissionCollection(ModelComponent parent) : base(parent) { }
        public new T Add(string roleId) { T p = base.Add(roleId); p.RoleID = roleId; return p; }
        public T FindByRole(string roleId) { return Items.FirstOrDefault(p => p.RoleID == roleId); }
    }

    public class DatabaseCollection : NamedComponentCollection<Database> { internal DatabaseCollection(ModelComponent p) : base(p) { } }
    public class CubeCollection : NamedComponentCollection<Cube> { internal CubeCollection(ModelComponent p) : base(p) { } }
    public class DimensionCollection : NamedComponentCollection<Dimension> { internal DimensionCollection(ModelComponent p) : base(p) { } }
    public class CubeDimensionCollection : NamedComponentCollection<CubeDimension> { internal CubeDimensionCollection(ModelComponent p) : base(p) { } }
    public class MeasureGroupCollection : NamedComponentCollection<MeasureGroup> { internal MeasureGroupCollection(ModelComponent p) : base(p) { } }
    public class PartitionCollection : NamedComponentCollection<Partition> { internal PartitionCollection(ModelComponent p) : base(p) { } }
    public class DataSourceCollection : NamedComponentCollection<DataSource> { internal DataSourceCollection(ModelComponent p) : base(p) { } }
    public class DatabasePermissionCollection : PermissionCollection<DatabasePermission> { internal DatabasePermissionCollection(ModelComponent p) : base(p) { } }
    public class CubePermissionCollection : PermissionCollection<CubePermission> { internal CubePermissionCollection(ModelComponent p) : base(p) { } }
    public class DimensionPermissionCollection : PermissionCollection<DimensionPermission> { internal DimensionPermissionCollection(ModelComponent p) : base(p) { } }
    public class DataSourcePermissionCollection : PermissionCollection<DataSourcePermission> { internal DataSourcePermissionCollection(ModelComponent p) : base(p) { } }

    public class RoleCollection : NamedComponentCollection<Role>
    {
        internal RoleCollection(ModelComponent p) : base(p) { }
        /// <summary>Removes the role and the database's permissions that name it.</summary>
        public new void Remove(Role item)
        {
            Database db = item.OwnerDb;
            base.Remove(item);
            if (db == null) return;
            IEnumerable<IEnumerable<Permission>> lists = new IEnumerable<Permission>[] { db.DatabasePermissions }
                .Concat(db.Cubes.Select(c => (IEnumerable<Permission>)c.CubePermissions))
                .Concat(db.Dimensions.Select(d => (IEnumerable<Permission>)d.DimensionPermissions))
                .Concat(db.DataSources.Select(d => (IEnumerable<Permission>)d.DataSourcePermissions));
            foreach (Permission p in lists.SelectMany(l => l).Where(p => p.RoleID == item.ID).ToList()) p.owner.Remove(p);
        }
    }

    public class Server : NamedComponent
    {
        public Server() { Databases = new DatabaseCollection(this); SessionTrace = new SessionTrace(); }
        public DatabaseCollection Databases { get; private set; }
        public SessionTrace SessionTrace { get; private set; }
        public bool Connected { get; private set; }
        public string SessionID { get; private set; }
        internal string folder;
        internal int spid = new Random().Next(1000, 9999);

        internal static string Root
        {
            get
            {
                string r = Environment.GetEnvironmentVariable("ANALYSIS_SERVICES_ROOT");
                return string.IsNullOrEmpty(r) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnalysisServices") : r;
            }
        }

        internal static string Value(string connectionString, params string[] keys)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0 && keys.Any(k => string.Equals(part.Substring(0, i).Trim(), k, StringComparison.OrdinalIgnoreCase))) return part.Substring(i + 1).Trim().Trim('"');
            }
            return null;
        }

        /// <summary>The folder of the server that the connection string's Data Source names.</summary>
        internal static string Folder(string connectionString, out string name)
        {
            name = connectionString.Contains("=") ? Value(connectionString, "Data Source", "DataSource", "Server") : connectionString.Trim();
            string folder = string.IsNullOrEmpty(name) ? null : Path.Combine(Root, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' || c == ':' ? '_' : c)));
            if (folder == null || !Directory.Exists(folder))
                throw new ConnectionException("A connection cannot be made. Ensure that the server '" + name + "' is running (no folder " + folder + ").");
            return folder;
        }

        internal static Database Load(string file)
        {
            Database db = (Database)Store.Read(XElement.Load(file), typeof(Database));
            db.path = file;
            return db;
        }

        public void Connect(string connectionString)
        {
            string name;
            folder = Folder(connectionString, out name);
            Name = ID = name;
            Databases.Clear();
            foreach (string f in Directory.GetFiles(folder, "*.xml").OrderBy(f => f)) { Databases.Add(Load(f)); }
            SessionID = Guid.NewGuid().ToString().ToUpperInvariant();
            Connected = true;
        }

        public void Disconnect() { Connected = false; SessionTrace.Stop(); }

        /// <summary>Runs an XMLA command (Batch, Parallel, Process, ClearCache, Alter); errors come back in the results.</summary>
        public XmlaResultCollection Execute(string command) { return Xmla.Execute(this, command); }
    }

    public class Database : ProcessableMajorObject
    {
        public Database()
        {
            DataSources = new DataSourceCollection(this); Dimensions = new DimensionCollection(this); Cubes = new CubeCollection(this);
            Roles = new RoleCollection(this); DatabasePermissions = new DatabasePermissionCollection(this);
        }
        public DataSourceCollection DataSources { get; private set; }
        public DimensionCollection Dimensions { get; private set; }
        public CubeCollection Cubes { get; private set; }
        public RoleCollection Roles { get; private set; }
        public DatabasePermissionCollection DatabasePermissions { get; private set; }
        internal Server server { get { return parent as Server; } }
        internal string path;
        internal override Database OwnerDb { get { return this; } }
        internal override IEnumerable<ProcessableMajorObject> Parts { get { return Dimensions.Cast<ProcessableMajorObject>().Concat(Cubes); } }
        internal void Save()
        {
            if (path == null) path = Path.Combine(server.folder, ID + ".xml");
            Store.Write(this).Save(path);
        }
    }

    public class DataSource : NamedComponent
    {
        public DataSource() { DataSourcePermissions = new DataSourcePermissionCollection(this); }
        public string ConnectionString { get; set; }
        public DataSourcePermissionCollection DataSourcePermissions { get; private set; }
    }

    public class Dimension : ProcessableMajorObject
    {
        public Dimension() { DimensionPermissions = new DimensionPermissionCollection(this); }
        public DimensionPermissionCollection DimensionPermissions { get; private set; }
    }


    public class Cube : ProcessableMajorObject
    {
        public Cube() { Dimensions = new CubeDimensionCollection(this); MeasureGroups = new MeasureGroupCollection(this); CubePermissions = new CubePermissionCollection(this); }
        public CubeDimensionCollection Dimensions { get; private set; }
        public MeasureGroupCollection MeasureGroups { get; private set; }
        public CubePermissionCollection CubePermissions { get; private set; }
        internal override IEnumerable<ProcessableMajorObject> Parts { get { return MeasureGroups; } }
    }

    public class CubeDimension : NamedComponent
    {
        public string DimensionID { get; set; }
        public Dimension Dimension { get { Database db = OwnerDb; return db == null ? null : db.Dimensions.Find(DimensionID); } }
    }

    public class MeasureGroup : ProcessableMajorObject
    {
        public MeasureGroup() { Partitions = new PartitionCollection(this); }
        public PartitionCollection Partitions { get; private set; }
        internal override IEnumerable<ProcessableMajorObject> Parts { get { return Partitions; } }
    }


    public class Partition : ProcessableMajorObject
    {
        public TabularBinding Source { get; set; }
        public string Slice { get; set; }
        public string StorageLocation { get; set; }
        public string AggregationDesignID { get; set; }
        /// <summary>A detached, unprocessed copy (same ID, name, binding and settings).</summary>
        public Partition Clone() { Partition p = (Partition)Store.Read(Store.Write(this), typeof(Partition)); p.State = AnalysisState.Unprocessed; return p; }
    }

    public abstract class TabularBinding { }

    public class QueryBinding : TabularBinding
    {
        public QueryBinding() { }
        public QueryBinding(string dataSourceId, string queryDefinition) { DataSourceID = dataSourceId; QueryDefinition = queryDefinition; }
        public string DataSourceID { get; set; }
        public string QueryDefinition { get; set; }
    }

    public class Role : NamedComponent
    {
        public RoleMemberCollection Members { get; private set; } = new RoleMemberCollection();
    }

    public class RoleMemberCollection : List<RoleMember> { }

    public class RoleMember
    {
        public RoleMember() { }
        public RoleMember(string name) { Name = name; }
        public string Name { get; set; }
    }

    public abstract class Permission : NamedComponent
    {
        public string RoleID { get; set; }
        public Role Role { get { Database db = OwnerDb; return db == null ? null : db.Roles.Find(RoleID); } }
        public ReadDefinitionAccess ReadDefinition { get; set; }
        public ReadAccess Read { get; set; }
        public bool Process { get; set; }
    }

    public class DatabasePermission : Permission { public bool Administer { get; set; } }
    public class DataSourcePermission : Permission { }
    public class CubePermission : Permission { public WriteAccess Write { get; set; } }

    public class DimensionPermission : Permission
    {
        public DimensionPermission() { AttributePermissions = new AttributePermissionCollection(this); }
        public AttributePermissionCollection AttributePermissions { get; private set; }
    }

    public class AttributePermission : ModelComponent
    {
        public string AttributeID { get; set; }
        public string AllowedSet { get; set; }
        public string DeniedSet { get; set; }
        public string VisualTotals { get; set; }
        internal override string Key { get { return AttributeID; } }
    }

    public class AttributePermissionCollection : ModelComponentCollection<AttributePermission>
    {
        internal AttributePermissionCollection(ModelComponent p) : base(p) { }
        public AttributePermission Add(string attributeId) { return Add(new AttributePermission { AttributeID = attributeId }); }
    }

    public delegate void TraceEventHandler(object sender, TraceEventArgs e);

    /// <summary>The session's trace: OnEvent gets the events of the commands this session runs while it is started.</summary>
    public class SessionTrace
    {
        public event TraceEventHandler OnEvent;
        bool started;
        public void Start() { started = true; }
        public void Stop() { started = false; }
        internal void Raise(TraceEventArgs e) { if (started && OnEvent != null) OnEvent(this, e); }
    }

    public class TraceEventArgs : EventArgs
    {
        public TraceEventClass EventClass { get; internal set; }
        public TraceEventSubclass EventSubclass { get; internal set; }
        public string Spid { get; internal set; }
        public string SessionID { get; internal set; }
        public string ClientProcessID { get; internal set; }
        public TraceEventSuccess Success { get; internal set; }
        public DateTime StartTime { get; internal set; }
        public DateTime EndTime { get; internal set; }
        public long Duration { get; internal set; }
        public string ObjectID { get; internal set; }
        public string ObjectName { get; internal set; }
        public string ObjectPath { get; internal set; }
        public Type ObjectType { get; internal set; }
        public string TextData { get; internal set; }
    }

    public class XmlaMessage { public string Description { get; internal set; } }
    public class XmlaError : XmlaMessage { }
    public class XmlaMessageCollection : List<XmlaMessage> { }
    public class XmlaResult { public XmlaMessageCollection Messages { get; private set; } = new XmlaMessageCollection(); }
    public class XmlaResultCollection : List<XmlaResult>
    {
        public bool ContainsErrors { get { return this.Any(r => r.Messages.OfType<XmlaError>().Any()); } }
    }

    public class AmoException : Exception { public AmoException(string message) : base(message) { } }
    public class ConnectionException : AmoException { public ConnectionException(string message) : base(message) { } }

    /// <summary>The XMLA commands the stand-in runs.</summary>
    internal static class Xmla
    {
        internal const string Ns = "http://schemas.microsoft.com/analysisservices/2003/engine";

        internal static XmlaResultCollection Execute(Server srv, string command)
        {
            var results = new XmlaResultCollection();
            var result = new XmlaResult();
            results.Add(result);
            var touched = new HashSet<Database>();
            try
            {
                foreach (XElement c in Commands(XElement.Parse(command)))
                {
                    string verb = c.Name.LocalName;
                    // In this stub a ClearCache only has its Object resolved and then does
                    // nothing, because no cache is kept. An Alter's ObjectDefinition is never read
                    // either: the database is only saved as it stands, whereas the real server
                    // replaces the object's definition with it.
                    ProcessableMajorObject o = Resolve(srv, c.Elements().FirstOrDefault(x => x.Name.LocalName == "Object"));
                    if (verb == "Process")
                    {
                        string t = (string)c.Elements().FirstOrDefault(x => x.Name.LocalName == "Type");
                        ProcessType type = t == null ? ProcessType.ProcessDefault : (ProcessType)Enum.Parse(typeof(ProcessType), t, true);
                        Process(srv, o, type, result);
                        touched.Add(o.OwnerDb);
                    }
                    else if (verb == "Alter") touched.Add(o.OwnerDb);
                    else if (verb != "ClearCache") throw new AmoException("The '" + verb + "' command is not supported by this server.");
                }
            }
            catch (Exception e) when (e is AmoException || e is XmlException || e is ArgumentException)
            {
                result.Messages.Add(new XmlaError { Description = e.Message });
            }
            foreach (Database db in touched) db.Save();
            return results;
        }

        static IEnumerable<XElement> Commands(XElement e)
        {
            return e.Name.LocalName == "Batch" || e.Name.LocalName == "Parallel" ? e.Elements().SelectMany(Commands) : new[] { e };
        }

        static ProcessableMajorObject Resolve(Server srv, XElement obj)
        {
            if (obj == null) throw new AmoException("The command has no Object element.");
            Func<string, string> id = n => (string)obj.Elements().FirstOrDefault(x => x.Name.LocalName == n);
            ProcessableMajorObject o = Need(srv.Databases.Find(id("DatabaseID")), "database", id("DatabaseID"));
            Database db = (Database)o;
            if (id("DimensionID") != null) return Need(db.Dimensions.Find(id("DimensionID")), "dimension", id("DimensionID"));
            if (id("CubeID") == null) return o;
            Cube cube = Need(db.Cubes.Find(id("CubeID")), "cube", id("CubeID"));
            if (id("MeasureGroupID") == null) return cube;
            MeasureGroup mg = Need(cube.MeasureGroups.Find(id("MeasureGroupID")), "measure group", id("MeasureGroupID"));
            if (id("PartitionID") == null) return mg;
            return Need(mg.Partitions.Find(id("PartitionID")), "partition", id("PartitionID"));
        }

        static T Need<T>(T o, string what, string id) where T : class
        {
            if (o == null) throw new AmoException("The " + what + " with the ID of '" + id + "' does not exist on the server.");
            return o;
        }

        /// <summary>Processes the object and its parts, raising a Begin and an End trace event for each.</summary>
        static bool Process(Server srv, ProcessableMajorObject o, ProcessType type, XmlaResult result)
        {
            string path = srv.Name;
            var chain = new List<ProcessableMajorObject>();
            for (ModelComponent c = o; c is ProcessableMajorObject; c = c.parent) chain.Insert(0, (ProcessableMajorObject)c);
            path += string.Concat(chain.Select(c => "." + c.ID));
            DateTime start = DateTime.Now;
            Func<TraceEventClass, TraceEventArgs> ev = cls => new TraceEventArgs
            {
                EventClass = cls, EventSubclass = TraceEventSubclass.Process, Spid = srv.spid.ToString(), SessionID = srv.SessionID,
                ClientProcessID = System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), StartTime = start, ObjectID = o.ID, ObjectName = o.Name,
                ObjectPath = path, ObjectType = o.GetType(),
                TextData = (cls == TraceEventClass.ProgressReportBegin ? "Started processing the '" : "Finished processing the '") + o.Name + "' " + o.GetType().Name.ToLower() + "."
            };
            // Only one ProgressReportBegin and ProgressReportEnd pair is raised per object here;
            // the real server's processing trace also carries other event classes, such as
            // ProgressReportCurrent.
            srv.SessionTrace.Raise(ev(TraceEventClass.ProgressReportBegin));
            bool ok = true;
            Partition p = o as Partition;
            QueryBinding qb = p == null ? null : p.Source as QueryBinding;
            // In this stub only the existence of the named DataSource object is checked; the real
            // server connects to the source and runs the binding's query, so a bad connection
            // string or query fails there but not here.
            if (qb != null && type != ProcessType.ProcessClear && o.OwnerDb.DataSources.Find(qb.DataSourceID) == null)
            {
                ok = false;
                result.Messages.Add(new XmlaError { Description = "The '" + qb.DataSourceID + "' data source of the '" + p.Name + "' partition does not exist." });
            }
            foreach (ProcessableMajorObject part in o.Parts.ToList()) ok &= Process(srv, part, type, result);
            if (ok)
            {
                // No data is read in this stub. ProcessClear marks the object Unprocessed and
                // every other type, ProcessUpdate and ProcessAdd included, marks it Processed, but
                // only when it and all its parts passed.
                o.State = type == ProcessType.ProcessClear ? AnalysisState.Unprocessed : AnalysisState.Processed;
            }
            TraceEventArgs end = ev(TraceEventClass.ProgressReportEnd);
            end.EndTime = DateTime.Now;
            end.Duration = (long)(end.EndTime - start).TotalMilliseconds;
            end.Success = ok ? TraceEventSuccess.Success : TraceEventSuccess.Failure;
            srv.SessionTrace.Raise(end);
            return ok;
        }
    }

    /// <summary>Reads and writes the model as XML: settable simple properties are attributes, collections and bindings child elements.</summary>
    internal static class Store
    {
        static bool Simple(Type t) { return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(decimal); }

        static IEnumerable<PropertyInfo> Props(Type t)
        {
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0
                && (Simple(p.PropertyType) ? p.CanWrite : typeof(IList).IsAssignableFrom(p.PropertyType) || (p.CanWrite && p.PropertyType.IsClass)))
                .OrderBy(p => p.DeclaringType == typeof(NamedComponent) ? 0 : 1);
        }

        internal static XElement Write(object o)
        {
            var e = new XElement(o.GetType().Name);
            foreach (PropertyInfo p in Props(o.GetType()))
            {
                object v = p.GetValue(o, null);
                if (v == null || (p.PropertyType.IsValueType && v.Equals(Activator.CreateInstance(p.PropertyType)))) continue;
                if (Simple(p.PropertyType))
                    e.SetAttributeValue(p.Name, v is DateTime ? XmlConvert.ToString((DateTime)v, XmlDateTimeSerializationMode.RoundtripKind) : Convert.ToString(v, CultureInfo.InvariantCulture));
                else if (v is IList) { if (((IList)v).Count > 0) e.Add(new XElement(p.Name, ((IList)v).Cast<object>().Select(Write))); }
                else e.Add(new XElement(p.Name, Write(v)));
            }
            ModelComponent m = o as ModelComponent;
            if (m != null) e.Add(m.extra.Select(x => new XElement(x)));
            return e;
        }

        internal static object Read(XElement e, Type t)
        {
            object o = Activator.CreateInstance(t);
            var known = new HashSet<XElement>();
            foreach (PropertyInfo p in Props(t))
            {
                if (Simple(p.PropertyType))
                {
                    XAttribute a = e.Attribute(p.Name);
                    if (a == null) continue;
                    Type pt = p.PropertyType;
                    p.SetValue(o, pt.IsEnum ? Enum.Parse(pt, a.Value, true) : pt == typeof(DateTime) ? XmlConvert.ToDateTime(a.Value, XmlDateTimeSerializationMode.RoundtripKind)
                        : Convert.ChangeType(a.Value, pt, CultureInfo.InvariantCulture), null);
                    continue;
                }
                XElement c = e.Element(p.Name);
                if (c == null) continue;
                known.Add(c);
                object v = p.GetValue(o, null);
                foreach (XElement item in c.Elements())
                {
                    Type it = typeof(Store).Assembly.GetType("Microsoft.AnalysisServices." + item.Name.LocalName);
                    if (it == null || it.IsAbstract) throw new FormatException("Unknown element <" + item.Name.LocalName + "> in <" + c.Name.LocalName + ">.");
                    if (v is IList) ((IList)v).Add(Read(item, it));
                    else p.SetValue(o, Read(item, it), null);
                }
            }
            ModelComponent m = o as ModelComponent;
            if (m != null) m.extra.AddRange(e.Elements().Where(x => !known.Contains(x)));
            return o;
        }
    }
}
