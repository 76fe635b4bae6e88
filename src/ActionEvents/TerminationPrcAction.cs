/*
 * Ends a process instance when run as a process-completion action, by clearing the instance's
 * Entries. The class also has builders for a waiting Assign and a matching ApprovalAssign, made
 * from the current activity and bill. In the branch that uses them, the action is put to sleep and
 * the pair is stored through IAssignmentRepository.CreateApprovalAssign. A static helper reads the
 * server time through ITimeService for the task's CreateTime.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using System;
using System.Diagnostics;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    [Serializable]
    [Kingdee.BOS.Orm.DataEntity.DataEntityType]
    [ActionEventType(ActionEventType.ProcessCompletion)]
    public class TerminationPrcAction : ActionEvent
    {
        protected override void Execute(ActionEventContext ctx)
        {
            //1.清空审批线，保证本次可以终止整个流程
            ctx.ProcessInstance.Entries.Clear();

            bool resubmit = false;
            if (resubmit) //流程在终止的情况下,用户可以重提
            {
                //2.休眠动作
                ctx.Sleep();

                //3.发送提交消息
                Assign assign = this.CreateAssign(ctx);
                ApprovalAssign approvalAssign = this.CreateApprovalAssign(ctx);
                IAssignmentRepository repository = RepositoryFactory
                    .GetService<IAssignmentRepository>(ctx.BOSContext);
                repository.CreateApprovalAssign(ctx.BOSContext, assign, approvalAssign);
            }
        }


        private Assign CreateAssign(ActionEventContext ctx)
        {
            // The new task starts in Waiting status, is sent by the current user, has no previous
            // approval task, and is named after this action.
            Assign assign = new Assign(new DynamicObject(Kingdee.BOS.Workflow.Assignment.Assign.AssignItemType))
            {
                ProcessInstanceId = ctx.ProcessInstanceId,
                ActivityInstanceId = ctx.ActivityInstanceId,
                ActionEventId = ActionEventId,
                CreateTime = GetSystemDateTime(ctx.BOSContext),
                Status = AssignStatus.Waiting,
                SenderId = Convert.ToString(ctx.BOSContext.UserId),
                ActivityName = ctx.Activity.Activity.DisplayName,
                AssignName = DisplayName,
                PreApprovalAssignId = string.Empty,
            };
            return assign;
        }

        private ApprovalAssign CreateApprovalAssign(ActionEventContext ctx)
        {
            // The approval part points at the bill by its form id and by the value at index 0 of
            // the active object, converted to a string. It switches off forwarding, pass-round,
            // locking, batch handling, choosing the next step, adding participants and timeout
            // handling, and takes DealTime from the server clock.
            ApprovalAssign approvalAssign = new ApprovalAssign(new DynamicObject(ApprovalAssign.ApprovalAssignType))
            {
                ObjectTypeId = ctx.BusinessInfo.GetForm().Id,
                KeyValue = Convert.ToString(ctx.BOSBill.ActiveObject[0]),
                VariableName = string.Empty,
                IsAllowForward = false,
                IsAllowPassRound = false,
                IsAllowLock = false,
                IsAllowBatchDeal = false,
                CanSpecifyNext = false,
                CanAddParticipant = false,
                NoticeType = 4,
                SendMailTime = 0,
                SendSMSTime = 0,
                CanTimeoutDeal = false,
                TimeoutHours = 0,
                TimeoutStrategy = FlowTimeoutStrategy.Suspend,
                AutoApproval = string.Empty,
                TimeOutDealWith = 0,
                DefaultResult = String.Empty,
                DealTime = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext)
            };
            return approvalAssign;
        }

        /// <summary>
        /// Reads the server's system time for the given context through ITimeService; CreateAssign
        /// uses it for CreateTime.
        /// </summary>
        internal static DateTime GetSystemDateTime(Context ctx)
        {
            ITimeService timeService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Kingdee.BOS.Contracts.ITimeService>(ctx);
            return timeService.GetSystemDateTime(ctx);
        }
    }
}
