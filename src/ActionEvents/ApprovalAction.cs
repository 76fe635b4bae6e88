/*
 * Defines a workflow action that creates an approval task at a node. It works out who must approve
 * and saves the assignment with its consign rules and ready approval items. It then either
 * approves automatically or sends notices. The many InArgument properties are node settings, read
 * per run against the ActionEventContext, as Execute does with ForbidAutoExecute. Execute runs in
 * a fixed order: build the ApprovalAssign policy, resolve and check receivers, filter consign
 * rules, build and save the Assign, try auto-approval, notify, then reread the saved assignment.
 * The activity is woken only when no receiver passes validation or the saved assignment already
 * has a result.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Engine;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 创建审批任务(任务的发送、处理和完成节点)
    /// </summary>
    [Serializable()]
    [ActionEventType(ActionEventType.None)]
    [DataEntityType]
    [PropertyForm("WF_D_ApprovalAction")]
    public partial class ApprovalAction : ActionEvent, System.ComponentModel.ISupportInitialize
    {

        /// <summary>
        /// Sets ApprovalLevel to None, so a newly built node holds the same value that the
        /// DefaultValue attribute on that property declares.
        /// </summary>
        public ApprovalAction()
        {
            ApprovalLevel = EnumApprovalLevel.None;
        }
        private StringBuilder suspendedMsg = new StringBuilder();
        public const String ASSIGNNAME = "AssignResultName";
        private List<string> AutoExecuteLog = new List<string>();



        /// <summary>
        /// formdata
        /// </summary>
        [ComplexProperty]
        public InArgument<String> FormId
        {
            get;
            set;
        }

        /// <summary>
        /// 意见名称
        /// </summary>
        [ComplexProperty]
        public InArgument<String> NodeNameWrite
        {
            get;
            set;
        }
        /// <summary>
        /// Each ...Write setting has a ...WriteKey partner with the same prefix. Both are string
        /// arguments read per run, like the other InArgument settings.
        /// </summary>
        [ComplexProperty]
        public InArgument<String> NodeNameWriteKey
        {
            get;
            set;
        }

        /// <summary>
        /// 写批准项
        /// </summary>
        [ComplexProperty]
        public InArgument<String> ApprovalItemWrite
        {
            get;
            set;
        }

        [ComplexProperty]
        public InArgument<String> ApprovalItemWriteKey
        {
            get;
            set;
        }

        /// <summary>
        /// 写批准人员
        /// </summary>
        [ComplexProperty]
        public InArgument<String> ApprovalUsersWrite
        {
            get;
            set;
        }

        [ComplexProperty]
        public InArgument<String> ApprovalUsersWriteKey
        {
            get;
            set;
        }

        /// <summary>
        /// 写批准时间
        /// </summary>
        [ComplexProperty]
        public InArgument<String> ApprovaltimeWrite
        {
            get;
            set;
        }

        [ComplexProperty]
        public InArgument<String> ApprovaltimeWriteKey
        {
            get;
            set;
        }
        /// <summary>
        /// 写批准意见
        /// </summary>
        [ComplexProperty]
        public InArgument<String> ApprovalOpinionWrite
        {
            get;
            set;
        }

        [ComplexProperty]
        public InArgument<String> ApprovalOpinionWriteKey
        {
            get;
            set;
        }



        [ComplexProperty]
        public InArgument<string> FormKey
        {
            get;
            set;
        }


        /// <summary>
        /// This is an OutArgument, unlike the InArgument settings around it, so it is a value the
        /// action sets rather than reads.
        /// </summary>
        [ComplexProperty]
        public OutArgument<String> VariableName
        {
            get;
            set;
        }

        /// <summary>
        /// 审批操作
        /// </summary>
        [ComplexProperty]
        public InArgument<IEnumerable<AssignResult>> Actions
        {
            get;
            set;
        }

        /// <summary>
        /// 审批等级（动态/固定/自选等级）
        /// </summary>
        [SimpleProperty]
        [System.ComponentModel.DefaultValue(EnumApprovalLevel.None)]
        public virtual EnumApprovalLevel ApprovalLevel
        {
            // This is a SimpleProperty rather than an InArgument, so it is a fixed value on the
            // node and is not read against the context. It is virtual, so a subclass may override
            // it.
            get;
            set;
        }

        /// <summary>
        /// 消息标题
        /// </summary>
        [ComplexProperty]
        public InArgument<String> MessageTitle
        {
            get;
            set;
        }
        /// <summary>
        /// 消息内容
        /// </summary>
        [ComplexProperty]
        public InArgument<String> MessageContent
        {
            get;
            set;
        }

        /// <summary>
        /// 表决规则
        /// </summary>
        [ComplexProperty]
        public InArgument<IEnumerable<VoteRule>> VoteRule
        {
            get;
            set;
        }

        /// <summary>
        /// 默认意见（当前节点）
        /// </summary>
        [ComplexProperty]
        public InArgument<String> DefaultResult
        {
            get;
            set;
        }

        /// <summary>
        /// 允许加锁
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsAllowLock
        {
            get;
            set;
        }

        /// <summary>
        /// 允许抄送转发
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsAllowForward
        {
            get;
            set;
        }

        /// <summary>
        /// 允许加签
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsAllowAddsign
        {
            get;
            set;
        }

        /// <summary>
        /// 允许传阅
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsAllowPassRound
        {
            get;
            set;
        }

        /// <summary>
        /// 允许批量处理
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsAllowBatchDeal
        {
            get;
            set;
        }

        /// <summary>
        /// 允许指定下个审批人
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> CanSpecifyNext
        {
            get;
            set;
        }

        /// <summary>
        /// 允许增减审批人
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> CanAddParticipant
        {
            get;
            set;
        }

        /// <summary>
        /// 跳过不存在的审批人
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> JumpNoReceiver
        {
            get;
            set;
        }

        /// <summary>
        /// 允许驳回
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> CanReject
        {
            get;
            set;
        }

        /// <summary>
        /// 驳回到发起人节点
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsRejectStartNode
        {
            get;
            set;
        }

        /// <summary>
        /// 允许手写签名
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> Esignature
        {
            get;
            set;
        }

        /// <summary>
        /// 手写签名是否允许上传图片
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsMobileEsignature
        {
            get;
            set;
        }

        /// <summary>
        /// 允许打开业务界面审批
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> ApprovalWithGUI
        {
            get;
            set;
        }

        /// <summary>
        /// 允许手工跳转下一审批节点
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> CanJump
        {
            get;
            set;
        }

        /// <summary>
        /// 是否强制要求移动端审批
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsMustMobileApproval
        {
            get;
            set;
        }

        /// <summary>
        /// 被禁止自动审批
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> ForbidAutoExecute
        {
            get;
            set;
        }

        [ComplexProperty]
        public InArgument<bool> IsNowSend { get; set; }


        /// <summary>
        /// 审批人Member
        /// IEnumerable&lt;Member&gt;
        /// </summary>
        /// <remarks>
        /// 建议使用 Participants(IEnumerable&lt;ActionParticipant&gt;)
        /// </remarks>
        [ComplexProperty]
        [Obsolete("此属性请不要使用")]
        public InArgument<IEnumerable<IMember>> Receivers
        {
            get;
            set;
        }

        /// <summary>
        /// 审批人IParticipant
        /// IEnumerable&lt;IParticipant&gt;
        /// </summary>
        [ComplexProperty]
        public InArgument<IEnumerable<ActionParticipant>> Participants
        {
            get;
            set;
        }



        /// <summary>
        /// 是否使用邮件提醒
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsMailNotice
        {
            get;
            set;
        }

        /// <summary>
        /// 是否使用短信提醒
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsSMSNotice
        {
            get;
            set;
        }

        /// <summary>
        /// 是否使用迅通提醒
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsXunTongNotice
        {
            get;
            set;
        }

        /// <summary>
        /// 发邮件时间点
        /// </summary>
        [ComplexProperty]
        public InArgument<int> SendMailTime
        {
            get;
            set;
        }

        /// <summary>
        /// 发短信时间点
        /// </summary>
        [ComplexProperty]
        public InArgument<int> SendSMSTime
        {
            get;
            set;
        }

        /// <summary>
        /// 发迅通时间点
        /// </summary>
        [ComplexProperty]
        public InArgument<int> SendXunTongTime
        {
            get;
            set;
        }

        /// <summary>
        /// 发邮件时间点分钟
        /// </summary>
        [ComplexProperty]
        public InArgument<int> SendMailMinute
        {
            get;
            set;
        }

        /// <summary>
        /// 发短信时间点分钟
        /// </summary>
        [ComplexProperty]
        public InArgument<int> SendSMSMinute
        {
            get;
            set;
        }

        /// <summary>
        /// 发迅通时间点分钟
        /// </summary>
        [ComplexProperty]
        public InArgument<int> SendXunTongMinute
        {
            get;
            set;
        }


        /// <summary>
        /// 可超时处理
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> CanTimeoutDeal
        {
            get;
            set;
        }

        /// <summary>
        /// 超时小时数
        /// </summary>
        [ComplexProperty]
        public InArgument<int> TimeoutHours
        {
            get;
            set;
        }

        /// <summary>
        /// 超时分钟数
        /// </summary>
        [ComplexProperty]
        public InArgument<int> TimeoutMinute
        {
            get;
            set;
        }

        /// <summary>
        /// 超时策略，使用默认意见审批/提醒审批人
        /// </summary>
        [ComplexProperty]
        public InArgument<FlowTimeoutStrategy> TimeoutStrategy
        {
            get;
            set;
        }

        /// <summary>
        /// 自动审批
        /// </summary>
        [ComplexProperty]
        public InArgument<string> AutoApproval
        {
            get;
            set;
        }

        /// <summary>
        /// 超时待办超处理人 
        /// </summary>
        [ComplexProperty]
        public InArgument<long> TimeOutDealWith
        {
            get;
            set;
        }

        [ComplexProperty]
        public InArgument<Boolean> IsRepeatSend
        {
            get;
            set;
        }
        [ComplexProperty]
        public InArgument<int> RepeatNoticeMinute
        {
            get;
            set;
        }
        [ComplexProperty]
        public InArgument<int> RepeatNoticeMax
        {
            get;
            set;
        }


        #region [审批队列的方法]

        /// <summary>
        /// 创建审批任务：解析参与人，保存任务及审批分配，能自动审批时自动审批，否则发送通知。
        /// PreExecute 已让节点休眠；审批完成时节点被唤醒。
        /// </summary>
        protected override void Execute(ActionEventContext ctx)
        {
            // The policy built here supplies ApprovalAssignId and DefaultResult to later steps. It
            // must exist before receivers are resolved and before the assignment is saved and read
            // back.
            var policy = CreateApprovalAssign(ctx);
            IList<UserMember> users = GetReceiveUsers(ctx, policy);
            // ValidateReceiver takes the list by ref and may replace it. Every later step
            // therefore uses the validated list, not the one GetReceiveUsers returned.
            if (!ValidateReceiver(ctx, policy, ref users))
            {
                // Nobody to approve and the step may jump: the default result is set, so the
                // activity goes on.
                ctx.WakeupAsync();
                return;
            }
            // ToList fixes the result of the specify-next-handler step once. BuildAssign and the
            // endless-loop check then read the same receivers.
            users = GetRecieverBySpecifyNextHandler(users).ToList();

            // This one repository serves four steps: consign lookup, saving ready approval items,
            // and rereading the assignment at the end.
            var repository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            // Consign rules are looked up by the instance's template id, converted to Int64,
            // together with the current activity id. The rules are therefore per node, not per
            // process.
            var consignRules = repository.GetConsignInfo(ctx.BOSContext, Convert.ToInt64(ctx.ProcessInstance.TempleteId), ctx.ActivityId);
            // A rule that may not act for the originator is dropped where the consigner is the originator.
            foreach (var rule in consignRules.Where(r => Convert.ToInt64(r["FNOTALLOWENTRUSTSPONSOR"]) > 0 && Convert.ToInt64(r["FCONSIGNER"]) == ctx.ProcessInstance.OriginatorId).ToList())
            {
                // The matching rules are copied with ToList before the loop. Removing them from
                // consignRules would otherwise change the collection under the running Where
                // query.
                consignRules.Remove(rule);
            }
            // The assignment is built from the filtered rules, so a rule removed above never
            // reaches the saved Assign.
            var assign = BuildAssign(ctx, users, consignRules);
            // The assignment is saved before approval items are stored and before any
            // auto-approval. Those steps, and the final reread by ApprovalAssignId, then work on a
            // stored record.
            SaveAssign(ctx, policy, assign);
            // Each ready approval item is saved on its own through the repository, in the order
            // BuildReadyApprovalItems returns them.
            BuildReadyApprovalItems(ctx, assign, policy).ForEach(item => repository.SaveApprovalItem(ctx.BOSContext, item));

            // Both stay null unless an auto-approval check matches. A null autoResult below means
            // no automatic approval is tried.
            List<long> autoReceivers = null;
            string autoResult = null;
            // An unset ForbidAutoExecute argument counts as false. Auto-approval is skipped only
            // when the argument exists and evaluates to true for this context.
            if (ForbidAutoExecute == null || !ForbidAutoExecute.GetValue(ctx))
            {
                ApprovalAssign prePolicyResult;
                // The policy-based check runs first. The originator-based check runs only when it
                // fails, so when both could apply the result comes from the policy.
                if (NeedAutoExecute(ctx, assign, policy, null, out prePolicyResult, out autoReceivers))
                {
                    autoResult = prePolicyResult.Result;
                }
                else if (NeedAutoExecuteBySponsor(ctx, assign, policy, null))
                {
                    // In the originator case the originator's id is the single auto receiver, and
                    // the node's DefaultResult is used as the approval result.
                    autoReceivers = new List<long> { ctx.ProcessInstance.OriginatorId };
                    autoResult = policy.DefaultResult;
                }
            }
            // This stays false when no auto result was chosen, or when AutoExecute returns false.
            // In both cases the normal notices below are sent.
            bool autoExecuted = false;
            if (autoResult != null)
            {
                // The endless-loop check runs before AutoExecute. It is given both the full
                // receiver list and the ids about to be approved automatically.
                ActionEndlessLoopTracker.CheckEndlessLoop(ctx, users, autoReceivers);
                autoExecuted = AutoExecute(ctx, assign, policy, null, autoResult, autoReceivers);
            }
            // AutoExecute sends the notices itself when it leaves the task open.
            if (!autoExecuted)
            {
                // SenderId is stored as a string and parsed here. long.Parse throws on a
                // non-numeric value, which would stop Execute after the assignment and items were
                // already saved.
                SendMessage(ctx, assign, long.Parse(assign.SenderId));
                // The mobile notice gets the policy as well as the assignment, unlike SendMessage.
                SendMobileMessage(ctx, assign, policy);
            }
            // The assignment is read back from the repository rather than taken from local state,
            // because AutoExecute may have written a result to it. A null or empty Result means
            // the task is still waiting for people.
            if (string.IsNullOrEmpty(repository.GetApprovalAssignById(ctx.BOSContext, policy.ApprovalAssignId).Result))
            {
                // Auto receivers are passed only when autoExecuted is true. If an auto result was
                // found but AutoExecute returned false, null is passed instead.
                CreateBroadCast(ctx, assign, autoExecuted ? autoReceivers : null);
            }
            else
            {
                // Approved without a person: the activity goes on. A wake-up that AutoExecute
                // queued already finds it awake.
                ctx.WakeupAsync();
            }
        }




        /// <summary>
        /// 发送审批任务
        /// </summary>
        /// <param name="ctx">流程上下文</param>
        /// <param name="item">审批任务</param>
        private static void SendMobileMessage(ActionEventContext ctx, Assign item, ApprovalAssign policy = null)
        {
            // The policy defaults to null, so a caller without an ApprovalAssign can still send
            // the mobile message. Execute always passes its own policy.
            var repo = RepositoryFactory.GetService<IMobileMessageRepository>(ctx.BOSContext);
            // The repository gets the business info and the bill from the context along with the
            // assignment, so the message can be built from the current document.
            repo.SendAssignmentMessage(ctx.BOSContext, ctx.BusinessInfo, ctx.BOSBill, item, policy);
        }

        #endregion

    }
}
