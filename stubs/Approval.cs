// Stand-in for the platform's approval assignments (host): tasks, approval settings, receivers,
// approval items, vote counting, delegation, the calendar and the share centre, kept in memory
// and written to the tables that the project's SQL reads. Not the product's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.Enums
{
    public enum FlowTimeoutStrategy { Suspend, AutoAgree }

    public enum EnumApprovalLevel { None, Form, Dynamic, Fixed }

    [Flags]
    public enum NoticeType { Mail = 1, SMS = 2, XunTong = 8 }

    public enum VoteType { Num, Percent }

    public enum WorkflowTypeEnum { Workflow, Approvalflow }
}

namespace Kingdee.BOS.Workflow.Models.EnumStatus
{
    public enum AssignStatus { Normal = 0, Completed = 1, Waiting = 2, UnConsult = 3 }

    public enum ApprovalItemStatus { Initial = 0, APPROVED = 1, Planned = 2 }

    public enum AssignResultApprovalType { None, SelectTypeApprove, SelectTypeReject }

    public enum ApprovalAssignResult { Consent, Reject, Pending, Agree, Terminate }

    public enum ProcessType { Workflow, Approvalflow, Approve }
}

namespace Kingdee.BOS.Workflow.Assignment
{
    public enum ReadStatus { Unread, Read }

