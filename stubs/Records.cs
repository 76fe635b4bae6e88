// Stand-in for the platform's workflow records (host): the workflow log, participant scheme
// types, rule expressions and the designer's name/value pairs. Not the product's code; only what
// src/ calls.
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

namespace Kingdee.BOS.Workflow.Models
{
    public enum ParticipantSchemeType { Fixed, Combination }

    /// <summary>A condition written as a script over the bill and the variables.</summary>
    [Serializable]
    public class RuleExpression
    {
        /// <summary>The condition as the designer shows it.</summary>
        public string FilterExpression { get; set; }
        /// <summary>The condition as a script.</summary>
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
