/*
 * Turns an approval step into a task handed to a share center instead of to named participants.
 * ValidateReceiver returns an empty user list. SaveAssign locks the approval task and sets its
 * calendar and working hours from the organisation returned by ParseShareCenter. It then saves the
 * task through the base class, builds and saves an ASCAssign record, and passes it inside an
 * UnDistAssignInfo to IShareCenterService.AddAssign. At design time, Validate requires either a
 * constant share center or a consignor organisation, depending on the entrust type, and
 * ValidateParticipant rejects any configured receivers.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.ShareCenter;
using Kingdee.BOS.WorkflowMember;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 分享服务类，便于实现后续单据的委派
    /// </summary>
    [System.Serializable]
    [PropertyForm("WF_D_ShareServiceAction")]
    [ActionEventType(ActionEventType.Approval)]
    [Kingdee.BOS.Orm.DataEntity.DataEntityType]
    public partial class ShareServiceAction : ApprovalAction
    {
        /// <summary>
        /// 共享中心类别
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<string> ShareCenterType { get; set; }

        /// <summary>
        /// 受托共享中心工作内容
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<string> ShareCenterWork { get; set; }

        /// <summary>
        /// 业务委托方式
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<ASCEntrustType> ShareEntrustType { get; set; }

        /// <summary>
        /// 共享中心   
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<long> ShareCenterId { set; get; }

        /// <summary>
        /// 被委托人组织内码(变量)
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<string> ShareConsignorOrgKey { get; set; }

        /// <summary>
        /// 被委托人组织名称(变量)
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<string> ShareConsignorOrgName { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public ShareServiceAction()
            : base()
        {

        }

        /// <summary>
        /// 验证处理人
        /// </summary>
        protected override bool ValidateReceiver(ActionEventContext ctx,
            ApprovalAssign approvalAssign, ref IList<UserMember> users)
        {
            // Success with an empty list lets the base approval flow continue without receivers,
            // because the task goes to the share center rather than to users.
            users = new List<UserMember>();
            return true;
        }


        /// <summary>
        /// 保存审批任务
        /// </summary>
        protected override void SaveAssign(ActionEventContext ctx,
             ApprovalAssign approvalAssign, Assign assign)
        {
            //强制锁定
            approvalAssign.IsAllowLock = true;
            // The organisation id resolved here is used twice: to pick the working calendar and as
            // the ShareCenterId of the new ASCAssign.
            long shareCenterOrgId = ParseShareCenter(ctx);
            //算到期时间
            var cal = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<ICalendarService>(ctx.BOSContext);
            // The calendar and DealDateHours are set before base.SaveAssign runs, so the base save
            // sees values taken from the share center's calendar.
            approvalAssign.CalendarId = cal.GetCalendarByOrg(ctx.BOSContext, shareCenterOrgId);
            // DealDateHours is the number of working hours the calendar predicts for DealTime,
            // converted to decimal.
            approvalAssign.DealDateHours = (decimal)cal.GetPredictWorkHours(ctx.BOSContext, approvalAssign.CalendarId,approvalAssign.DealTime);
            
            // BuildASCAssign runs after the base save and copies AssignId and ProcessInstanceId
            // from assign as they stand at that point.
            base.SaveAssign(ctx, approvalAssign, assign);

            //创建共享中心的任务
            var ascAssign = BuildASCAssign(ctx, assign, shareCenterOrgId);
            var saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
            // The share-center task is saved through ISaveService as a one-element array before it
            // is handed to the share center service.
            saveService.Save(ctx.BOSContext, new DynamicObject[] { ascAssign });

            // A missing ShareCenterType argument becomes an empty string; the type travels
            // together with the approval task's form id, its key value and the new ASCAssign in
            // UnDistAssignInfo.
            string shareCenterType = ShareCenterType==null?"":ShareCenterType.GetValue(ctx);
            var info = new Workflow.Models.ShareCenter.UnDistAssignInfo(approvalAssign.ObjectTypeId, approvalAssign.KeyValue, shareCenterType, ascAssign);
            IShareCenterService shareCenter = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IShareCenterService>(ctx.BOSContext);
            shareCenter.AddAssign(ctx.BOSContext, info);

        }

        /// <summary>
        /// 创建共享中心的任务
        /// </summary>
        /// <param name="ctx">动作上下文</param>
        /// <param name="assign">任务对象</param>
        private ASCAssign BuildASCAssign(ActionEventContext ctx, Assign assign, long shareCenterOrgId)
        {
            // Builds an ASCAssign in Waiting status with General priority, linked to the process
            // instance and the task of assign.
            ASCAssign ret = new ASCAssign();
            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // A single new id is taken from the T_ASC_Assign sequence and used as the record's
            // key.
            long ascAssignPkId = dbService.GetSequenceInt64(ctx.BOSContext, "T_ASC_Assign", 1).First();
            // The title and the content are both computed through the same WorkflowDynamicContext
            // built from the action context.
            WorkflowDynamicContext wfDataContext = new WorkflowDynamicContext(ctx);
            var title = GetTitle(ctx, wfDataContext);
            var content = GetContent(ctx, wfDataContext);
            // The content is cut to WorkflowMesContentLength with "..." as the suffix; the title
            // is stored as returned.
            var truncatedContent = StringUtils.SubStr(content, 0, KDConfiguration.Current.WorkflowMesContentLength, "...");
            ret.ASCAssignId = ascAssignPkId;
            ret.ProcInstId = assign.ProcessInstanceId;
            ret.AssignId = assign.AssignId;
            ret.CreateTime = GetSystemDateTime(ctx.BOSContext);
            ret.Priority = ASCAssignPriority.General;
            ret.Status = ASCAssignStatus.Waiting;
            ret.Title = title;
            ret.Content = truncatedContent;
            // FirstDistTime starts at DateTime.MinValue on every newly built record.
            ret.FirstDistTime = System.DateTime.MinValue;
            ret.ShareCenterId = shareCenterOrgId;
            // A null ShareCenterWork argument is stored as an empty string.
            ret.ShareCenterWork = ShareCenterWork == null ? "" : ShareCenterWork.GetValue(ctx);
            return ret;
        }


        public override void Assign(WorkflowElement consultElement)
        {
            // The base class copies the inherited approval settings first; then all six
            // share-center arguments are taken from consultElement.
            base.Assign(consultElement);
            var consultAction = consultElement as ShareServiceAction;
            this.ShareCenterId = consultAction.ShareCenterId;
            this.ShareCenterType = consultAction.ShareCenterType;
            this.ShareCenterWork = consultAction.ShareCenterWork;
            this.ShareConsignorOrgKey = consultAction.ShareConsignorOrgKey;
            this.ShareConsignorOrgName = consultAction.ShareConsignorOrgName;
            this.ShareEntrustType = consultAction.ShareEntrustType;
        }

        /// <summary>
        /// 校验参与人
        /// </summary>
        protected override void ValidateParticipant(ValidationStream stream)
        {
            // The base participant check is not called, so the only rule is that no participant
            // may list receivers; a single message is added however many participants have them.
            var validateParticipants = Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            if (validateParticipants != null)
            {
                if (validateParticipants.Any(i => i.Receivers != null && i.Receivers.Count > 0))
                {
                    stream.Append(this, ResManager.LoadKDString("参与人","002534030016738", SubSystemType.WF,new object[0]), ResManager.LoadKDString("共享服务动作无需设置“参与人”!", "002529030031765", (SubSystemType)2,new object[0]));
                }
            }
        }


        /// <summary>
        /// 动作设置校验
        /// </summary>
        public override void Validate(ValidationStream stream)
        {
            // The base checks always run, but the share-center checks below are skipped when
            // ValidateLevel is 99 or higher.
            base.Validate(stream);
            //做一些基础校验，如共享中心是否有值等
            if ((int)stream.ValidateLevel < 99)
            {
                string errInfo = string.Empty;
                // Entrust type "1", or no entrust type at all, means constant mode, which needs a
                // ShareCenterId above zero; a constant ShareCenterId of 0, for example, adds the
                // first message. Any other type is variable mode, which needs a non-empty
                // ShareConsignorOrgName.
                if (ShareEntrustType== null ||
                    ShareEntrustType.GetConstValue<string>() == "1")
                {
                    var shareCenterOrgId = ShareCenterId == null ? 0 : ShareCenterId.GetConstValue<long>();
                    if (shareCenterOrgId <= 0)
                    {
                        errInfo = ResManager.LoadKDString("业务委托为常量方式，请填写处理业务的共享中心。","002529030032063", (SubSystemType)2,new object[0]);
                    }
                }
                else
                {
                    var shareConsignorOrgName = ShareConsignorOrgName == null ? "" : ShareConsignorOrgName.GetConstValue<string>();
                    if (string.IsNullOrEmpty(shareConsignorOrgName))
                    {
                        errInfo = ResManager.LoadKDString("业务委托为变量方式，请填写委托组织，便于通过委托关系查询共享中心。","002529030032064", (SubSystemType)2,new object[0]);
                    }
                }
                // At most one message is appended, under the share center heading.
                if (!string.IsNullOrEmpty(errInfo))
                {
                    var src = ResManager.LoadKDString("共享中心","002529030032065", (SubSystemType)2,new object[0]);
                    stream.Append(this, src, errInfo);
                }
            }
        }
    }
}
