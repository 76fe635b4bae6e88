// Stand-in for the platform's form metadata (host): forms, entities, fields, status items, and
// the bill row that actions read. Not the product's code; only what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public partial class Form
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        /// <summary>The key of the primary-key field; its property on the bill is "Id".</summary>
        public string PkFieldName { get; set; } = "FID";
        public string FormServiceName { get; set; }
        public List<FormOperation> FormOperations { get; } = new List<FormOperation>();
    }

    /// <summary>An operation of a form; the stand-in runs it as a change of the bill's status.</summary>
    public class FormOperation
    {
        public string Operation { get; set; }
        public LocaleValue OperationName { get; set; }
        /// <summary>The statuses the bill may have before the operation.</summary>
        public string[] FromStatus { get; set; } = new string[0];
        public string ToStatus { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public enum EntityType { EntityType_MainEntity, EntityType_SubHeadEntity, EntityType_EntryEntity }

    public partial class Entity
    {
        public string Key { get; set; }
        public EntityType EntityType { get; set; }
        /// <summary>The property of the bill that holds this entity's rows (none for the head).</summary>
        public DynamicProperty DynamicProperty { get; internal set; }
        public bool IsHead { get { return EntityType == EntityType.EntityType_MainEntity; } }
    }

    public class HeadEntity : Entity
    {
        public HeadEntity() { Key = "FBillHead"; EntityType = EntityType.EntityType_MainEntity; }
    }

    public class SubHeadEntity : Entity
    {
        public SubHeadEntity() { EntityType = EntityType.EntityType_SubHeadEntity; }
    }

    public class EntryEntity : Entity
    {
        public EntryEntity() { EntityType = EntityType.EntityType_EntryEntity; }
    }
}

namespace Kingdee.BOS.Core.Metadata.StatusElement
{
    public class StatusItem
    {
        public StatusItem(string value, string name) { StatusValue = value; StatusName = new LocaleValue(name); }
        public string StatusValue { get; set; }
        public LocaleValue StatusName { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class LookUpObject
    {
        public string FormId { get; set; }
    }

    public class Field
    {
        public Field(string key, string propertyName = null) { Key = key; PropertyName = propertyName ?? key; }
        public string Key { get; }
        public string PropertyName { get; }
        public LocaleValue Name { get; set; }
        public Entity Entity { get; internal set; }
        public string EntityKey { get { return Entity?.Key; } }
        public DynamicProperty DynamicProperty { get; internal set; }
        /// <summary>A required field: approving or submitting checks that it is filled.</summary>
        public bool MustInput { get; set; }
        public virtual Type ValueType { get { return typeof(object); } }
    }

    /// <summary>A reference to a record of another form; its value is that record.</summary>
    public class BaseDataField : Field
    {
        public BaseDataField(string key, string lookUpFormId, string propertyName = null) : base(key, propertyName)
        {
            LookUpObject = new LookUpObject { FormId = lookUpFormId };
        }

        public LookUpObject LookUpObject { get; }
        public override Type ValueType { get { return typeof(DynamicObject); } }
    }

    /// <summary>References to several records: rows that hold PropertyName and PropertyName_Id.</summary>
    public class MulBaseDataField : BaseDataField
    {
        public MulBaseDataField(string key, string lookUpFormId, string propertyName = null) : base(key, lookUpFormId, propertyName) { }
        public override Type ValueType { get { return typeof(DynamicObjectCollection); } }
    }

    /// <summary>Shows a property (SourceField) of the record that a base-data field (ControlField) references.</summary>
    public class BasePropertyField : Field
    {
        public BasePropertyField(string key, Field controlField, Field sourceField, string propertyName = null) : base(key, propertyName)
        {
            ControlField = controlField;
            SourceField = sourceField;
        }

        public Field ControlField { get; }
        public Field SourceField { get; }
    }

    public class BillStatusField : Field
    {
        public BillStatusField(string key, string propertyName = null) : base(key, propertyName) { }
        public List<StatusItem> StatusItems { get; } = new List<StatusItem>();
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public abstract class AbstractMetadata
    {
        public string Id { get; set; }
    }

    public class FormMetadata : AbstractMetadata
    {
        public FormMetadata(BusinessInfo businessInfo) { Id = businessInfo.GetForm().Id; BusinessInfo = businessInfo; }
        public BusinessInfo BusinessInfo { get; }
    }

    /// <summary>A form's entities and fields, and the DynamicObject type of its bills.</summary>
    public partial class BusinessInfo
    {
        private readonly FormElement.Form _form;
        private readonly List<Field> _fields = new List<Field>();
        private DynamicObjectType _type;

        public BusinessInfo(string formId, string name)
        {
            _form = new FormElement.Form { Id = formId, Name = new LocaleValue(name) };
            Entrys.Add(new HeadEntity());
        }

        public List<Entity> Entrys { get; } = new List<Entity>();
        public string BillNoFieldKey { get; set; }

        public FormElement.Form GetForm() { return _form; }

        public Field GetField(string key)
        {
            return _fields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public List<Field> GetFields() { return _fields; }

        public BillStatusField GetBillStatusField() { return _fields.OfType<BillStatusField>().FirstOrDefault(); }

        public Field GetBillNoField() { return BillNoFieldKey == null ? null : GetField(BillNoFieldKey); }

        /// <summary>Adds a field to the head, or to the named entity.</summary>
        public T AddField<T>(T field, string entityKey = null) where T : Field
        {
            field.Entity = entityKey == null ? Entrys[0] : Entrys.First(e => e.Key == entityKey);
            _fields.Add(field);
            _type = null;
            return field;
        }

        public Entity AddEntity(Entity entity)
        {
            Entrys.Add(entity);
            _type = null;
            return entity;
        }

        /// <summary>The type of the bill: Id, the head fields, and a collection per other entity.</summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            if (_type != null) return _type;
            var type = new DynamicObjectType(_form.Id);
            type.RegisterSimpleProperty("Id", typeof(string));
            foreach (var entity in Entrys.Where(e => !e.IsHead))
            {
                var rowType = new DynamicObjectType(entity.Key);
                rowType.RegisterSimpleProperty("Id", typeof(string));
                entity.DynamicProperty = type.RegisterCollectionProperty(entity.EntryName ?? entity.Key, rowType);
            }
            foreach (var field in _fields)
            {
                var owner = field.Entity.IsHead ? type : field.Entity.DynamicProperty.ItemType;
                field.DynamicProperty = owner.RegisterSimpleProperty(field.PropertyName, field.ValueType);
            }
            return _type = type;
        }

        /// <summary>The same form with only the named fields (and the key).</summary>
        public BusinessInfo GetSubBusinessInfo(List<string> keys)
        {
            var sub = new BusinessInfo(_form.Id, _form.Name.ToString()) { BillNoFieldKey = BillNoFieldKey };
            sub._form.PkFieldName = _form.PkFieldName;
            foreach (var entity in Entrys.Where(e => !e.IsHead)) sub.Entrys.Add(entity);
            foreach (var field in _fields.Where(f => keys.Contains(f.Key, StringComparer.OrdinalIgnoreCase)))
                sub._fields.Add(field);
            GetDynamicObjectType();
            var type = new DynamicObjectType(_form.Id);
            type.RegisterSimpleProperty("Id", typeof(string));
            foreach (var field in sub._fields.Where(f => f.Entity.IsHead))
                type.RegisterSimpleProperty(field.PropertyName, field.ValueType);
            sub._type = type;
            return sub;
        }
    }

    /// <summary>A bill as an action sees it: the loaded object and its form.</summary>
    public class BOSDynamicRow
    {
        public BOSDynamicRow(DynamicObject activeObject, string entryKey, BusinessInfo businessInfo)
        {
            ActiveObject = activeObject;
            EntryKey = entryKey;
            BusinessInfo = businessInfo;
        }

        public DynamicObject ActiveObject { get; }
        public string EntryKey { get; }
        public BusinessInfo BusinessInfo { get; }
    }
}

namespace Kingdee.BOS.Core.DependencyRules
{
    using Kingdee.BOS.Core.Metadata;

    /// <summary>Reads a value by a path such as "FDeptId.Id" or "FAmount.Id" from the bill.</summary>
    public static class CalcExprParser
    {
        public static object GetExpressionValue(BOSDynamicRow bill, BusinessInfo info, string entityKey, Context ctx, string key)
        {
            string[] parts = key.Split('.');
            var field = info.GetField(parts[0]);
            if (field == null) return null;
            object value;
            if (field.Entity.IsHead)
                value = field.DynamicProperty.GetValue(bill.ActiveObject);
            else
                value = new Kingdee.BOS.Util.LazyCollection<object, object>(
                    ((DynamicObjectCollection)field.Entity.DynamicProperty.GetValue(bill.ActiveObject))
                        .Select(row => field.DynamicProperty.GetValue(row)));
            for (int i = 1; i < parts.Length && value is DynamicObject obj; i++)
                value = obj[parts[i]];
            return value;
        }
    }
}

namespace Kingdee.BOS.Util
{
    /// <summary>Values read from the rows of an entity, one per row.</summary>
    public class LazyCollection<TKey, TValue> : IEnumerable
    {
        private readonly List<object> _items;
        public LazyCollection(IEnumerable<object> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }
}
