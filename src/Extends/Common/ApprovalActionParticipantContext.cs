/*
 * Resolves bill values named in participant expressions, which are dot-separated keys, with
 * special handling for base-property fields. A two-part key whose field is a base property on the
 * header or sub-header is read through MemeberProvider using the control field, the source field
 * and "Id". Other two-part keys, and base-property fields on entry rows, fall back to the base
 * context. Three-part keys go to MemeberProvider directly, and any other key reports no value.
 * Exceptions from the field lookups are logged, and the key then falls through to the next rule.
 */
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends.ActionEvents.Providers;
using Kingdee.BOS.Workflow.Extends.Common;
using System;
using System.Reflection;
namespace Kingdee.BOS.Workflow.Extends.Common
{
    public class ApprovalActionParticipantContext : WorkflowParticipantContext
    {
        /// <summary>
        /// Kept alongside the base context so that the MemeberProvider lookups receive this action
        /// context.
        /// </summary>
        private Kingdee.BOS.Workflow.Engine.ActionEventContext _actionEventContext;
        public ApprovalActionParticipantContext(Kingdee.BOS.Workflow.Engine.ActionEventContext ctx) : base(ctx)
        {
            _actionEventContext = ctx;
        }

        public ApprovalActionParticipantContext(Engine.ActionEventContext ctx, bool isPreExecute) : base(ctx, isPreExecute)
        {
            _actionEventContext = ctx;
        }

        protected override bool TryGetBillValue(string key, out object value)
        {
            // Only the first part of the key names a field. For a two-part key such as "F.Name",
            // the header base-property lookup ignores "Name" and reads the Id of the referenced
            // object.
            string[] keyParts = key.Split(new char[]
            {
                '.'
            });
            // 主体单据
            if (keyParts.Length == 2)
            {
                try
                {
                    Kingdee.BOS.Core.Metadata.FieldElement.Field field = _actionEventContext.BusinessInfo.GetField(keyParts[0]);
                    Kingdee.BOS.Core.Metadata.FieldElement.BasePropertyField basePropertyField = field as Kingdee.BOS.Core.Metadata.FieldElement.BasePropertyField;
                    if (basePropertyField != null && basePropertyField.SourceField != null && basePropertyField.ControlField != null)
                    {
                        if (basePropertyField.ControlField.Entity is Kingdee.BOS.Core.Metadata.EntityElement.HeadEntity || basePropertyField.ControlField.Entity is Kingdee.BOS.Core.Metadata.EntityElement.SubHeadEntity)
                        {
                            string[] propertyKeys = { basePropertyField.ControlField.Key, basePropertyField.SourceField.Key, "Id" };
                            string propertyValue = MemeberProvider.GetBasePropertyObject(_actionEventContext, propertyKeys);
                            // An empty or whitespace result becomes "0", so a blank base property
                            // resolves to a zero id instead of failing.
                            value = (string.IsNullOrWhiteSpace(propertyValue) ? "0" : propertyValue);
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("WF", e.Message, e);
                }
                return base.TryGetBillValue(key, out value);
            }
            // 分录单据
            Kingdee.BOS.Core.Metadata.FieldElement.Field entryField;
            try
            {
                // Keys with one part, or with three or more parts, reach this point; a
                // base-property field on an entry entity is left to the base context.
                entryField = base.ActionEventContext.BusinessInfo.GetField(keyParts[0]);

                if (entryField is Kingdee.BOS.Core.Metadata.FieldElement.BasePropertyField && entryField.Entity is Kingdee.BOS.Core.Metadata.EntityElement.EntryEntity)
                {
                    return base.TryGetBillValue(key, out value);
                }
            }
            catch (Exception e)
            {
                Logger.Error("WF", e.Message, e);
            }

            // 自由表单 
            if (keyParts.Length == 3)
            {
                // A three-part key is passed whole to MemeberProvider, and a blank answer again
                // becomes "0".
                string propertyValue = MemeberProvider.GetBasePropertyObject(_actionEventContext, keyParts);
                if (string.IsNullOrWhiteSpace(propertyValue))
                {
                    value = ("0");
                }
                else
                {
                    value = propertyValue;
                }
                return true;
            }

            // Any other key, such as a single part that is not an entry base property, or four
            // parts, gives null and false without asking the base context.
            value = null;
            return false;
        }
    }
}
