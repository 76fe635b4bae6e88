/*
 * Turns variable department members into concrete ones by reading department ids from the current
 * bill. Each member's Id names a field: a single key reads a base data field on the bill, while
 * "field.property" follows that field to its referenced record and reads a base data property
 * there. That second path may load the referenced form's metadata and the full record. The ids
 * found are joined with commas and written into IdWarpper, with "0" when nothing resolves.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Organization;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Common;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Engine.Exceptions;
using Kingdee.BOS.Workflow.KernelApi;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.WorkflowMember;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.Workflow.Extends.ActionEvents.Providers
{
    internal static class MemeberProvider
    {
        /// <summary>
        /// Every member must be a DepartmentMemeber, since the cast throws otherwise. Members are
        /// updated in place.
        /// </summary>
        internal static void VariableToConstDeptMember(ActionEventContext ctx,IEnumerable<IMember> variableDept)
        {
            foreach (var member in variableDept)
            {
                var departmentMemeber = (DepartmentMemeber)member;
                var id = departmentMemeber.Id;
                // For example, "F_Dept" yields one key and "F_Org.F_Dept" yields two.
                // GetBasePropertyObject uses only the first two keys of a longer path.
                var keys = id.Split('.');
                string result;
                if (keys.Length == 1)
                {
                    result = GetBaseDataObject(ctx, keys[0]);
                }
                else
                {
                    result = GetBasePropertyObject(ctx, keys);
                }

                if (string.IsNullOrWhiteSpace(result))
                {
                    // An empty or missing value becomes "0" so the member still carries an id.
                    departmentMemeber.IdWarpper = "0";
                    continue;
                }
                departmentMemeber.IdWarpper = result;
            }
        }

        /// <summary>
        /// Returns null when the key does not name a base data field, including when GetField finds
        /// nothing, since a null fails the type test.
        /// </summary>
        private static string GetBaseDataObject(ActionEventContext ctx,string fieldKey)
        {
            var obj = ctx.BOSBill.ActiveObject;
            var fieldMeta = ctx.BusinessInfo.GetField(fieldKey);
            if (!(fieldMeta is BaseDataField))
            {
                return null;
            }
            if (fieldMeta.Entity is EntryEntity)
            {
                // For a field on an entry entity, every row's "<PropertyName>_Id" value is
                // collected. For example, rows with ids 101 and 102 give "101,102".
                var dynamicObjectCollection = fieldMeta.Entity.DynamicProperty.GetValue(obj) as DynamicObjectCollection;
                var result = dynamicObjectCollection.Select(o=>o[$"{fieldMeta.PropertyName}_Id"].ToString()).ToList();
                if (result.Count == 0)
                {
                    return null;
                }
                else
                {
                    return string.Join(",", result);
                }
            }
            else
            {
                object value;
                if (fieldMeta.Entity is SubHeadEntity)
                {
                    // A sub-head entity is stored as a collection, and only its first row is read.
                    var dynamicObjectCollection = fieldMeta.Entity.DynamicProperty.GetValue(obj) as DynamicObjectCollection;
                    value = fieldMeta.DynamicProperty.GetValue(dynamicObjectCollection[0]);
                }
                else
                {
                    value = fieldMeta.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject);
                }
                // A multi-select field holds a collection whose items carry "<PropertyName>_Id",
                // joined with commas in the same way as entry rows.
                if (fieldMeta is MulBaseDataField)
                {
                    var dynamicObjectCollection = value as DynamicObjectCollection;
                    var result = dynamicObjectCollection.Select(o => o[$"{fieldMeta.PropertyName}_Id"].ToString()).ToList();
                    if (result.Count == 0)
                    {
                        return null;
                    }
                    else
                    {
                        return string.Join(",", result);
                    }
                }
                else
                {
                    // A single-valued field gives the referenced object's Id, or null when it is
                    // unset.
                    return value == null ? null : ((DynamicObject)value)["Id"].ToString();
                }
            }
        }

        /// <param name="keys">0 基础资料字段Key,1 扩展属性字段Key</param>
        internal static string GetBasePropertyObject(ActionEventContext ctx, string[] keys)
        {
            // Returns null for every missing piece: no bill, fewer than two keys, a non-base-data
            // field, an empty sub-head or an unset reference.
            if (ctx.BOSBill == null)
            {
                return null;
            }
            if(keys==null||keys.Length < 2)
            {
                return null;
            }
            var fieldMeta = ctx.BusinessInfo.GetField(keys[0]);
            if (!(fieldMeta is BaseDataField))
            {
                return null;
            }
            DynamicObject referencedRecord = null;
            if (fieldMeta.Entity is SubHeadEntity)
            {
                var dynamicObjectCollection = fieldMeta.Entity.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject) as DynamicObjectCollection;
                if (dynamicObjectCollection == null || dynamicObjectCollection.Count == 0)
                {
                    return null;
                }
                referencedRecord = fieldMeta.DynamicProperty.GetValue(dynamicObjectCollection[0]) as DynamicObject;
            }
            else
            {
                referencedRecord = fieldMeta.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject) as DynamicObject;
            }
            if (referencedRecord == null)
            {
                return null;
            }

            // The property key is looked up in the referenced form's own metadata, not in the
            // bill's, because the property belongs to the base data type.
            var service = ServiceFactory.GetService<IMetaDataService>(ctx.BOSContext);
            var meta = service.Load(ctx.BOSContext, ((BaseDataField)fieldMeta).LookUpObject.FormId, true);
            BusinessInfo businessInfo = ((FormMetadata)meta).BusinessInfo;
            var propertyField = businessInfo.GetField(keys[1]);
            if (!(propertyField is BaseDataField))
            {
                return null;
            }
            //取扩展资料在基础资料中的值
            object result;
            // If the referenced record already carries the property, it is read directly.
            // Otherwise the full record is loaded by Id, and a missing record raises a KDException
            // naming the id and the field.
            if (referencedRecord.DynamicObjectType.Properties.Contains(propertyField.PropertyName))
            {
                result = referencedRecord[propertyField.PropertyName];
            }
            else
            {
                var id = referencedRecord["Id"];
                var viewService = ServiceFactory.GetService<IViewService>(ctx.BOSContext);
                var baseDataObject = viewService.LoadSingle(ctx.BOSContext, id, businessInfo.GetDynamicObjectType());
                if (baseDataObject == null)
                {
                    throw new KDException("wf", string.Format(ResManager.LoadKDString("内码为{0}的{1}不存在", "002529030017068", SubSystemType.BOS), id, fieldMeta.Name));
                }
                // As on the bill side, a sub-head property is read from its first row only.
                if (propertyField.Entity is SubHeadEntity)
                {
                    var dynamicObjectCollection = propertyField.Entity.DynamicProperty.GetValue(baseDataObject) as DynamicObjectCollection;
                    if (dynamicObjectCollection == null || dynamicObjectCollection.Count == 0)
                    {
                        return null;
                    }
                    result = propertyField.DynamicProperty.GetValue(dynamicObjectCollection[0]);
                }
                else
                {
                    result = propertyField.DynamicProperty.GetValue(baseDataObject);
                }
            }
            if (result == null)
            {
                return null;
            }
            // Multi-select properties are joined as comma-separated ids, and single ones return
            // the referenced Id.
            if (propertyField is MulBaseDataField)
            {
                var dynamicObjectCollection = result as DynamicObjectCollection;
                var ids = dynamicObjectCollection.Select(o => o[$"{propertyField.PropertyName}_Id"].ToString()).ToList();
                if (ids.Count == 0)
                {
                    return null;
                }
                else
                {
                    return string.Join(",", ids);
                }
            }
            return ((DynamicObject)result)["Id"].ToString();
        }
    }
}
