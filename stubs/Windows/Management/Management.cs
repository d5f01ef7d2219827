// Stand-in for System.Management (WMI), which Mono does not implement: the searcher, collection,
// object, class, path, scope and query types with the members the K2 tools call. Queries are the
// WQL forms the code uses (SELECT ... FROM Class [WHERE Property = value]); instances come from
// WmiClasses, which answers each class from this Linux machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public enum CimType
    {
        None = 0, SInt16 = 2, SInt32 = 3, Real32 = 4, Real64 = 5, String = 8, Boolean = 11, Object = 13,
        SInt8 = 16, UInt8 = 17, UInt16 = 18, UInt32 = 19, SInt64 = 20, UInt64 = 21, DateTime = 101, Char16 = 103
    }

    public class QualifierData
    {
        public string Name { get; internal set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        public string Name { get; private set; }
        public object Value { get; private set; }
        /// <summary>
        /// Always gives no qualifiers, unlike WMI, which returns the qualifiers declared on the
        /// property.
        /// </summary>
        public QualifierData[] Qualifiers { get { return new QualifierData[0]; } }

        /// <summary>
        /// Taken from the value's runtime type, so a null value gives None and an unlisted type
        /// such as double gives String, unlike WMI, which reports the declared CIM type.
        /// </summary>
        public CimType Type
        {
            get
            {
                Type t = Value == null ? null : Value.GetType().IsArray ? Value.GetType().GetElementType() : Value.GetType();
                if (t == null) return CimType.None;
                if (typeof(ManagementBaseObject).IsAssignableFrom(t)) return CimType.Object;
                switch (System.Type.GetTypeCode(t))
                {
                    case TypeCode.Boolean: return CimType.Boolean;
                    case TypeCode.UInt16: return CimType.UInt16;
                    case TypeCode.UInt32: return CimType.UInt32;
                    case TypeCode.UInt64: return CimType.UInt64;
                    case TypeCode.Int32: return CimType.SInt32;
                    case TypeCode.Int64: return CimType.SInt64;
                    default: return CimType.String;
                }
            }
        }
    }

    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null) { }

        /// <summary>
        /// The options are ignored and nothing connects, unlike WMI, where they carry the
        /// connection's credentials.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }

        public string QueryString { get; set; }
    }

    /// <summary>
    /// A WMI object path: [\\server\namespace:]Class[.Key=value | =@].
    /// </summary>
    public class ManagementPath
    {
        private readonly string path;

        public ManagementPath(string path) { this.path = path ?? ""; }

        public string Path { get { return path; } }

        public string ClassName { get { return Parse().Groups[1].Value; } }

        internal string KeyValue
        {
            get
            {
                Match m = Parse();
                string quoted = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : null;
                return quoted != null ? Regex.Replace(quoted, @"\\(.)", "$1") : m.Groups[5].Success ? m.Groups[5].Value : null;
            }
        }

        private Match Parse()
        {
            string p = path.StartsWith(@"\\") || path.StartsWith("root", StringComparison.OrdinalIgnoreCase) ? path.Substring(path.IndexOf(':') + 1) : path;
            return Regex.Match(p, @"^(\w+)(?:\.(\w+)=(?:""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)'|([^""']+))|=@)?$");
        }

        public override string ToString() { return path; }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName] { get { return GetPropertyValue(propertyName); } }

        internal virtual void Load() { }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            Load();
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value;
        }

        public IEnumerable<PropertyData> Properties
        {
            get { Load(); return properties.Where(p => !p.Key.StartsWith("__")).Select(p => new PropertyData(p.Key, p.Value)).ToList(); }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string path) : this(new ManagementPath(path)) { }

        public ManagementObject(ManagementPath path) : base(null) { Path = path; }

        internal ManagementObject(ManagementPath path, Dictionary<string, object> properties) : base(properties) { Path = path; }

        public ManagementPath Path { get; private set; }

        /// <summary>
        /// Reads the instance the path names again, so its figures are current.
        /// </summary>
        public void Get()
        {
            string key = Path.KeyValue;
            // A path with no key takes the class's first instance, unlike WMI, where such a path
            // names the class itself.
            properties = WmiClasses.Instances(Path.ClassName).FirstOrDefault(i => key == null || string.Equals(WmiClasses.KeyOf(i), key, StringComparison.OrdinalIgnoreCase));
            if (properties == null)
                throw new ManagementException("Not found");
        }

        internal override void Load()
        {
            if (properties == null)
                Get();
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            Get();
            return WmiClasses.InvokeMethod(Path.ClassName, properties, methodName, args);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Path.ClassName, null, null);
        }
    }

    /// <summary>
    /// The result of a query; like WMI it is read when enumerated, so an invalid class throws then.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly string className, whereProperty, whereValue;

        internal ManagementObjectCollection(string className, string whereProperty, string whereValue)
        {
            this.className = className;
            this.whereProperty = whereProperty;
            this.whereValue = whereValue;
        }

        private List<ManagementObject> Read()
        {
            return WmiClasses.Instances(className)
                .Where(i => whereProperty == null || (i.ContainsKey(whereProperty) && string.Equals(Convert.ToString(i[whereProperty], CultureInfo.InvariantCulture), whereValue, StringComparison.OrdinalIgnoreCase)))
                .Select(i => new ManagementObject(WmiClasses.PathOf(className, i), i)).ToList();
        }

        public int Count { get { return Read().Count; } }

        public IEnumerator GetEnumerator() { return Read().GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""|(\S+)))?\s*$", RegexOptions.IgnoreCase);

        public ManagementObjectSearcher(string query) : this(null, new ObjectQuery(query)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        /// <summary>
        /// Only SELECT with at most one equality WHERE is understood, and other WQL throws here,
        /// unlike WMI, which fails on enumeration; the selected columns and Scope are ignored, so
        /// all properties of local instances come back.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(Query.QueryString);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            string value = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value;
            return new ManagementObjectCollection(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, Regex.Replace(value, @"\\(.)", "$1"));
        }
    }
}
