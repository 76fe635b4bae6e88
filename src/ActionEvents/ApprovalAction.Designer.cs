using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.Workflow;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public partial class ApprovalAction : ActionEvent, ISupportInitialize
    {
        /// <summary>
        /// This checks the approver schemes in order and reports only the first scheme-level
        /// problem, because each such problem returns at once. Rows whose member could not be
        /// resolved are the exception: every one of them is reported.
        /// </summary>
        protected virtual void ValidateParticipant(ValidationStream stream)
        {
            IEnumerable<ActionParticipant> constValue = this.Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            if (constValue == null || constValue.Count<ActionParticipant>() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“参与人”没有设置参与人方案!", "002534030016741", SubSystemType.WF, new object[0]));
                return;
            }
            // A condition is only meaningful for choosing between schemes, so a lone scheme that
            // has a filter expression is rejected.
            if (constValue.Count<ActionParticipant>() == 1 && constValue.First<ActionParticipant>().Condition != null && !string.IsNullOrWhiteSpace(constValue.First<ActionParticipant>().Condition.FilterExpression))
            {
                stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), ResManager.LoadKDString("只有一个参与人方案，无需设置条件。", "002534030023945", SubSystemType.WF, new object[0]));
                return;
            }
            foreach (ActionParticipant actionParticipant in constValue)
            {
                if (actionParticipant.Receivers == null || actionParticipant.Receivers.Count == 0)
                {
                    stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”没有设置参与人纬度!", "002534030016789", SubSystemType.WF, new object[0]), actionParticipant.Name));
                    return;
                }
                // A group scheme is judged only by its first CombinationMember. Other receivers in
                // the same scheme are not checked here.
                if (actionParticipant.SchemeType == ParticipantSchemeType.Combination)
                {
                    CombinationMember combinationMember = actionParticipant.Receivers.FirstOrDefault((IMember t) => t is CombinationMember) as CombinationMember;
                    if (combinationMember == null)
                    {
                        stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”参与人组合没有纬度!", "002534030016795", SubSystemType.WF, new object[0]), actionParticipant.Name));
                        return;
                    }
                    if (combinationMember.MemberRow.Count == 0)
                    {
                        stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”没有参与人组合纬度!", "002534030016801", SubSystemType.WF, new object[0]), actionParticipant.Name));
                        return;
                    }
                    if (!ApprovalAction.CheckBracket(combinationMember))
                    {
                        stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”参与人组合括号设置不匹配!", "002534030016807", SubSystemType.WF, new object[0]), actionParticipant.Name));
                        return;
                    }
                    // Every row with a null Member is reported without stopping, so the user sees
                    // all rows that need to be chosen again.
                    foreach (CombinationMemberRow item in combinationMember.MemberRow)
                    {
                        if (item.Member == null)
                        {
                            stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), string.Format(ResManager.LoadKDString("参与人组合_维度{0}={1}值设置有误，请重新选择。", "002534030023946", SubSystemType.WF, new object[0]), item.Participant, item.Remark));
                        }
                    }
                    // A group scheme skips the plain-member count below.
                    continue;
                }
                // A non-group scheme must hold at least one member that is not a
                // CombinationMember. A list made only of combinations counts as empty here.
                int plainMemberCount = actionParticipant.Receivers.Count((IMember t) => !(t is CombinationMember));
                if (plainMemberCount == 0)
                {
                    stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”没有设置参与人纬度!", "002534030016789", SubSystemType.WF, new object[0]), actionParticipant.Name));
                    return;
                }
            }
        }

        /// <summary>
        /// Each k-th row with an opening "(" is paired with the k-th row with a closing ")", both
        /// counted in row order. The pairing passes only when the two counts are equal and every
        /// opening row sits at or before its paired closing row. One row may carry both brackets,
        /// because equal indexes pass. For example, rows ["(", "", ")"] pair index 0 with index 2
        /// and pass. Rows [")", "", "("] pair index 2 with index 0 and fail.
        /// </summary>
        private static bool CheckBracket(CombinationMember member)
        {
            CombinationMemberRow[] openingRows = (from t in member.MemberRow
                                                  where t.LeftBracket == "("
                                                  select t).ToArray<CombinationMemberRow>();
            CombinationMemberRow[] closingRows = (from t in member.MemberRow
                                                  where t.RightBracket == ")"
                                                  select t).ToArray<CombinationMemberRow>();
            if (openingRows.Length != closingRows.Length)
            {
                return false;
            }
            // Both arrays keep the row order of MemberRow, so the i-th element of each is the i-th
            // bracket of that kind.
            for (int i = 0; i < openingRows.Length; i++)
            {
                int openingIndex = member.MemberRow.IndexOf(openingRows[i]);
                int closingIndex = member.MemberRow.IndexOf(closingRows[i]);
                // A closing bracket that comes before its paired opening bracket makes the
                // combination invalid, even when the counts match.
                if (openingIndex > closingIndex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// On import, members that the user repository does not return as valid are removed. If no
        /// scheme list is usable, the single Receivers argument is cleaned instead.
        /// </summary>
        public override void ImportValidate(Context ctx, ValidationStream stream)
        {
            base.ImportValidate(ctx, stream);
            // This branch is taken when Participants is null or when any scheme has null
            // Receivers. In that case only Receivers is cleaned, and the schemes are left as they
            // are.
            if (this.IsParticipantsNull(this.Participants))
            {
                // With no Receivers either, there is nothing to clean.
                if (this.Receivers == null)
                {
                    return;
                }
                IEnumerable<IMember> constValue = this.Receivers.GetConstValue<IEnumerable<IMember>>();
                List<IMember> list = constValue.ToList<IMember>();
                IUserRepository userRepository = RepositoryFactory.GetService<IUserRepository>(ctx);
                list = userRepository.GetValidMember(ctx, constValue);
                // The cleaned list replaces the stored constant, so any members found invalid are
                // dropped from the element.
                this.Receivers.SetConstValue(list);
                return;
            }
            IEnumerable<ActionParticipant> participants = this.Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            foreach (ActionParticipant actionParticipant in participants)
            {
                IEnumerable<IMember> receivers = actionParticipant.Receivers;
                receivers.ToList<IMember>();
                IUserRepository userRepository = RepositoryFactory.GetService<IUserRepository>(ctx);
                // Each scheme's receivers are replaced by the valid subset, which may be empty.
                // The empty case is not reported here.
                actionParticipant.Receivers = userRepository.GetValidMember(ctx, receivers);
            }
            // The same scheme objects are stored back, so the cleaned receivers become part of the
            // element.
            this.Participants.SetConstValue(participants);
        }

        /// <summary>
        /// The result variable must be a string variable of the activity. The form and key
        /// variables may be string variables of either the process or the activity.
        /// </summary>
        private void CheckVariables(ValidationStream stream, IEnumerable<Variable> procVars, IEnumerable<Variable> actVars)
        {
            List<Variable> list = new List<Variable>();
            list.AddRange(procVars);
            list.AddRange(actVars);
            // An unset argument gives an empty name. The name must match a variable of type
            // string, not just any variable.
            string resultVarName = (this.VariableName != null && this.VariableName.GetVariable(null) != null) ? this.VariableName.GetVariable(null).VarName : "";
            // The search covers actVars only, so a process-level variable with the same name does
            // not satisfy the approval item.
            if ((from v in actVars
                 where v.Name == resultVarName && v.VariableType == typeof(string)
                 select v).Count<Variable>() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“审批项”不能为空!", "002534030016681", SubSystemType.WF, new object[0]));
            }
            string formIdVarName = (this.FormId != null && this.FormId.GetVariable(null) != null) ? this.FormId.GetVariable(null).VarName : "";
            // The search covers process and activity variables together.
            if ((from v in list
                 where v.Name == formIdVarName && v.VariableType == typeof(string)
                 select v).Count<Variable>() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("单据变量", "002534030016702", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“单据变量”不能为空!", "002534030016705", SubSystemType.WF, new object[0]));
            }
            string formKeyVarName = (this.FormKey != null && this.FormKey.GetVariable(null) != null) ? this.FormKey.GetVariable(null).VarName : "";
            if ((from v in list
                 where v.Name == formKeyVarName && v.VariableType == typeof(string)
                 select v).Count<Variable>() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("单据编码变量", "002534030016708", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“单据编码变量”不能为空!", "002534030016711", SubSystemType.WF, new object[0]));
            }
        }

        /// <summary>
        /// This copies every approval setting from another approval step. Arguments are assigned by
        /// reference, so both steps hold the same argument objects.
        /// </summary>
        public override void Assign(WorkflowElement consultElement)
        {
            base.Assign(consultElement);
            ApprovalAction approvalAction = consultElement as ApprovalAction;
            // A step of any other type is refused with an exception rather than being copied in
            // part.
            if (approvalAction == null)
            {
                throw new NullReferenceException("consult ApprovalAction cann't be null");
            }
            this.FormId = approvalAction.FormId;
            this.FormKey = approvalAction.FormKey;
            this.VariableName = approvalAction.VariableName;
            this.Actions = approvalAction.Actions;
            this.MessageTitle = approvalAction.MessageTitle;
            this.MessageContent = approvalAction.MessageContent;
            this.ApprovalLevel = approvalAction.ApprovalLevel;
            this.VoteRule = approvalAction.VoteRule;
            this.DefaultResult = approvalAction.DefaultResult;
            this.Receivers = approvalAction.Receivers;
            this.Participants = approvalAction.Participants;
            this.IsAllowForward = approvalAction.IsAllowForward;
            this.IsAllowAddsign = approvalAction.IsAllowAddsign;
            this.IsAllowPassRound = approvalAction.IsAllowPassRound;
            this.IsAllowLock = approvalAction.IsAllowLock;
            this.IsAllowBatchDeal = approvalAction.IsAllowBatchDeal;
            this.CanSpecifyNext = approvalAction.CanSpecifyNext;
            this.CanAddParticipant = approvalAction.CanAddParticipant;
            this.ApprovalWithGUI = approvalAction.ApprovalWithGUI;
            this.JumpNoReceiver = approvalAction.JumpNoReceiver;
            this.CanReject = approvalAction.CanReject;
            this.IsRejectStartNode = approvalAction.IsRejectStartNode;
            this.Esignature = approvalAction.Esignature;
            this.IsMobileEsignature = approvalAction.IsMobileEsignature;
            this.CanJump = approvalAction.CanJump;
            this.IsMailNotice = approvalAction.IsMailNotice;
            this.IsSMSNotice = approvalAction.IsSMSNotice;
            this.IsXunTongNotice = approvalAction.IsXunTongNotice;
            this.SendMailTime = approvalAction.SendMailTime;
            this.SendSMSTime = approvalAction.SendSMSTime;
            this.SendXunTongTime = approvalAction.SendXunTongTime;
            this.SendMailMinute = approvalAction.SendMailMinute;
            this.SendSMSMinute = approvalAction.SendSMSMinute;
            this.SendXunTongMinute = approvalAction.SendXunTongMinute;
            this.CanTimeoutDeal = approvalAction.CanTimeoutDeal;
            this.TimeoutHours = approvalAction.TimeoutHours;
            this.TimeoutMinute = approvalAction.TimeoutMinute;
            this.TimeoutStrategy = approvalAction.TimeoutStrategy;
            this.AutoApproval = approvalAction.AutoApproval;
            this.TimeOutDealWith = approvalAction.TimeOutDealWith;
            this.NodeNameWrite = approvalAction.NodeNameWrite;
            this.NodeNameWriteKey = approvalAction.NodeNameWriteKey;
            this.ApprovalItemWrite = approvalAction.ApprovalItemWrite;
            this.ApprovalItemWriteKey = approvalAction.ApprovalItemWriteKey;
            this.ApprovalOpinionWrite = approvalAction.ApprovalOpinionWrite;
            this.ApprovalOpinionWriteKey = approvalAction.ApprovalOpinionWriteKey;
            this.ApprovaltimeWrite = approvalAction.ApprovaltimeWrite;
            this.ApprovaltimeWriteKey = approvalAction.ApprovaltimeWriteKey;
            this.ApprovalUsersWrite = approvalAction.ApprovalUsersWrite;
            this.ApprovalUsersWriteKey = approvalAction.ApprovalUsersWriteKey;
            this.RepeatNoticeMax = approvalAction.RepeatNoticeMax;
            this.RepeatNoticeMinute = approvalAction.RepeatNoticeMinute;
            this.IsRepeatSend = approvalAction.IsRepeatSend;
            this.IsMustMobileApproval = approvalAction.IsMustMobileApproval;
            this.ForbidAutoExecute = approvalAction.ForbidAutoExecute;
            this.IsNowSend = approvalAction.IsNowSend;
        }

        /// <summary>
        /// The three variable bindings are always reset to the process variables FormId and
        /// KeyValue and the activity variable ActionResult. The option flags are filled only when
        /// missing, so existing choices survive.
        /// </summary>
        public override void InitDefault()
        {
            base.InitDefault();
            InArgument<string> formIdArg = new InArgument<string>();
            formIdArg.Expression = new VariableExpression(VariableScope.Process, "FormId");
            this.FormId = formIdArg;
            InArgument<string> formKeyArg = new InArgument<string>();
            formKeyArg.Expression = new VariableExpression(VariableScope.Process, "KeyValue");
            this.FormKey = formKeyArg;
            OutArgument<string> resultArg = new OutArgument<string>();
            resultArg.Expression = new VariableExpression(VariableScope.Activity, "ActionResult");
            this.VariableName = resultArg;
            if (this.IsAllowForward == null)
            {
                this.IsAllowForward = new InArgument<bool>();
                this.IsAllowForward.SetConstValue(true);
            }
            if (this.IsAllowBatchDeal == null)
            {
                this.IsAllowBatchDeal = new InArgument<bool>();
                this.IsAllowBatchDeal.SetConstValue(true);
            }
            if (this.CanSpecifyNext == null)
            {
                this.CanSpecifyNext = new InArgument<bool>();
                this.CanSpecifyNext.SetConstValue(true);
            }
            if (this.TimeoutStrategy == null)
            {
                this.TimeoutStrategy = new InArgument<FlowTimeoutStrategy>();
                // The default value of FlowTimeoutStrategy is used as the starting strategy.
                this.TimeoutStrategy.SetConstValue(default(FlowTimeoutStrategy));
            }
        }

        protected override void InitDisplayName()
        {
            base.DisplayName = MultiLangUtil.LoadUseLanguageValue(base.BOSContext, "审核", "002534030023878", SubSystemType.WF, new object[0]);
        }

        /// <summary>
        /// Defaults for a newly created step. Only null arguments are filled, so values already set
        /// are kept. Specifying the next step and rejecting are allowed by default. Every other
        /// option listed here starts off.
        /// </summary>
        public override void NewElementDefault()
        {
            base.NewElementDefault();
            // InitDefault may already have set CanSpecifyNext, and then this block is skipped.
            if (this.CanSpecifyNext == null)
            {
                this.CanSpecifyNext = new InArgument<bool>();
                ((Argument)this.CanSpecifyNext).Expression = new ConstExpression(true);
            }
            if (this.CanReject == null)
            {
                this.CanReject = new InArgument<bool>();
                ((Argument)this.CanReject).Expression = new ConstExpression(true);
            }
            if (this.IsRejectStartNode == null)
            {
                this.IsRejectStartNode = new InArgument<bool>();
                ((Argument)this.IsRejectStartNode).Expression = new ConstExpression(false);
            }
            if (this.Esignature == null)
            {
                this.Esignature = new InArgument<bool>();
                ((Argument)this.Esignature).Expression = new ConstExpression(false);
            }
            if (this.IsMobileEsignature == null)
            {
                this.IsMobileEsignature = new InArgument<bool>();
                ((Argument)this.IsMobileEsignature).Expression = new ConstExpression(false);
            }
            if (this.CanJump == null)
            {
                this.CanJump = new InArgument<bool>();
                ((Argument)this.CanJump).Expression = new ConstExpression(false);
            }
            if (this.ApprovalWithGUI == null)
            {
                this.ApprovalWithGUI = new InArgument<bool>();
                ((Argument)this.ApprovalWithGUI).Expression = new ConstExpression(false);
            }
            if (this.IsMailNotice == null)
            {
                this.IsMailNotice = new InArgument<bool>();
                ((Argument)this.IsMailNotice).Expression = new ConstExpression(false);
            }
            if (this.IsSMSNotice == null)
            {
                this.IsSMSNotice = new InArgument<bool>();
                ((Argument)this.IsSMSNotice).Expression = new ConstExpression(false);
            }
            if (this.IsXunTongNotice == null)
            {
                this.IsXunTongNotice = new InArgument<bool>();
                ((Argument)this.IsXunTongNotice).Expression = new ConstExpression(false);
            }
            if (this.IsMustMobileApproval == null)
            {
                this.IsMustMobileApproval = new InArgument<bool>();
                ((Argument)this.IsMustMobileApproval).Expression = new ConstExpression(false);
            }
            if (this.IsNowSend == null)
            {
                this.IsNowSend = new InArgument<bool>();
                ((Argument)this.IsNowSend).Expression = new ConstExpression(false);
            }
        }

        /// <summary>
        /// The result is true when the scheme list is missing or when any scheme has no receiver
        /// list. Callers then fall back to the older single Receivers argument.
        /// </summary>
        private bool IsParticipantsNull(InArgument<IEnumerable<ActionParticipant>> participants)
        {
            if (participants == null)
            {
                return true;
            }
            IEnumerable<ActionParticipant> constValue = participants.GetConstValue<IEnumerable<ActionParticipant>>();
            // A scheme with an empty, non-null receiver list does not count as null.
            return constValue.Any((ActionParticipant t) => t.Receivers == null);
        }

        /// <summary>
        /// This gathers the receivers of all schemes into one flat list, so a member in several
        /// schemes appears more than once. Receivers outside the schemes are not included.
        /// </summary>
        public List<IMember> GetMembers()
        {
            // With no schemes the result is an empty list, never null.
            if (this.Participants == null)
            {
                return new List<IMember>();
            }
            IEnumerable<ActionParticipant> constValue = this.Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            List<IMember> list = new List<IMember>();
            foreach (ActionParticipant actionParticipant in constValue)
            {
                if (actionParticipant.Receivers != null)
                    list.AddRange(actionParticipant.Receivers);
            }
            return list;
        }

        internal static DateTime GetSystemDateTime(Context ctx)
        {
            ITimeService service = ServiceFactory.GetService<ITimeService>(ctx);
            return service.GetSystemDateTime(ctx);
        }

        public void BeginInit()
        {
        }

        /// <summary>
        /// After loading, a step that has only a Receivers list is turned into one default scheme.
        /// That scheme has an empty condition and holds those receivers. Later code can then rely
        /// on Participants.
        /// </summary>
        public void EndInit()
        {
            // Existing schemes are never overwritten. With neither value set, Participants stays
            // null.
            if (this.Participants == null && this.Receivers != null)
            {
                ActionParticipant actionParticipant = new ActionParticipant(new LocaleValue(ResManager.LoadKDString("缺省方案", "002534030023947", SubSystemType.WF, new object[0])));
                actionParticipant.Condition = new RuleExpression();
                // The scheme holds its own list built from the receivers, so later changes to that
                // list do not replace the Receivers constant.
                actionParticipant.Receivers = this.Receivers.GetConstValue<IEnumerable<IMember>>().ToList<IMember>();
                this.Participants = new InArgument<IEnumerable<ActionParticipant>>();
                this.Participants.SetConstValue(new ActionParticipant[]
                {
                    actionParticipant
                });
            }
        }
    }
}
