/*
 * Turns bill records into readable status captions and bill numbers. It works either from objects
 * the caller already holds, or by loading records by primary key through the view service with a
 * sub business info cut down to the needed fields. Each public method catches any exception, logs
 * it under "WF" and returns null or its result dictionary as it stands, instead of throwing. The
 * batch methods key results by each loaded object's "Id" text and cache captions per raw status
 * value. Captions come from the status field's StatusItems in the user's locale, falling back to
 * the raw value.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Kingdee.BOS.Workflow.Extends.Common
{
    /// <summary>
    /// 单据数据提取服务
    /// </summary>
    internal class BillDataService
    {
        /// <summary>
        /// 获取单据状态的Caption
        /// </summary>
        /// <param name="businessInfo">业务信息对象</param>
        /// <param name="billObj">单据数据对象</param>
        /// <returns></returns>
        public string GetBillStatusDisplay(Context ctx, BusinessInfo businessInfo, DynamicObject billObj)
        {
            try
            {
                // Null arguments or a form without a bill status field give null, not an empty
                // string.
                if (businessInfo == null || billObj == null)
                    return null;
                BillStatusField billStatusField = businessInfo.GetBillStatusField();
                if (billStatusField == null)
                    return null;
                // The status is read through the field's DynamicProperty, so billObj must be of a
                // type that carries that property; the string form is the key matched against
                // StatusItems.
                string statusValue = ObjectUtils.Object2String(billStatusField.DynamicProperty.GetValue(billObj));
                return GetStatusDisplayByStatusValue(ctx, billStatusField, statusValue);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "WF", "BillDataService.GetBillStatusDisplay Invoke error", ex);
                return null;
            }
        }

        /// <summary>
        /// 获取单据状态字段的Caption
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="businessInfo">单据元数据信息</param>
        /// <param name="pkValue">单据pk</param>
        /// <returns></returns>
        public string GetBillStatusDisplayByPKVaule(Context ctx, BusinessInfo businessInfo, string pkValue)
        {
            try
            {
                if (businessInfo == null || StringUtils.IsEmpty(pkValue))
                    return null;
                BillStatusField billStatusField = businessInfo.GetBillStatusField();
                if (billStatusField == null)
                    return null;
                // Loading through a sub business info holding only the status field limits the
                // load to that field instead of the whole bill.
                BusinessInfo busInfoNew = businessInfo.GetSubBusinessInfo(new List<string> { billStatusField.Key });
                IViewService viewService = ServiceFactory.GetViewService(ctx);
                DynamicObject billObj = viewService.LoadSingle(ctx, pkValue, busInfoNew.GetDynamicObjectType());
                // A pk with no stored bill comes back as a null object and yields null.
                if (billObj == null)
                    return null;
                string statusValue = ObjectUtils.Object2String(billStatusField.DynamicProperty.GetValue(billObj));
                return GetStatusDisplayByStatusValue(ctx, billStatusField, statusValue);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "WF", "BillDataService.GetBillStatusDisplayByPKVaule Invoke error", ex);
                return null;
            }
        }

        /// <summary>
        /// 获取多个单据的状态字段的Caption
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="businessInfo">单据元数据信息</param>
        /// <param name="pkValues">单据pk集合</param>
        /// <returns></returns>
        public Dictionary<string, string> GetBillStatusDisplayByPKVaules(Context ctx, BusinessInfo businessInfo, string[] pkValues)
        {
            // Created before the try, so the early exits and the catch hand back a dictionary,
            // never null. Entries added before an exception stay in it.
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                if (businessInfo == null || ListUtils.IsEmpty(pkValues))
                    return result;
                string pkFieldName = businessInfo.GetForm().PkFieldName;
                if (StringUtils.IsEmpty(pkFieldName))
                    return result;
                BillStatusField billStatusField = businessInfo.GetBillStatusField();
                if (billStatusField == null)
                    return result;
                // The pk field is requested alongside the status field; results below are keyed by
                // the object's "Id" property.
                List<string> keys = new List<string> { pkFieldName, billStatusField.Key };
                BusinessInfo busInfoNew = businessInfo.GetSubBusinessInfo(keys);
                IViewService viewService = ServiceFactory.GetViewService(ctx);
                // Keys come from the loaded objects, not from pkValues, so a pk whose bill does
                // not load simply has no entry.
                DynamicObject[] billObjs = viewService.Load(ctx, pkValues, busInfoNew.GetDynamicObjectType());
                if (!ListUtils.IsEmpty(billObjs))
                {
                    // Holds each raw status value's caption for this call only. For example, 100
                    // bills sharing two status values cost two caption lookups instead of 100.
                    var statusItemDic = new Dictionary<string, string>();
                    foreach (DynamicObject billObj in billObjs)
                    {
                        // Objects lacking an "Id" property, or whose id is empty or "0", are
                        // skipped.
                        if (billObj != null && billObj.DynamicObjectType.Properties.ContainsKey("Id"))
                        {
                            string billPKValue = ObjectUtils.Object2String(billObj["Id"]);
                            if (!StringUtils.IsEmpty(billPKValue) && billPKValue != "0")
                            {
                                // When an id appears more than once, the first object wins and
                                // later ones are ignored.
                                if (!result.ContainsKey(billPKValue))
                                {
                                    string statusValue = ObjectUtils.Object2String(billStatusField.DynamicProperty.GetValue(billObj));
                                    if (statusItemDic.ContainsKey(statusValue))
                                    {
                                        result[billPKValue] = statusItemDic[statusValue];
                                    }
                                    else
                                    {
                                        string statusDisplay = GetStatusDisplayByStatusValue(ctx, billStatusField, statusValue);
                                        statusItemDic[statusValue] = statusDisplay;
                                        result[billPKValue] = statusDisplay;
                                    }
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "WF", "BillDataService.GetBillStatusDisplayByPKVaules Invoke error", ex);
                return result;
            }
        }

        /// <summary>
        /// 获取多个单据的编码和状态字段的Caption
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="businessInfo">单据元数据信息</param>
        /// <param name="pkValues">单据pk集合</param>
        /// <returns></returns>
        public Dictionary<string, string[]> GetBillNoAndStatusDisplayByPKVaules(Context ctx, BusinessInfo businessInfo, string[] pkValues)
        {
            // The result is replaced only after the core method returns. An exception during
            // loading or building therefore returns an empty dictionary.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();
            try
            {
                if (businessInfo == null || ListUtils.IsEmpty(pkValues))
                    return result;
                string pkFieldName = businessInfo.GetForm().PkFieldName;
                if (StringUtils.IsEmpty(pkFieldName))
                    return result;
                BillStatusField billStatusField = businessInfo.GetBillStatusField();
                Field billNoField = businessInfo.GetBillNoField();
                // The method proceeds if either field exists; the missing one leaves its slot in
                // each array null.
                if (billStatusField == null && billNoField == null)
                    return result;
                List<string> keys = new List<string> { pkFieldName };
                if (billNoField != null)
                    keys.Add(billNoField.Key);
                if (billStatusField != null)
                    keys.Add(billStatusField.Key);
                BusinessInfo busInfoNew = businessInfo.GetSubBusinessInfo(keys);
                // Duplicate pks are dropped before loading; for example, {"5","5","7"} loads
                // {"5","7"}.
                var uniquePks = pkValues.Distinct().ToArray();
                IViewService viewService = ServiceFactory.GetViewService(ctx);
                DynamicObject[] billObjs = viewService.Load(ctx, uniquePks, busInfoNew.GetDynamicObjectType());
                if (ListUtils.IsEmpty(billObjs))
                    return result;
                result = GetBillNoAndStatusDisplayCore(ctx, billNoField, billStatusField, billObjs);
                return result;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "WF", "BillDataService.GetBillNoAndStatusDisplayByPKVaules Invoke error", ex);
                return result;
            }
        }

        /// <summary>
        /// 获取单据编码和状态的Display
        /// </summary>
        /// <param name="businessInfo"></param>
        /// <param name="billDatas"></param>
        /// <returns></returns>
        public Dictionary<string, string[]> GetBillNoAndStatusDisplay(Context ctx, BusinessInfo businessInfo, DynamicObject[] billDatas)
        {
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();
            try
            {
                if (businessInfo == null || ListUtils.IsEmpty(billDatas))
                    return result;
                // No pk field check is made here. The core method skips objects without an "Id"
                // property and returns empty when both fields are null.
                Field billNoField = businessInfo.GetBillNoField();
                BillStatusField billStatusField = businessInfo.GetBillStatusField();
                result = GetBillNoAndStatusDisplayCore(ctx, billNoField, billStatusField, billDatas);
                return result;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "WF", "BillDataService.GetBillNoAndStatusDisplay Invoke error", ex);
                return result;
            }
        }

        #region 内部方法
        /// <summary>
        /// 获取单据编码和状态的Display核心方法
        /// </summary>
        /// <param name="billNoField"></param>
        /// <param name="billStatusField"></param>
        /// <param name="billDatas"></param>
        /// <returns></returns>
        private Dictionary<string, string[]> GetBillNoAndStatusDisplayCore(Context ctx, Field billNoField, BillStatusField billStatusField, DynamicObject[] billDatas)
        {
            // Each value is a two-element array: [0] is the bill number and [1] the status
            // caption. For example, bill 1001 numbered "PO-01" maps to {"1001": ["PO-01", caption
            // of its status]}. A slot stays null when its field is null.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();
            if (ListUtils.IsEmpty(billDatas))
                return result;
            if (billNoField == null && billStatusField == null)
                return result;
            // Caption cache shared by all bills in this call, so each distinct status value is
            // resolved once.
            var statusItemDic = new Dictionary<string, string>();
            foreach (DynamicObject billObj in billDatas)
            {
                if (billObj != null && billObj.DynamicObjectType.Properties.ContainsKey("Id"))
                {
                    string billPKValue = ObjectUtils.Object2String(billObj["Id"]);
                    if (!StringUtils.IsEmpty(billPKValue) && billPKValue != "0")
                    {
                        if (!result.ContainsKey(billPKValue))
                        {
                            result[billPKValue] = new string[2];
                            if (billNoField != null)
                            {
                                string billNo = ObjectUtils.Object2String(billNoField.DynamicProperty.GetValue(billObj));
                                result[billPKValue][0] = billNo;
                            }
                            if (billStatusField != null)
                            {
                                string statusValue = ObjectUtils.Object2String(billStatusField.DynamicProperty.GetValue(billObj));
                                // An empty status value leaves slot [1] null here. The
                                // single-status methods would instead pass it through and return
                                // the value unchanged.
                                if (!StringUtils.IsEmpty(statusValue))
                                {
                                    if (statusItemDic.ContainsKey(statusValue))
                                    {
                                        result[billPKValue][1] = statusItemDic[statusValue];
                                    }
                                    else
                                    {
                                        string statusDisplay = GetStatusDisplayByStatusValue(ctx, billStatusField, statusValue);
                                        statusItemDic[statusValue] = statusDisplay;
                                        result[billPKValue][1] = statusDisplay;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 单据状态值获取对应的显示值
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="billStatusField">状态字段对象</param>
        /// <param name="statusValue">状态值</param>
        /// <returns></returns>
        private string GetStatusDisplayByStatusValue(Context ctx, BillStatusField billStatusField, string statusValue)
        {
            // Starting from the raw value means every miss returns the raw value: null field,
            // empty value, no items or no matching item.
            string statusDisplay = statusValue;
            if (billStatusField == null || StringUtils.IsEmpty(statusValue))
                return statusDisplay;
            if (!ListUtils.IsEmpty(billStatusField.StatusItems))
            {
                // The first item whose StatusValue is an exact string match wins.
                StatusItem statusItem = billStatusField.StatusItems.FirstOrDefault(x => x.StatusValue == statusValue);
                if (statusItem != null && !TypeHelper.IsEmpty(statusItem.StatusName))
                {
                    // The caption is chosen by the current user's LCID, so the same document shows
                    // different text for users with different languages; without one the raw
                    // value stays.
                    string caption;
                    if (statusItem.StatusName.TryGetValue(ctx.UserLocale.LCID, out caption))
                        statusDisplay = caption;
                }
            }
            return statusDisplay;
        }
        #endregion
    }
}
