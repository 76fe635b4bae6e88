/*
 * Returns the organization id of the share center that handles the bill. With no entrust type set
 * or a constant "1" it uses the configured center, else it reads the consignor organization from a
 * bill field and asks the share-center service.
 */
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public partial class ShareServiceAction : ApprovalAction
    {
        /// <summary>
        /// 解析处理业务的共享中心：常量方式取设置的共享中心，变量方式取单据上委托组织的受托共享中心。
        /// </summary>
        private long ParseShareCenter(ActionEventContext ctx)
        {
            // A missing entrust type is treated like "1", the constant way.
            if (ShareEntrustType == null || ShareEntrustType.GetConstValue<string>() == "1")
            {
                return ShareCenterId == null ? 0 : ShareCenterId.GetValue(ctx);
            }
            string orgKey = ShareConsignorOrgKey == null ? string.Empty : ShareConsignorOrgKey.GetValue(ctx);
            Field orgField = ctx.BusinessInfo.GetField(orgKey);
            // No field matches when the key is empty or names no field of the form, and then no
            // share center is chosen.
            if (orgField == null)
            {
                return 0;
            }
            object org = orgField.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject);
            // The field may hold a base-data DynamicObject, whose Id is taken, or a plain id
            // value, converted as it is.
            long consignorOrgId = ObjectUtils.Object2Int64(org is DynamicObject ? ((DynamicObject)org)["Id"] : org);
            var shareCenter = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IShareCenterService>(ctx.BOSContext);
            return shareCenter.GetShareCenterOrgId(ctx.BOSContext, ctx.BusinessInfo.GetForm().Id, consignorOrgId);
        }
    }
}