    /// <summary>One choice of an approval: its code, name, kind and the operation it runs.</summary>
    [Serializable]
    public class AssignResult
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        public AssignResultApprovalType ApprovalType { get; set; }
        public string OperationKey { get; set; }
        public string OpinionDefaultValue { get; set; }
        /// <summary>1: choosing this result saves the bill first.</summary>
        public int bSave { get; set; }
    }

    [Serializable]
    public class AssignResultCollection : List<AssignResult>
    {
        public AssignResultCollection() { }
        public AssignResultCollection(IEnumerable<AssignResult> items) : base(items) { }
    }

    /// <summary>
    /// How the votes decide. A countersign completes once DesideResult has its votes (Deside), or
    /// once enough receivers have voted (Pass); a serial rule asks the receivers one after another.
    /// </summary>
    [Serializable]
    public class VoteRule
    {
        public bool IsCountersign { get; set; }
        public bool IsSerialModel { get; set; }
        public VoteType DesideType { get; set; }
        public int DetermineDeside { get; set; }
        public decimal PercentDeside { get; set; }
        public VoteType PassType { get; set; }
        public int DeterminePass { get; set; }
        public decimal PercentPass { get; set; }
        public string DesideResult { get; set; }
    }

    [Serializable]
    public class VoteRuleCollection : List<VoteRule>
    {
        public VoteRuleCollection() { }
        public VoteRuleCollection(IEnumerable<VoteRule> items) : base(items) { }
    }

    [Serializable]
    public class ReceiverPost
    {
        public long ReceiverPostId { get; set; }
    }

    /// <summary>A receiver of a task; a delegated task names the delegator in ConsignerId.</summary>
    [Serializable]
    public class Receiver
    {
        public long ReceiverId { get; set; }
        public long ConsignerId { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public List<ReceiverPost> ReceiverPosts { get; set; } = new List<ReceiverPost>();
        /// <summary>The delegates that act for this receiver; the stand-in's receivers are the delegates already.</summary>
        public List<Receiver> EntrustReceivers { get; set; } = new List<Receiver>();
    }

    /// <summary>A task of an activity instance.</summary>
    public class Assign : DataEntityBase
    {
        public static readonly DynamicObjectType AssignItemType = DynamicObjectType.Open("T_WF_ASSIGN");

        public Assign(DynamicObject obj) : base(obj) { }

        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public string ProcessInstanceId { get { return Get<string>("ProcessInstanceId"); } set { Set("ProcessInstanceId", value); } }
        public string ActivityInstanceId { get { return Get<string>("ActivityInstanceId"); } set { Set("ActivityInstanceId", value); } }
        public string ActionEventId { get { return Get<string>("ActionEventId"); } set { Set("ActionEventId", value); } }
        public int ActivityId { get { return Get<int>("ActivityId"); } set { Set("ActivityId", value); } }
        public DateTime CreateTime { get { return Get<DateTime>("CreateTime"); } set { Set("CreateTime", value); } }
        public AssignStatus Status { get { return Get<AssignStatus>("Status"); } set { Set("Status", value); } }
        public string SenderId { get { return Get<string>("SenderId"); } set { Set("SenderId", value); } }
        public LocaleValue ActivityName { get { return Get<LocaleValue>("ActivityName"); } set { Set("ActivityName", value); } }
        public LocaleValue AssignName { get { return Get<LocaleValue>("AssignName"); } set { Set("AssignName", value); } }
        public string PreApprovalAssignId { get { return Get<string>("PreApprovalAssignId"); } set { Set("PreApprovalAssignId", value); } }
        public string YZJMsgId { get { return Get<string>("YZJMsgId"); } set { Set("YZJMsgId", value); } }
        public string ReceiverNames { get { return Get<string>("ReceiverNames"); } set { Set("ReceiverNames", value); } }
        public string ContentClob { get { return Get<string>("ContentClob"); } set { Set("ContentClob", value); } }
        public List<long> AutoExecutedReceivers { get { return Get<List<long>>("AutoExecutedReceivers"); } set { Set("AutoExecutedReceivers", value); } }

        public DynamicObjectViewCollection<Receiver> Receivers
        {
            get
            {
                var receivers = Get<DynamicObjectViewCollection<Receiver>>("Receivers");
                if (receivers == null) Set("Receivers", receivers = new DynamicObjectViewCollection<Receiver>());
                return receivers;
            }
        }
    }

    /// <summary>The approval settings and the outcome of a task.</summary>
    public class ApprovalAssign : DataEntityBase
    {
        public static readonly DynamicObjectType ApprovalAssignType = DynamicObjectType.Open("T_WF_APPROVALASSIGN");

        public ApprovalAssign(DynamicObject obj) : base(obj) { }

        public string ApprovalAssignId { get { return Get<string>("ApprovalAssignId"); } set { Set("ApprovalAssignId", value); } }
        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public string ObjectTypeId { get { return Get<string>("ObjectTypeId"); } set { Set("ObjectTypeId", value); } }
        public string KeyValue { get { return Get<string>("KeyValue"); } set { Set("KeyValue", value); } }
        public string VariableName { get { return Get<string>("VariableName"); } set { Set("VariableName", value); } }
        public bool IsAllowForward { get { return Get<bool>("IsAllowForward"); } set { Set("IsAllowForward", value); } }
        public bool IsAllowAddsign { get { return Get<bool>("IsAllowAddsign"); } set { Set("IsAllowAddsign", value); } }
        public bool IsAllowPassRound { get { return Get<bool>("IsAllowPassRound"); } set { Set("IsAllowPassRound", value); } }
        public bool IsAllowLock { get { return Get<bool>("IsAllowLock"); } set { Set("IsAllowLock", value); } }
        public bool IsAllowBatchDeal { get { return Get<bool>("IsAllowBatchDeal"); } set { Set("IsAllowBatchDeal", value); } }
        public bool CanSpecifyNext { get { return Get<bool>("CanSpecifyNext"); } set { Set("CanSpecifyNext", value); } }
        public bool CanAddParticipant { get { return Get<bool>("CanAddParticipant"); } set { Set("CanAddParticipant", value); } }
        public bool ApprovalWithGUI { get { return Get<bool>("ApprovalWithGUI"); } set { Set("ApprovalWithGUI", value); } }
        public bool IsMustMobileApproval { get { return Get<bool>("IsMustMobileApproval"); } set { Set("IsMustMobileApproval", value); } }
        public bool IsRejectStartNode { get { return Get<bool>("IsRejectStartNode"); } set { Set("IsRejectStartNode", value); } }
        public bool IsNowSend { get { return Get<bool>("IsNowSend"); } set { Set("IsNowSend", value); } }
        public int NoticeType { get { return Get<int>("NoticeType"); } set { Set("NoticeType", value); } }
        public int SendMailTime { get { return Get<int>("SendMailTime"); } set { Set("SendMailTime", value); } }
        public int SendSMSTime { get { return Get<int>("SendSMSTime"); } set { Set("SendSMSTime", value); } }
        public int SendXunTongTime { get { return Get<int>("SendXunTongTime"); } set { Set("SendXunTongTime", value); } }
        public int SendMailMinute { get { return Get<int>("SendMailMinute"); } set { Set("SendMailMinute", value); } }
        public int SendSMSMinute { get { return Get<int>("SendSMSMinute"); } set { Set("SendSMSMinute", value); } }
        public int SendXunTongMinute { get { return Get<int>("SendXunTongMinute"); } set { Set("SendXunTongMinute", value); } }
        public bool CanTimeoutDeal { get { return Get<bool>("CanTimeoutDeal"); } set { Set("CanTimeoutDeal", value); } }
        public int TimeoutHours { get { return Get<int>("TimeoutHours"); } set { Set("TimeoutHours", value); } }
        public int TimeoutMinute { get { return Get<int>("TimeoutMinute"); } set { Set("TimeoutMinute", value); } }
        public int RepeatNoticeMinute { get { return Get<int>("RepeatNoticeMinute"); } set { Set("RepeatNoticeMinute", value); } }
        public int RepeatNoticeMax { get { return Get<int>("RepeatNoticeMax"); } set { Set("RepeatNoticeMax", value); } }
        public FlowTimeoutStrategy TimeoutStrategy { get { return Get<FlowTimeoutStrategy>("TimeoutStrategy"); } set { Set("TimeoutStrategy", value); } }
        public string AutoApproval { get { return Get<string>("AutoApproval"); } set { Set("AutoApproval", value); } }
        public long TimeOutDealWith { get { return Get<long>("TimeOutDealWith"); } set { Set("TimeOutDealWith", value); } }
        public string DefaultResult { get { return Get<string>("DefaultResult"); } set { Set("DefaultResult", value); } }
        public VoteRuleCollection Rule { get { return Get<VoteRuleCollection>("Rule"); } set { Set("Rule", value); } }
        public AssignResultCollection ApprovalAction { get { return Get<AssignResultCollection>("ApprovalAction") ?? new AssignResultCollection(); } set { Set("ApprovalAction", value); } }
        public int RejectReturnAct { get { return Get<int>("RejectReturnAct"); } set { Set("RejectReturnAct", value); } }
        public long CalendarId { get { return Get<long>("CalendarId"); } set { Set("CalendarId", value); } }
        public DateTime DealTime { get { return Get<DateTime>("DealTime"); } set { Set("DealTime", value); } }
        public decimal DealDateHours { get { return Get<decimal>("DealDateHours"); } set { Set("DealDateHours", value); } }
        /// <summary>The code of the result once the approval is complete.</summary>
        public string Result { get { return Get<string>("Result"); } set { Set("Result", value); } }
        public LocaleValue ResultName { get { return Get<LocaleValue>("ResultName"); } set { Set("ResultName", value); } }
        public string Disposition { get { return Get<string>("Disposition"); } set { Set("Disposition", value); } }
    }

    /// <summary>One receiver's part of an approval: the vote, the opinion and when.</summary>
    public class ApprovalItem : DataEntityBase
    {
        public static readonly DynamicObjectType ApprovalItemType = DynamicObjectType.Open("T_WF_APPROVALITEM");

        public ApprovalItem() : this(new DynamicObject(ApprovalItemType)) { }
        public ApprovalItem(DynamicObject obj) : base(obj) { }

        public string ApprovalItemId { get { return Get<string>("ApprovalItemId"); } set { Set("ApprovalItemId", value); } }
        public string ApprovalAssignId { get { return Get<string>("ApprovalAssignId"); } set { Set("ApprovalAssignId", value); } }
        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public DateTime OpenTime { get { return Get<DateTime>("OpenTime"); } set { Set("OpenTime", value); } }
        public ReadStatus ReadStatus { get { return Get<ReadStatus>("ReadStatus"); } set { Set("ReadStatus", value); } }
        public ApprovalItemStatus Status { get { return Get<ApprovalItemStatus>("Status"); } set { Set("Status", value); } }
        public long ReceiverId { get { return Get<long>("ReceiverId"); } set { Set("ReceiverId", value); } }
        public long ReceiverPostId { get { return Get<long>("ReceiverPostId"); } set { Set("ReceiverPostId", value); } }
        public string ActionResult { get { return Get<string>("ActionResult"); } set { Set("ActionResult", value); } }
        public LocaleValue ResultName { get { return Get<LocaleValue>("ResultName"); } set { Set("ResultName", value); } }
        public string Disposition { get { return Get<string>("Disposition"); } set { Set("Disposition", value); } }
        public DateTime CompletedTime { get { return Get<DateTime>("CompletedTime"); } set { Set("CompletedTime", value); } }
        public bool Automatic { get { return Get<bool>("Automatic"); } set { Set("Automatic", value); } }
        public AssignResultApprovalType ActionResultType { get { return Get<AssignResultApprovalType>("ActionResultType"); } set { Set("ActionResultType", value); } }
    }

    /// <summary>The bill fields that an approval's outcome is written back to.</summary>
    public class WfWriteBackDefine
    {
        public WfWriteBackDefine(string userField, string ideaField, string ideaTypeField, string ideaTimeField, string nodeNameField)
        {
            UserField = userField;
            IdeaField = ideaField;
            IdeaTypeField = ideaTypeField;
            IdeaTimeField = ideaTimeField;
            NodeNameField = nodeNameField;
        }

        public string UserField { get; }
        public string IdeaField { get; }
        public string IdeaTypeField { get; }
        public string IdeaTimeField { get; }
        public string NodeNameField { get; }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A list of records viewed as objects.</summary>
    [Serializable]
    public class DynamicObjectViewCollection<T> : List<T>
    {
    }
}

namespace Kingdee.BOS.Workflow.Models.ApprovalAssignment
{
    /// <summary>The users that one member of a participant scheme stands for.</summary>
    public class ActualParticipants
    {
        public string SchemeId { get; set; }
        public string SchemeName { get; set; }
        public IMember ParticipantsDefinition { get; set; }
        public List<UserMember> ActualUserMember { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.ShareCenter
{
    using Kingdee.BOS.Orm.DataEntity;

    public enum ASCEntrustType { Variable = 0, Constant = 1 }

    public enum ASCAssignPriority { General }

    public enum ASCAssignStatus { Waiting, Completed }

    /// <summary>A task handed to the share centre, stored as a record.</summary>
    public class ASCAssign : DynamicObject
    {
        public static readonly DynamicObjectType ASCAssignType = DynamicObjectType.Open("T_ASC_ASSIGN");

        public ASCAssign() : base(ASCAssignType) { }

        public long ASCAssignId { get { return (long)(this["ASCAssignId"] ?? 0L); } set { this["ASCAssignId"] = value; } }
        public string ProcInstId { get { return (string)this["ProcInstId"]; } set { this["ProcInstId"] = value; } }
        public string AssignId { get { return (string)this["AssignId"]; } set { this["AssignId"] = value; } }
        public DateTime CreateTime { get { return (DateTime)(this["CreateTime"] ?? DateTime.MinValue); } set { this["CreateTime"] = value; } }
        public ASCAssignPriority Priority { get { return (ASCAssignPriority)(this["Priority"] ?? ASCAssignPriority.General); } set { this["Priority"] = value; } }
        public ASCAssignStatus Status { get { return (ASCAssignStatus)(this["Status"] ?? ASCAssignStatus.Waiting); } set { this["Status"] = value; } }
        public string Title { get { return (string)this["Title"]; } set { this["Title"] = value; } }
        public string Content { get { return (string)this["Content"]; } set { this["Content"] = value; } }
        public DateTime FirstDistTime { get { return (DateTime)(this["FirstDistTime"] ?? DateTime.MinValue); } set { this["FirstDistTime"] = value; } }
        public long ShareCenterId { get { return (long)(this["ShareCenterId"] ?? 0L); } set { this["ShareCenterId"] = value; } }
        public string ShareCenterWork { get { return (string)this["ShareCenterWork"]; } set { this["ShareCenterWork"] = value; } }
    }

    /// <summary>A task that the share centre has still to distribute.</summary>
    public class UnDistAssignInfo
    {
        public UnDistAssignInfo(string objectTypeId, string keyValue, string shareCenterType, ASCAssign assign)
        {
            ObjectTypeId = objectTypeId;
            KeyValue = keyValue;
            ShareCenterType = shareCenterType;
            Assign = assign;
        }

        public string ObjectTypeId { get; }
        public string KeyValue { get; }
        public string ShareCenterType { get; }
        public ASCAssign Assign { get; }
    }
}

namespace Kingdee.BOS.Workflow.Contracts.Repositories
{
    using Kingdee.BOS.Workflow.Engine;

    public partial interface IAssignmentRepository
    {
        List<Receiver> CreateReceiver(ActionEventContext ctx, IList<UserMember> users, DynamicObjectCollection consignRules, string title, string content);
        DynamicObjectCollection GetConsignInfo(Context ctx, long templateId, int activityId);
        long GetReceiverIDByApprovalAssignID(Context ctx, string approvalAssignId, bool isCompleted);
        string GetPreApprovalAssignId(Context ctx, string procInstId, string backActInstIds);
        int GetLastRejectReturnActId(Context ctx, Assign assign, ApprovalAssign approvalAssign);
        void CreateApprovalAssign(Context ctx, Assign assign, ApprovalAssign approvalAssign);
        ApprovalAssign GetApprovalAssignById(Context ctx, string approvalAssignId);
        long GetAutoExecutePostId(Context ctx, long receiverId, string assignId);
        bool CheckApprovalPolicy(Context ctx, ApprovalItem item, ApprovalAssign policy, ref string resultId, ref string disposition, bool isAutoExecute);
        void SaveApprovalItem(Context ctx, ApprovalItem item);
        void Finish(Context ctx, string assignId);
        void FinishApprovalAssign(Context ctx, string approvalAssignId, string resultId, LocaleValue resultName, string disposition);
        void SubmitWriteBack(Context ctx, WfWriteBackDefine define, Assign assign, ApprovalAssign approvalAssign, ApprovalItem item);
    }

    public static class RepositoryFactory
    {
        public static T GetService<T>(Context ctx) { return Kingdee.BOS.Contracts.ServiceFactory.GetService<T>(ctx); }
    }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    using Kingdee.BOS.Core.DynamicForm;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Workflow.Models.ShareCenter;

    public interface IAssignmentService
    {
        List<long> GetCompletedReceiversByApprovalItemId(Context ctx, string approvalAssignId);
        string GetLastRejectActInstId(Context ctx, string procInstId);
        List<Tuple<string, bool>> GetRejectActInstList(Context ctx, string procInstId);
        AssignResultApprovalType GetLastApprovalType(Context ctx, string procInstId, long userId);
        bool IsAutoExcuteByBackActinstId(Context ctx, List<string> backActInstIds, List<long> receiverIds, out List<long> handlers);
        List<ValidationErrorInfo> ValidateMustInput(Context ctx, BusinessInfo businessInfo, object[] pkValues, OperateOption option);
        void WriteActionEventErrorLog(Context ctx, IOperationResult result, string actInstId, string title);
        string CreateApprovalUrl(Context ctx, string userId, string assignId, ProcessType processType, int localeId);
        object GetObjectActivityInstances(Context ctx, string formId, string keyValue, Assign assign, ApprovalAssign approvalAssign, ApprovalItem item);
    }

    public interface ICalendarService
    {
        long GetCalendarByTemplate(Context ctx, long templateId);
        long GetCalendarByOrg(Context ctx, long orgId);
        double GetPredictWorkHours(Context ctx, long calendarId, DateTime dealTime);
    }

    public partial interface IWFInvokeOperationService
    {
        IOperationResult InvokeService(Context ctx, string operationKey, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, bool isAutoExecute);
    }

    public partial interface IShareCenterService
    {
        void AddAssign(Context ctx, UnDistAssignInfo info);
        /// <summary>The share centre that handles the form's business entrusted by the organisation.</summary>
        long GetShareCenterOrgId(Context ctx, string formId, long consignorOrgId);
    }
}
