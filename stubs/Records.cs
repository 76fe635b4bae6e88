// Stand-in for the platform's workflow records (host): logs, messages, members, participant
// settings and assignments, each a record whose values live in a DynamicObject.
// Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Enums;

namespace Kingdee.BOS.Workflow
{
    public enum LogType { Normal, Info, Error, ApprovalMessage, BOSLogicException, Color0Fatal, Color2Normal }

    public enum WorkflowModule { WF, Workflow, Approval, Message, Mail, Action, AutoSubmitAction }

    /// <summary>One entry of the workflow log.</summary>
    public class WfLog : DataEntityBase
    {
        public static readonly DynamicObjectType WfLogItemType = DynamicObjectType.Open("T_WF_LOG");

        public WfLog() : this(new DynamicObject(WfLogItemType)) { }
        public WfLog(DynamicObject obj) : base(obj) { }

        public LogType LogType { get { return Get<LogType>("LogType"); } set { Set("LogType", value); } }
        public WorkflowModule Module { get { return Get<WorkflowModule>("Module"); } set { Set("Module", value); } }
        public string ProcInstId { get { return Get<string>("ProcInstId"); } set { Set("ProcInstId", value); } }
        public string ActInstId { get { return Get<string>("ActInstId"); } set { Set("ActInstId", value); } }
        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public string Description { get { return Get<string>("Description"); } set { Set("Description", value); } }
        public bool AppendProcInfo { get { return Get<bool>("AppendProcInfo"); } set { Set("AppendProcInfo", value); } }
        public string EmailResend { get { return Get<string>("EmailResend"); } set { Set("EmailResend", value); } }
        public string ResendEmailInfo { get { return Get<string>("ResendEmailInfo"); } set { Set("ResendEmailInfo", value); } }

        public override string ToString() { return LogType + " [" + Module + "] " + (Description ?? "").Trim(); }
    }
}

namespace Kingdee.BOS.WorkflowMember
{
    /// <summary>Something that resolves to users: a user, a role, a post, a variable ...</summary>
    public interface IMember
    {
        string Id { get; set; }
        string Name { get; set; }
    }

    [Serializable]
    public class UserMember : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models
{
    public enum ParticipantSchemeType { Fixed, Combination, MemberSetScheme, ParticipantGroup, TeamSolutionRuleProcessing }

    /// <summary>A condition written as a script over the bill and the variables.</summary>
    [Serializable]
    public class RuleExpression
    {
        public string CompiledExpression { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.Design
{
    /// <summary>A name and value offered to the designer's pickers.</summary>
    [Serializable]
    public class ProcessContextKeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class WFKeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Enums
{
    public enum FlowTimeoutStrategy { Suspend, AutoAgree }
}

namespace Kingdee.BOS.Workflow.Models.EnumStatus
{
    public enum AssignStatus { Waiting, Normal, UnConsult, Completed }
}

namespace Kingdee.BOS.Workflow.Assignment
{
    /// <summary>A task of an activity instance.</summary>
    public class Assign : DataEntityBase
    {
        public static readonly DynamicObjectType AssignItemType = DynamicObjectType.Open("T_WF_ASSIGN");

        public Assign(DynamicObject obj) : base(obj) { }

        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public string ProcessInstanceId { get { return Get<string>("ProcessInstanceId"); } set { Set("ProcessInstanceId", value); } }
        public string ActivityInstanceId { get { return Get<string>("ActivityInstanceId"); } set { Set("ActivityInstanceId", value); } }
        public string ActionEventId { get { return Get<string>("ActionEventId"); } set { Set("ActionEventId", value); } }
        public DateTime CreateTime { get { return Get<DateTime>("CreateTime"); } set { Set("CreateTime", value); } }
        public AssignStatus Status { get { return Get<AssignStatus>("Status"); } set { Set("Status", value); } }
        public string SenderId { get { return Get<string>("SenderId"); } set { Set("SenderId", value); } }
        public LocaleValue ActivityName { get { return Get<LocaleValue>("ActivityName"); } set { Set("ActivityName", value); } }
        public LocaleValue AssignName { get { return Get<LocaleValue>("AssignName"); } set { Set("AssignName", value); } }
        public string PreApprovalAssignId { get { return Get<string>("PreApprovalAssignId"); } set { Set("PreApprovalAssignId", value); } }
    }

    /// <summary>The approval settings of a task.</summary>
    public class ApprovalAssign : DataEntityBase
    {
        public static readonly DynamicObjectType ApprovalAssignType = DynamicObjectType.Open("T_WF_APPROVALASSIGN");

        public ApprovalAssign(DynamicObject obj) : base(obj) { }

        public string ObjectTypeId { get { return Get<string>("ObjectTypeId"); } set { Set("ObjectTypeId", value); } }
        public string KeyValue { get { return Get<string>("KeyValue"); } set { Set("KeyValue", value); } }
        public string VariableName { get { return Get<string>("VariableName"); } set { Set("VariableName", value); } }
        public bool IsAllowForward { get { return Get<bool>("IsAllowForward"); } set { Set("IsAllowForward", value); } }
        public bool IsAllowPassRound { get { return Get<bool>("IsAllowPassRound"); } set { Set("IsAllowPassRound", value); } }
        public bool IsAllowLock { get { return Get<bool>("IsAllowLock"); } set { Set("IsAllowLock", value); } }
        public bool IsAllowBatchDeal { get { return Get<bool>("IsAllowBatchDeal"); } set { Set("IsAllowBatchDeal", value); } }
        public bool CanSpecifyNext { get { return Get<bool>("CanSpecifyNext"); } set { Set("CanSpecifyNext", value); } }
        public bool CanAddParticipant { get { return Get<bool>("CanAddParticipant"); } set { Set("CanAddParticipant", value); } }
        public int NoticeType { get { return Get<int>("NoticeType"); } set { Set("NoticeType", value); } }
        public int SendMailTime { get { return Get<int>("SendMailTime"); } set { Set("SendMailTime", value); } }
        public int SendSMSTime { get { return Get<int>("SendSMSTime"); } set { Set("SendSMSTime", value); } }
        public bool CanTimeoutDeal { get { return Get<bool>("CanTimeoutDeal"); } set { Set("CanTimeoutDeal", value); } }
        public int TimeoutHours { get { return Get<int>("TimeoutHours"); } set { Set("TimeoutHours", value); } }
        public FlowTimeoutStrategy TimeoutStrategy { get { return Get<FlowTimeoutStrategy>("TimeoutStrategy"); } set { Set("TimeoutStrategy", value); } }
        public string AutoApproval { get { return Get<string>("AutoApproval"); } set { Set("AutoApproval", value); } }
        public int TimeOutDealWith { get { return Get<int>("TimeOutDealWith"); } set { Set("TimeOutDealWith", value); } }
        public string DefaultResult { get { return Get<string>("DefaultResult"); } set { Set("DefaultResult", value); } }
        public DateTime DealTime { get { return Get<DateTime>("DealTime"); } set { Set("DealTime", value); } }
    }
}

namespace Kingdee.BOS.Workflow.Contracts.Repositories
{
    using Kingdee.BOS.Workflow.Assignment;

    public interface IAssignmentRepository
    {
        void CreateApprovalAssign(Context ctx, Assign assign, ApprovalAssign approvalAssign);
    }

    public static class RepositoryFactory
    {
        public static T GetService<T>(Context ctx) { return Kingdee.BOS.Contracts.ServiceFactory.GetService<T>(ctx); }
    }
}
