// Stand-in for the platform (host): convert rules with their field map and bill-type map, the push
// that builds a target bill from a source bill by its rule, bill types, organisations, and the
// form metadata these need. Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using ServiceFactory = Kingdee.BOS.Contracts.ServiceFactory;

namespace Kingdee.BOS
{
    /// <summary>The organisation a user works in.</summary>
    [Serializable]
    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Two users changed the same data at once.</summary>
    public class KDNetCtrlConflictException : Exception
    {
        public KDNetCtrlConflictException(string message) : base(message) { }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public partial class Form
    {
        public EnumPkFieldType PkFieldType { get; set; }
        /// <summary>100: a bill; 400: base data.</summary>
        public int ElementType { get; set; } = 100;
        /// <summary>The field of base data that names the organisation using it.</summary>
        public string UseOrgFieldKey { get; set; }
        public string SubsysId { get; set; }
        public int SupportPermissionControl { get; set; } = 1;
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public partial class Entity
    {
        /// <summary>The name of the bill's property that holds the rows (default: the key).</summary>
        public string EntryName { get; set; }
        /// <summary>The type of the entity's rows.</summary>
        public DynamicObjectType DynamicObjectType { get { return DynamicProperty?.ItemType; } }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    /// <summary>The bill type; its value is a bill-type record (Id, Number, Name, IsDefault, ForbidStatus).</summary>
    public class BillTypeField : BaseDataField
    {
        public BillTypeField(string key, string propertyName = null) : base(key, "BOS_BillType", propertyName) { }

        public List<DynamicObject> BillTypeInfo { get; } = new List<DynamicObject>();

        /// <summary>A bill type that is not forbidden.</summary>
        public bool BillTypeIsNormal(DynamicObject billType)
        {
            return billType != null && ObjectUtils.Object2String(billType["ForbidStatus"]) != "B";
        }
    }

    /// <summary>An organisation; OrgFuncs names the functions (e.g. "103") the organisation must have.</summary>
    public class OrgField : BaseDataField
    {
        public OrgField(string key, string propertyName = null) : base(key, ConvertRules.OrgFormId, propertyName) { }
        public string OrgFuncs { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public partial class BusinessInfo
    {
        /// <summary>The main business organisation: the first organisation field of the head.</summary>
        public OrgField MainOrgField { get { return _fields.OfType<OrgField>().FirstOrDefault(f => f.Entity.IsHead); } }

        public List<Field> GetFieldList() { return _fields; }

        public BillTypeField GetBillTypeField() { return _fields.OfType<BillTypeField>().FirstOrDefault(); }

        public Entity GetEntity(string key)
        {
            GetDynamicObjectType();
            return Entrys.FirstOrDefault(e => StringUtils.EqualsIgnoreCase(e.Key, key));
        }
    }
}

namespace Kingdee.BOS.Core.List
{
    /// <summary>A bill picked in a list: its key and form.</summary>
    public class ListSelectedRow
    {
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            PrimaryKeyValue = primaryKeyValue;
            EntryPrimaryKeyValue = entryPrimaryKeyValue;
            RowKey = rowKey;
            FormID = formId;
        }

        public string PrimaryKeyValue { get; }
        public string EntryPrimaryKeyValue { get; }
        public int RowKey { get; }
        public string FormID { get; }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow> { }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public abstract class ConvertPolicyElement { }

    /// <summary>Which target field each source field goes to (field keys).</summary>
    public class FieldMapPolicyElement : ConvertPolicyElement
    {
        public Dictionary<string, string> FieldMaps { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class BillTypeMapElement
    {
        public string SourceBillTypeId { get; set; }
        public string TargetBillTypeId { get; set; }
    }

    /// <summary>Which target bill types a source bill type may be pushed to.</summary>
    public class BillTypeMapPolicyElement : ConvertPolicyElement
    {
        public List<BillTypeMapElement> BillTypeMaps { get; } = new List<BillTypeMapElement>();
        /// <summary>A source type without a map may be pushed to any target type that no other source type claims.</summary>
        public bool NoMapAllowPush { get; set; }

        /// <summary>
        /// The maps of the source type. isAllowPush tells that a source type was given (without one no
        /// map can be used); cannotSelectedTypes are the target types mapped only from other source types.
        /// </summary>
        public List<BillTypeMapElement> GetCanPushBillTypeMap(string srcBillTypeId, out bool isNoMapAllowPush, out bool isAllowPush, out List<string> cannotSelectedTypes)
        {
            isNoMapAllowPush = NoMapAllowPush;
            isAllowPush = !string.IsNullOrWhiteSpace(srcBillTypeId);
            var mine = BillTypeMaps.Where(m => m.SourceBillTypeId == srcBillTypeId).ToList();
            var targets = mine.Select(m => m.TargetBillTypeId).ToList();
            cannotSelectedTypes = BillTypeMaps.Where(m => m.SourceBillTypeId != srcBillTypeId && !targets.Contains(m.TargetBillTypeId))
                .Select(m => m.TargetBillTypeId).Distinct().ToList();
            return mine;
        }
    }

    /// <summary>A convert rule from a source form to a target form.</summary>
    public class ConvertRuleElement
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public LocaleValue Name { get; set; }
        public bool IsDefault { get; set; }
        public List<ConvertPolicyElement> Policies { get; } = new List<ConvertPolicyElement>();
    }

    /// <summary>An attachment copied to the target bill by a push.</summary>
    public class ConvertAttachmentResultInfo
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    public class PushArgs
    {
        public PushArgs(ConvertRuleElement rule, ListSelectedRow[] selectedRows)
        {
            ConvertRule = rule;
            SelectedRows = selectedRows;
        }

        public ConvertRuleElement ConvertRule { get; }
        public ListSelectedRow[] SelectedRows { get; }
        public long TargetOrgId { get; set; }
        public string TargetBillTypeId { get; set; }
        public Dictionary<string, object> CustomParams { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    /// <summary>A bill that an operation produced.</summary>
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity) { DataEntity = dataEntity; }
        public DynamicObject DataEntity { get; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    public class ConvertOperationResult
    {
        public List<ExtendedDataEntity> TargetDataEntities { get; } = new List<ExtendedDataEntity>();
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IConvertService
    {
        List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId);
        ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option, bool isAutoPush);
        bool IsOrgMapValueEmpty(Context ctx, ConvertRuleElement rule, ListSelectedRowCollection selectedRows);
        bool IsConvertRuleExist(Context ctx, string ruleKey);
    }

    public interface IOrganizationService
    {
        List<long> GetOrgIdsByFuncId(Context ctx, string orgFuncs);
    }
}

namespace Host
{
    /// <summary>The host's convert rules, bill types and organisations.</summary>
    public static class ConvertRules
    {
        public const string OrgFormId = "ORG_Organizations";

        private static readonly List<Tuple<string, string, ConvertRuleElement>> Rules = new List<Tuple<string, string, ConvertRuleElement>>();
        /// <summary>The functions of each organisation (e.g. "103" purchasing).</summary>
        private static readonly Dictionary<long, string[]> OrgFunctions = new Dictionary<long, string[]>();

        internal static void Register()
        {
            var service = new ConvertService();
            ServiceFactory.Register<IConvertService>(service);
            ServiceFactory.Register<IOrganizationService>(service);
            var orgs = new BusinessInfo(OrgFormId, "组织机构");
            orgs.AddField(new Field("FNumber", "Number"));
            orgs.AddField(new Field("FName", "Name"));
            Platform.AddForm(orgs);
        }

        public static void Add(string sourceFormId, string targetFormId, ConvertRuleElement rule)
        {
            lock (Rules) Rules.Add(Tuple.Create(sourceFormId, targetFormId, rule));
        }

        internal static List<Tuple<string, string, ConvertRuleElement>> All()
        {
            lock (Rules) return Rules.ToList();
        }

        /// <summary>A bill-type record for a BillTypeField's BillTypeInfo.</summary>
        public static DynamicObject BillType(string id, string number, string name, bool isDefault = false, bool forbidden = false)
        {
            var type = DynamicObjectType.Open("BOS_BillType");
            var record = new DynamicObject(type);
            record["Id"] = id;
            record["Number"] = number;
            record["Name"] = name;
            record["IsDefault"] = isDefault;
            record["ForbidStatus"] = forbidden ? "B" : "A";
            return record;
        }

        public static DynamicObject AddOrganization(long id, string number, string name, params string[] functions)
        {
            var org = new DynamicObject(Platform.Forms[OrgFormId].BusinessInfo.GetDynamicObjectType());
            org["Id"] = id.ToString();
            org["Number"] = number;
            org["Name"] = name;
            Platform.SaveBill(org);
            lock (OrgFunctions) OrgFunctions[id] = functions;
            return org;
        }

        internal static List<long> OrgsWith(string functions)
        {
            var wanted = functions.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            lock (OrgFunctions) return OrgFunctions.Where(o => wanted.All(o.Value.Contains)).Select(o => o.Key).OrderBy(id => id).ToList();
        }
    }

    internal class ConvertService : IConvertService, IOrganizationService
    {
        public List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId)
        {
            return ConvertRules.All().Where(r => StringUtils.EqualsIgnoreCase(r.Item1, sourceFormId) && StringUtils.EqualsIgnoreCase(r.Item2, targetFormId)).Select(r => r.Item3).ToList();
        }

        /// <summary>
        /// Builds one target bill per source bill: the mapped head fields, the bill type and the
        /// organisation given, and the first status of the target form. Nothing is saved.
        /// </summary>
        public ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option, bool isAutoPush)
        {
            var result = new ConvertOperationResult();
            var entry = ConvertRules.All().First(r => r.Item3 == args.ConvertRule);
            var source = Platform.Forms[entry.Item1].BusinessInfo;
            var target = Platform.Forms[entry.Item2].BusinessInfo;
            var maps = args.ConvertRule.Policies.OfType<FieldMapPolicyElement>().SelectMany(p => p.FieldMaps).ToList();
            foreach (var row in args.SelectedRows)
            {
                var sourceBill = Platform.LoadBill(source.GetForm().Id, row.PrimaryKeyValue);
                if (sourceBill == null)
                {
                    result.ValidationErrors.Add(new ValidationErrorInfo("源单" + row.PrimaryKeyValue + "不存在"));
                    continue;
                }
                var bill = new DynamicObject(target.GetDynamicObjectType());
                foreach (var map in maps)
                {
                    var from = source.GetField(map.Key);
                    var to = target.GetField(map.Value);
                    if (from != null && to != null && from.Entity.IsHead && to.Entity.IsHead)
                        to.DynamicProperty.SetValue(bill, from.DynamicProperty.GetValue(sourceBill));
                }
                var billType = target.GetBillTypeField();
                if (billType != null && !string.IsNullOrEmpty(args.TargetBillTypeId))
                    billType.DynamicProperty.SetValue(bill, billType.BillTypeInfo.FirstOrDefault(t => ObjectUtils.Object2String(t["Id"]) == args.TargetBillTypeId));
                if (target.MainOrgField != null && args.TargetOrgId != 0 && ObjectUtils.IsNullOrEmpty(target.MainOrgField.DynamicProperty.GetValue(bill)))
                    target.MainOrgField.DynamicProperty.SetValue(bill, Platform.LoadBill(ConvertRules.OrgFormId, args.TargetOrgId.ToString()));
                var status = target.GetBillStatusField();
                if (status != null && status.StatusItems.Count > 0) status.DynamicProperty.SetValue(bill, status.StatusItems[0].StatusValue);
                result.TargetDataEntities.Add(new ExtendedDataEntity(bill));
            }
            return result;
        }

        /// <summary>Whether the rule's field map leaves the target's main organisation empty.</summary>
        public bool IsOrgMapValueEmpty(Context ctx, ConvertRuleElement rule, ListSelectedRowCollection selectedRows)
        {
            var entry = ConvertRules.All().FirstOrDefault(r => r.Item3 == rule);
            var org = entry == null ? null : Platform.Forms[entry.Item2].BusinessInfo.MainOrgField;
            return org == null || !rule.Policies.OfType<FieldMapPolicyElement>().Any(p => p.FieldMaps.Values.Any(v => StringUtils.EqualsIgnoreCase(v, org.Key)));
        }

        public bool IsConvertRuleExist(Context ctx, string ruleKey)
        {
            return ConvertRules.All().Any(r => StringUtils.EqualsIgnoreCase(r.Item3.Key, ruleKey) || StringUtils.EqualsIgnoreCase(r.Item3.Id, ruleKey));
        }

        public List<long> GetOrgIdsByFuncId(Context ctx, string orgFuncs) { return ConvertRules.OrgsWith(orgFuncs ?? ""); }
    }
}
