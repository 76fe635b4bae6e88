// Stand-in for the workflow engine's flow simulation (host): the simulated action base, the
// simulation's process context and log, and its rule action. Not the product's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models;

namespace Kingdee.BOS.Workflow.Models.Enums
{
    public enum FlowDesignerVersion { V1 = 1, V2 = 2 }
}

namespace Kingdee.BOS.Workflow.WFTest
{
    /// <summary>A candidate outcome of a simulated approval step.</summary>
    public class WFTestPreApprovalItem
    {
        public int ActivityId { get; set; }
        public string ApprovalItem { get; set; }
        public string ApprovalItemName { get; set; }
        /// <summary>The outcomes to try at the activity: code and name.</summary>
        public Dictionary<string, string> ApprovalItems { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>The simulation's process context: the outcomes to try, per activity.</summary>
    public class WFTestProcessContext : MapContext
    {
        public List<WFTestPreApprovalItem> PreApprovalItems { get; set; } = new List<WFTestPreApprovalItem>();
    }

    /// <summary>An action as the simulation runs it: nothing is sent or saved.</summary>
    [Serializable]
    public abstract class WFTestActionEvent : ActionEvent
    {
        /// <summary>The outcomes that the simulated step can have.</summary>
        public virtual List<WFTestPreApprovalItem> GetApprovalItemList(Process testProcess) { return new List<WFTestPreApprovalItem>(); }

        /// <summary>The step is not simulated before the run (pre-test).</summary>
        public bool IsNotSupportPreTest { get; set; }

        /// <summary>The simulation keeps its own log.</summary>
        protected override void WriteActionEventExecuteLog(ActionEventContext ctx, JSONObject log)
        {
            if (log == null) return;
            lock (FlowSimulation.Log) FlowSimulation.Log.Add(new KeyValuePair<string, string>(ctx.ActivityInstanceId, log.ToJSONString()));
        }
    }

    /// <summary>
    /// The host's test run of a process: every action is replaced by its simulation element
    /// (actions without one are left out), each approval step gets the outcomes it can have and a
    /// rule taken from its first conditional outgoing line, and the process runs for the bill.
    /// </summary>
    public static class FlowSimulation
    {
        public static readonly List<KeyValuePair<string, string>> Log = new List<KeyValuePair<string, string>>();

        public static ProcessInstance Simulate(Context ctx, Process process, string formId, string keyValue, long originatorId = 0)
        {
            var test = new Process { Id = process.Id, DisplayName = process.DisplayName, FormId = process.FormId, ProcessType = process.ProcessType, FlowDesignerVersion = process.FlowDesignerVersion };
            foreach (var variable in process.Variables) if (!test.Variables.Contains(variable.Name)) test.Variables.Add(variable);
            var mapContext = new WFTestProcessContext();
            foreach (var activity in process.Activities)
            {
                var testActivity = test.AddActivity(new Activity { Id = activity.Id, DisplayName = activity.DisplayName });
                foreach (var variable in activity.Variables) testActivity.Variables.Add(variable);
                foreach (var action in activity.ActionEvents)
                {
                    var element = action.RunCreateBlankTestElement() as WFTestActionEvent;
                    if (element == null) continue;
                    testActivity.AddActionEvent(element);
                    var items = element.GetApprovalItemList(test);
                    if (items.Count > 0)
                        mapContext.PreApprovalItems.Add(new WFTestPreApprovalItem { ActivityId = activity.Id, ApprovalItems = items.ToDictionary(i => i.ApprovalItem, i => i.ApprovalItemName) });
                }
                var rule = process.Lines.FirstOrDefault(l => l.SourceId == activity.Id && !string.IsNullOrWhiteSpace(l.Condition));
                if (rule != null) testActivity.AddActionEvent(new WFTestRuleAction { RuleCondition = new RuleExpression { CompiledExpression = rule.Condition } });
            }
            test.Lines.AddRange(process.Lines);
            return WorkflowEngine.Start(ctx, test, formId, keyValue, originatorId, mapContext);
        }
    }

    /// <summary>The rule of an activity that the simulation checks for each outcome.</summary>
    [Serializable]
    public class WFTestRuleAction : ActionEvent
    {
        public RuleExpression RuleCondition { get; set; }
    }

    /// <summary>What a simulated step did: receivers, their posts and the result.</summary>
    public class WFTestActionEventLog
    {
        public string ActionName { get; set; }
        public string Title { get; set; }
        public string UserMemberConfig { get; set; }
        public string ReceiverNames { get; set; }
        public long ExecutorId { get; set; }
        public string ExecutorName { get; set; }
        public long ExecutorPostId { get; set; }
        public string ExecutorPostName { get; set; }
        public string ExecutorPostNames { get; set; }
        public Dictionary<long, string> Receivers { get; } = new Dictionary<long, string>();
        public Dictionary<long, string> ExecutorPosts { get; } = new Dictionary<long, string>();
        public string AssignResult { get; set; }
        public string AssignResultName { get; set; }
        public string MessageReceivers { get; set; }
        /// <summary>More values that a simulated step reports: key, caption, value and whether it is shown.</summary>
        public List<Tuple<string, string, object, bool>> CustomerProperties { get; } = new List<Tuple<string, string, object, bool>>();

        public void AddCustomerProperty(string key, string caption, object value, bool visible)
        {
            CustomerProperties.Add(Tuple.Create(key, caption, value, visible));
        }

        public JSONObject ToJSONObject()
        {
            var json = new JSONObject();
            foreach (var p in GetType().GetProperties()) json.Add(p.Name, p.GetValue(this));
            return json;
        }
    }

    /// <summary>The text context of a simulated step, with values the simulation sets.</summary>
    public class WFTestDynamicContext : WorkflowDynamicContext
    {
        public WFTestDynamicContext(ActionEventContext ctx) : base(ctx) { }
    }

    /// <summary>The "WF" object of a simulated rule condition: the step's context.</summary>
    public class WFTestWrapperForText
    {
        public WFTestWrapperForText(ActionEventContext ctx) { Context = ctx; }
        public ActionEventContext Context { get; }
    }

    /// <summary>What participant members read while a step is simulated.</summary>
    public class WFTestParticipantContext : WorkflowParticipantContext
    {
        public WFTestParticipantContext(ActionEventContext ctx) : base(ctx) { }
    }
}
