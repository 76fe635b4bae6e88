// Stand-in for the platform's data-entity model (host): typed property bags that bills, logs and
// workflow records are stored in. Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Kingdee.BOS.Orm.DataEntity
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class DataEntityTypeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class SimplePropertyAttribute : Attribute
    {
        public SimplePropertyAttribute(bool isPrimaryKey = false) { IsPrimaryKey = isPrimaryKey; }
        public bool IsPrimaryKey { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ComplexPropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class CollectionPropertyAttribute : Attribute { }

    public class DynamicProperty
    {
        public string Name { get; internal set; }
        public int Ordinal { get; internal set; }
        public Type PropertyType { get; internal set; }
        /// <summary>The row type of a collection property, or the type of a complex property.</summary>
        public DynamicObjectType ItemType { get; internal set; }
        public bool IsCollection { get; internal set; }

        public object GetValue(DynamicObject obj) { return obj[Name]; }
        public void SetValue(DynamicObject obj, object value) { obj[Name] = value; }
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        protected override string GetKeyForItem(DynamicProperty item) { return item.Name; }
        public bool ContainsKey(string name) { return Contains(name); }
    }

    /// <summary>The shape of a DynamicObject: its named properties in order.</summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; }
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
        /// <summary>An open type takes any property name that is written; a bill's type does not.</summary>
        public bool IsOpen { get; set; }

        public DynamicProperty RegisterSimpleProperty(string name, Type type)
        {
            return Register(new DynamicProperty { Name = name, PropertyType = type });
        }

        public DynamicProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            return Register(new DynamicProperty { Name = name, PropertyType = typeof(DynamicObjectCollection), ItemType = itemType, IsCollection = true });
        }

        private DynamicProperty Register(DynamicProperty property)
        {
            // Records of one open type are written from several threads; the type grows under a lock.
            lock (Properties)
            {
                if (Properties.Contains(property.Name)) return Properties[property.Name];
                property.Ordinal = Properties.Count;
                Properties.Add(property);
            }
            return property;
        }

        public object CreateInstance() { return new DynamicObject(this); }

        internal bool Has(string name)
        {
            lock (Properties) return Properties.Contains(name);
        }

        internal DynamicProperty[] Snapshot()
        {
            lock (Properties) return Properties.ToArray();
        }

        /// <summary>An open type, for records whose columns are named by the code that writes them.</summary>
        public static DynamicObjectType Open(string name) { return new DynamicObjectType(name) { IsOpen = true }; }
    }

    /// <summary>A typed property bag; its properties can also be read as dynamic members (obj.Id).</summary>
    [Serializable]
    [Newtonsoft.Json.JsonObject]
    public class DynamicObject : System.Dynamic.DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (var p in type.Snapshot())
            {
                if (p.IsCollection) _values[p.Name] = new DynamicObjectCollection(p.ItemType, this);
            }
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object this[string name]
        {
            get
            {
                object value;
                if (_values.TryGetValue(name, out value)) return value;
                if (DynamicObjectType.IsOpen || DynamicObjectType.Has(name)) return null;
                throw new ArgumentException("Property " + name + " is not a member of " + DynamicObjectType.Name);
            }
            set
            {
                if (!DynamicObjectType.Has(name))
                {
                    if (!DynamicObjectType.IsOpen)
                        throw new ArgumentException("Property " + name + " is not a member of " + DynamicObjectType.Name);
                    DynamicObjectType.RegisterSimpleProperty(name, value != null ? value.GetType() : typeof(object));
                }
                _values[name] = value;
            }
        }

        public bool Contains(string name) { return DynamicObjectType.Has(name); }

        public override bool TryGetMember(System.Dynamic.GetMemberBinder binder, out object result)
        {
            result = Contains(binder.Name) || DynamicObjectType.IsOpen ? this[binder.Name] : null;
            return Contains(binder.Name) || DynamicObjectType.IsOpen;
        }

        public object this[int ordinal]
        {
            get { return this[DynamicObjectType.Properties[ordinal].Name]; }
            set { this[DynamicObjectType.Properties[ordinal].Name] = value; }
        }

        public override string ToString()
        {
            return DynamicObjectType.Name + " {" + string.Join(", ", _values.Where(v => !(v.Value is DynamicObjectCollection)).Select(v => v.Key + "=" + v.Value)) + "}";
        }
    }

    [Serializable]
    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType type, DynamicObject parent = null) { DynamicCollectionItemPropertyType = type; Parent = parent; }
        public DynamicObjectType DynamicCollectionItemPropertyType { get; }
        public DynamicObject Parent { get; }
    }

    public static class DynamicObjectUtils
    {
        public static bool Contains(DynamicObject obj, string propertyName) { return obj.DynamicObjectType.Has(propertyName); }
    }

    /// <summary>A record class whose values live in an open DynamicObject (DataEntity).</summary>
    [Serializable]
    public abstract class DataEntityBase
    {
        protected DataEntityBase(DynamicObject dataEntity) { DataEntity = dataEntity; }
        public DynamicObject DataEntity { get; }

        protected T Get<T>(string name)
        {
            object v = DataEntity[name];
            return v == null ? default(T) : (T)v;
        }

        protected void Set(string name, object value) { DataEntity[name] = value; }
    }
}
