/*
 * Expression context that resolves workflow variables against one bill. The constructor loads the
 * form's business info and either the bill by pk or an empty instance, and binds TryGetWFField as
 * the engine's field resolver. A requested name gets ".Id" appended and is split on dots. Two
 * parts are evaluated on the bill through CalcExprParser; three parts follow a base data field
 * into the referenced record and return its id or comma-joined ids. Empty results become "0",
 * while unresolvable keys throw from GetField.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;

namespace Kingdee.BOS.Workflow.Extends.Common
{
    /// <summary>
    /// 流程运算上下文（将流程运算时用到的数据集中到这里）
    /// </summary>
    public class WorkflowMemberContext : BOSExpressionContext
    {
        //单据上下文
        private Context _memberContext;
        //表单业务元数据信息
        private BusinessInfo _info;
        //单据实体对象
        private BOSDynamicRow _bosBill;

        /// <summary>
        /// 实例化“流程运算上下文”对象
        /// </summary>
        public WorkflowMemberContext(Context ctx, String formId, String pkValue)
            : base(ctx)
        {
            // Kept so the later metadata and view loads in GetBasePropertyObject use the same
            // context.
            this._memberContext = ctx; // 上下文
            this.BindGetField(TryGetWFField);//绑定传统流程对表达式的客户化参数处理方法

            IMetaDataService service = ServiceFactory.GetMetaDataService(ctx);
            try
            {
                // A failed metadata load propagates to the caller after the service is closed.
                FormMetadata form = (FormMetadata) service.Load(ctx, formId, true);
                this._info = form.BusinessInfo;
            }
            catch
            {
                throw;
            }
            finally
            {
                ServiceFactory.CloseService(service);
            }

            IBillService billservice = ServiceProvider.Bill;
            // An empty, blank or "0" pk builds a blank instance of the form's type, wrapped under
            // the first entry's key, so expressions see default values. The form must have at
            // least one entry.
            if (String.IsNullOrWhiteSpace(pkValue) || pkValue.Equals("0"))
            {
                DynamicObject dyObjBill = this._info.GetDynamicObjectType().CreateInstance() as DynamicObject;
                //若单据业务对象互相引用，可能将对方的数据集合也加载，导致只更新本单据的数据无法传递给引用方，从而导致BOSBill的数据跟实际数据库中的数据不一致，而无法获取最新值
                this._bosBill = new BOSDynamicRow(dyObjBill, this._info.Entrys[0].Key, this._info);//无单据数据时结构化数据集
            }
            else
                this._bosBill = billservice.GetBill(ctx, pkValue, formId);
        }

        private bool TryGetWFField(string key, out object value)
        {
            // This always reports success: an unresolvable key makes GetField throw, so the
            // failure reaches expression evaluation as an exception rather than false.
            value = GetField(key);

            return true;
        }

        private object GetField(String key)
        {
            // For example, "FDeptId" becomes "FDeptId.Id" (two parts) and "FDeptId.FParentId"
            // becomes "FDeptId.FParentId.Id" (three parts).
            key = key + ".Id";

            Object result;
            if (TryGetBillValue(key, out result))
            {
                return result;
            }
            else
            {
                throw new Exception(ResManager.LoadKDString("找不到对应的变量", "002524030015991", SubSystemType.BOS)+key);
            }
        }

        /// <summary>实现了对基础资料中属性的获取，比如获取部门的所属单位</summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private Boolean TryGetBillValue(String key, out Object value)
        {
            String[] strkeys = key.Split('.');
            //未获取到对应值默认返回0
            if (strkeys.Length == 2)
            {
                return TryGetValue(key, out value);
            }
            else if (strkeys.Length == 3)
            {
                String strValue = GetBasePropertyObject(strkeys);
                if (String.IsNullOrWhiteSpace(strValue))
                {
                    // An empty result becomes "0" and still counts as found.
                    value = "0";
                }
                else
                {
                    value = strValue;
                }
                return true;
            }
            else
            {
                // Any other part count fails, which makes GetField throw with the suffixed key.
                value = null;
                return false;
            }
        }

        private String GetBasePropertyObject(String[] keys)
        {
            if (_bosBill == null) return null;

            if ((keys == null) || keys.Length < 2)
            {
                return null;
            }
            // Only base data fields can be followed; any other field yields null, which the caller
            // turns into "0".
            BaseDataField field = _info.GetField(keys[0]) as BaseDataField;
            if (field == null)
            {
                return null;
            }
            DynamicObject mainEntryDyObj = null;
            // A field on a sub-head entity is read from the first row of that entity's collection.
            if (field.Entity is SubHeadEntity)
            {
                DynamicObjectCollection dyObjColl = (DynamicObjectCollection)field.Entity.DynamicProperty.GetValue(this._bosBill.ActiveObject);
                if (dyObjColl == null || dyObjColl.Count == 0)
                {
                    return null;
                }
                mainEntryDyObj = field.DynamicProperty.GetValue(dyObjColl[0]) as DynamicObject;
            }
            else
            {
                mainEntryDyObj = field.DynamicProperty.GetValue(this._bosBill.ActiveObject) as DynamicObject;
            }
            if (mainEntryDyObj == null)
            {
                return null;
            }
            // The referenced form's metadata is loaded on each call; keys[1] is looked up in that
            // form, not in the bill's form.
            IMetaDataService service = ServiceFactory.GetService<IMetaDataService>(_memberContext);
            BusinessInfo info = ((FormMetadata)service.Load(_memberContext, field.LookUpObject.FormId, true)).BusinessInfo;
            ServiceFactory.CloseService(service);
            BaseDataField propertyField = info.GetField(keys[1]) as BaseDataField;
            if (propertyField == null)
            {
                return null;
            }
            Object propertyValue;
            // If the reference already loaded with the bill carries the property, it is used
            // directly; otherwise the full base data record is loaded by its "Id".
            if (mainEntryDyObj.DynamicObjectType.Properties.Contains(propertyField.PropertyName))
            {
                propertyValue = mainEntryDyObj[propertyField.PropertyName];
            }
            else
            {
                Object pkValue = mainEntryDyObj["Id"];
                IViewService viewService = ServiceFactory.GetService<IViewService>(_memberContext);
                DynamicObject baseDataObj = viewService.LoadSingle(_memberContext, pkValue, info.GetDynamicObjectType());
                ServiceFactory.CloseService(viewService);
                if (baseDataObj == null)
                {
                    // A missing referenced record throws a KDException naming the id and field
                    // rather than yielding "0".
                    throw new KDException("wf",string.Format(ResManager.LoadKDString("内码为{0}的{1}不存在", "002529030017068", SubSystemType.BOS), pkValue, field.Name));
                }
                if (propertyField.Entity is SubHeadEntity)
                {
                    DynamicObjectCollection subHeadRows = (DynamicObjectCollection)propertyField.Entity.DynamicProperty.GetValue(baseDataObj);
                    if (subHeadRows == null || subHeadRows.Count == 0)
                    {
                        return null;
                    }
                    propertyValue = propertyField.DynamicProperty.GetValue(subHeadRows[0]);
                }
                else
                {
                    propertyValue = propertyField.DynamicProperty.GetValue(baseDataObj);
                }
            }
            if (propertyValue == null)
            {
                return null;
            }

            // For a multi-select field, the ids are read from each row's "<PropertyName>_Id" and
            // joined with commas, e.g. "3,8". No rows gives null.
            if (propertyField is MulBaseDataField)
            {
                DynamicObjectCollection data = (DynamicObjectCollection)propertyValue;
                List<string> values = data.Select(t => t[propertyField.PropertyName + "_Id"].ToString()).ToList();
                if (values.Count == 0) { return null; }

                return string.Join(",", values);
            }
           
            // Otherwise the value is cast to a DynamicObject and its "Id" text is returned.
            return ((DynamicObject)propertyValue)["Id"].ToString();
        } // method


        /// <summary>实现了对BOSBill中属性的获取</summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private Boolean TryGetValue(String key, out Object value)
        {
            try
            {
                //这地方在满足BOSBill所需格式的情况下，尽量获取仅满足运算前提所需的最短属性（顶层属性）
                String[] keyParts = key.Split('.');
                Field field = _info.GetField(keyParts[0]);
                string strKey = key;
                // Multi base data fields and fields outside the main entity are requested by field
                // key alone, e.g. "FEntryMat.Id" becomes "FEntryMat", so the whole entity-level
                // value comes back.
                if (field != null && (field is MulBaseDataField || field.Entity.EntityType != EntityType.EntityType_MainEntity))
                {
                    //子单据体的属性，截取到实体段，实体段相关的属性在缓存中都能获取到（BillCacheService.GetEntityData回的数据如果含子单据体，已经处理为DynamicObject）
                    strKey = keyParts[0];
                }
                // An unknown field is passed with an empty entity key, leaving resolution to the
                // parser.
                Object objValue = CalcExprParser.GetExpressionValue(_bosBill, _info, field != null ? field.EntityKey : string.Empty, _memberContext, strKey);//通过FieldName 获取字段数据

                if (objValue == null)
                {
                    value = "0";//未获取到字段数据则默认给初值“0”
                }
                else if (objValue is LazyCollection<Object, Object>)
                {
                    // Collections are flattened into the first column of each object, joined with
                    // commas.
                    LazyCollection<Object, Object> lasyDetailData = objValue as LazyCollection<Object, Object>;
                    List<string> values = new List<string>();

                    //子单据体类型的有属性段
                    if ((field is MulBaseDataField) && field.Entity.EntityType != EntityType.EntityType_MainEntity)
                    {
                        foreach (LazyCollection<Object, Object> lasyData in lasyDetailData)
                        {
                            if (lasyData != null)
                            {
                                foreach (DynamicObject obj in lasyData)
                                {
                                    if (obj != null)
                                    {
                                        values.Add(Convert.ToString(obj[0]));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (DynamicObject obj in lasyDetailData)
                        {
                            if (obj != null)
                            {
                                values.Add(Convert.ToString(obj[0]));
                            }
                        }
                    }
                    value = string.Join(",", values);
                }
                else
                {
                    value = objValue;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception becomes false, so GetField reports the key as not found.
                value = null;
                return false;
            }
        }//method
    }
}
