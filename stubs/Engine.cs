// Stand-in for the workflow engine (host): process and activity instances, the action-event
// context, and a small runner that executes a process for a bill the way the engine does:
// PreExecute, Execute, execute log; Sleep parks an activity until it is woken, then
// ExecuteAfterWakeup runs and the process goes on. Not the product's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.States;
using Kingdee.BOS.Workflow.Providers;
using Kingdee.BOS.Workflow.Scripts;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.Models.EnumStatus
{
    public enum MapResult { Undertaking = 0, Finished = 1, Suspended = 2, Aborted = 3 }
}

namespace Kingdee.BOS.Workflow.Models.States
{
    public enum MapStateResult { Undertaking = 0, Execute = 1, Sleeping = 2 }
}

namespace Kingdee.BOS.Workflow.Kernel
{
    public class WorkflowKernelException : Exception
    {
        public WorkflowKernelException(string message) : base(message) { }
    }
}

namespace Kingdee.BOS.Workflow.Engine
{
    /// <summary>The process definition that an instance runs.</summary>
    public class ProcessDefinition
    {
        public ProcessDefinition(Process process) { Process = process; }
        public Process Process { get; }
    }

    /// <summary>The activity definition that an activity instance runs.</summary>
    public class ActivityDefinition
    {
        public ActivityDefinition(Activity activity) { Activity = activity; }
        public Activity Activity { get; }
    }

    [Serializable]
    public class VariableInstance
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    [Serializable]
    public class VariableInstanceCollection : KeyedCollection<string, VariableInstance>
    {
        public VariableInstanceCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        protected override string GetKeyForItem(VariableInstance item) { return item.Name; }

        public VariableInstanceCollection(VariableCollection variables) : this()
        {
            foreach (var v in variables) Add(new VariableInstance { Name = v.Name, Value = v.GetDefaultValue() });
        }

        /// <summary>Sets a declared variable; an undeclared name is refused.</summary>
        public bool TrySetValue(string name, object value)
        {
            if (name == null || !Contains(name)) return false;
            this[name].Value = value;
            return true;
        }

        public bool TryGetValue(string name, out object value)
        {
            value = null;
            if (name == null || !Contains(name)) return false;
            value = this[name].Value;
            return true;
        }
    }

    /// <summary>A running element: its variables can be set by name.</summary>
    public abstract class ElementInstance
    {
        public VariableInstanceCollection VariableInstances { get; set; }

        public bool TrySetMember(string name, object value) { return VariableInstances.TrySetValue(name, value); }
    }

    /// <summary>No participant was found for a step; the instance is suspended with this message.</summary>
    public class WFNoMemberException : WorkflowException
    {
        public WFNoMemberException(string message) : base(message) { }
    }

    public class ProcessInstance : ElementInstance
    {
        private readonly Dictionary<string, object> _customerVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string MapInstanceId { get; set; }
        public string TempleteId { get; set; }
        public string FormId { get; set; }
        public string KeyValue { get; set; }
        public long OriginatorId { get; set; }
        public MapResult Result { get; set; }
        /// <summary>The outgoing lines that the instance follows once the current activity is done.</summary>
        public List<Line> Entries { get; } = new List<Line>();
        public Dictionary<int, List<UserMember>> SpecifyActivityHandler { get; set; }
        public List<ActivityInstance> ActivityInstances { get; } = new List<ActivityInstance>();
        /// <summary>Why the instance stopped, when an action failed.</summary>
        public string Error { get; set; }
        internal Process Process { get; set; }
        internal MapContext MapContext { get; set; }

        public object GetCustomerVariable(string name)
        {
            object value;
            return _customerVariables.TryGetValue(name, out value) ? value : null;
        }

        public void SetCustomerVariable(string name, object value) { _customerVariables[name] = value; }
    }

    public class ActivityInstance : ElementInstance
    {
        public string StateInstanceId { get; set; }
        public int MapStateId { get; set; }
        public MapStateResult Result { get; set; }
        public string BackActivityInstanceIds { get; set; } = string.Empty;
        public string LastActionEventId { get; set; }
        public LocaleValue ActivityName { get { return Activity?.DisplayName; } }
        public bool IsSleeping { get; internal set; }
        internal Activity Activity { get; set; }
        /// <summary>The context that the activity's actions run with.</summary>
        public ActionEventContext Context { get; internal set; }
    }

    public class MapContext
    {
        public bool DiscardAndRun { get; set; }
        public bool IsDiscardAndRun() { return DiscardAndRun; }
    }

    public class MapStateContext
    {
        public MapContext MapContext { get; set; } = new MapContext();
        public bool IsForceExecute { get; set; }
        internal ActionEventContext ActionEventContext { get; set; }

        public bool EvaluateToBool(BOSExpression expression, BOSExpressionContext expressionContext)
        {
            return ObjectUtils.Object2Bool(ScriptEngine.Evaluate(ActionEventContext, expression.Expression, expressionContext));
        }
    }

    public class ActionEventContext
    {
        public Context BOSContext { get; set; }
        private BOSDynamicRow _bosBill;
        /// <summary>The bill; read while null (an action let it go), it is loaded again for the instance.</summary>
        public BOSDynamicRow BOSBill
        {
            get { return _bosBill ?? (_bosBill = ProcessInstance == null ? null : ServiceProvider.Bill.GetBill(BOSContext, ProcessInstance.KeyValue, ProcessInstance.FormId)); }
            set { _bosBill = value; }
        }
        public BusinessInfo BusinessInfo { get; set; }
        public ProcessInstance ProcessInstance { get; set; }
        public ActivityInstance ActivityInstance { get; set; }
        public ProcessDefinition Process { get; set; }
        public ActivityDefinition Activity { get; set; }
        public Dictionary<string, object> ActivitySession { get; set; } = new Dictionary<string, object>();
        public MapStateContext MapStateContext { get; set; }
        /// <summary>The context of the whole run: the simulation puts its own here.</summary>
        public MapContext MapContext { get { return MapStateContext?.MapContext; } }

        public string ProcessInstanceId { get { return ProcessInstance?.MapInstanceId; } }
        public string ActivityInstanceId { get { return ActivityInstance?.StateInstanceId; } }
        /// <summary>The process (template version) that the instance runs.</summary>
        public string ProcessId { get { return ProcessInstance?.TempleteId; } }
        public int ActivityId { get { return Activity?.Activity.Id ?? 0; } }

        /// <summary>Parks the activity: the process waits until the activity is woken.</summary>
        public void Sleep()
        {
            ActivityInstance.IsSleeping = true;
            ActivityInstance.Result = MapStateResult.Sleeping;
        }

        /// <summary>Parks the activity after a failed action, so that it can be handled and woken.</summary>
        public void SleepAfterError() { Sleep(); }

        public object ExecuteScript(BOSExpression expression)
        {
            return ScriptEngine.Execute(this, expression);
        }

        /// <summary>Writes an activity or process variable, else an instance-wide custom value.</summary>
        public bool TrySetValue(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (ActivityInstance != null && ActivityInstance.VariableInstances.TrySetValue(name, value)) return true;
            if (ProcessInstance.VariableInstances.TrySetValue(name, value)) return true;
            ProcessInstance.SetCustomerVariable(name, value);
            return true;
        }

        /// <summary>Reads an activity or process variable, a custom value, or a field of the bill.</summary>
        public bool TryGetValue(string name, out object value)
        {
            if (ActivityInstance != null && ActivityInstance.VariableInstances.TryGetValue(name, out value)) return true;
            if (ProcessInstance.VariableInstances.TryGetValue(name, out value)) return true;
            value = ProcessInstance.GetCustomerVariable(name);
            if (value != null) return true;
            return ScriptEngine.TryGetBillField(this, name, out value);
        }

        internal object GetVariable(VariableScope scope, string name)
        {
            object value;
            switch (scope)
            {
                case VariableScope.Activity:
                    return ActivityInstance.VariableInstances.TryGetValue(name, out value) ? value : null;
                case VariableScope.Process:
                    return ProcessInstance.VariableInstances.TryGetValue(name, out value) ? value : null;
                case VariableScope.Data:
                    return ScriptEngine.TryGetBillField(this, name, out value) ? value : null;
                case VariableScope.ExecuteInput:
                    // The input the instance runs for: its bill's form and key.
                    if (StringUtils.EqualsIgnoreCase(name, "FormId")) return ProcessInstance.FormId;
                    if (StringUtils.EqualsIgnoreCase(name, "KeyValue")) return ProcessInstance.KeyValue;
                    return ProcessInstance.GetCustomerVariable(name);
                default:
                    return ProcessInstance.GetCustomerVariable(name);
            }
        }

        internal void SetVariable(VariableScope scope, string name, object value)
        {
            switch (scope)
            {
                case VariableScope.Activity:
                    ActivityInstance.VariableInstances.TrySetValue(name, value);
                    break;
                case VariableScope.Process:
                    ProcessInstance.VariableInstances.TrySetValue(name, value);
                    break;
                case VariableScope.Data:
                    BusinessInfo.GetField(name).DynamicProperty.SetValue(BOSBill.ActiveObject, value);
                    break;
                default:
                    ProcessInstance.SetCustomerVariable(name, value);
                    break;
            }
        }

        internal object EvaluateScript(string script)
        {
            return ScriptEngine.Evaluate(this, script, null);
        }
    }

    /// <summary>
    /// Runs process instances for bills: the activities in line order, each activity's action events
    /// in the engine's order. Instances live in memory for the life of the host.
    /// </summary>
    public static partial class WorkflowEngine
    {
        private static readonly Dictionary<string, ProcessInstance> Instances = new Dictionary<string, ProcessInstance>();
        private static int _sequence;

        public static ProcessInstance Start(Context ctx, Process process, string formId, string keyValue, long originatorId = 0, MapContext mapContext = null)
        {
            var instance = new ProcessInstance
            {
                MapInstanceId = NextId(),
                TempleteId = process.Id ?? "0",
                FormId = formId,
                KeyValue = keyValue,
                OriginatorId = originatorId != 0 ? originatorId : ctx.UserId,
                Result = MapResult.Undertaking,
                VariableInstances = new VariableInstanceCollection(process.Variables),
                Process = process,
                MapContext = mapContext ?? new MapContext(),
            };
            // The instance is bound to the bill through its FormId and KeyValue variables.
            instance.VariableInstances.TrySetValue("FormId", formId);
            instance.VariableInstances.TrySetValue("KeyValue", keyValue);
            lock (Instances) Instances[instance.MapInstanceId] = instance;
            var first = process.Activities.FirstOrDefault(a => !process.Lines.Any(l => l.TargetId == a.Id)) ?? process.Activities.First();
            RunFrom(ctx, instance, first);
            return instance;
        }

        public static ProcessInstance GetInstance(string procInstId)
        {
            lock (Instances) { ProcessInstance p; return Instances.TryGetValue(procInstId ?? "", out p) ? p : null; }
        }

        public static ActivityInstance FindActivityInstance(string actInstId)
        {
            lock (Instances)
                return Instances.Values.SelectMany(p => p.ActivityInstances).FirstOrDefault(a => a.StateInstanceId == actInstId);
        }

        /// <summary>Wakes a sleeping activity: ExecuteAfterWakeup runs, then the process goes on.</summary>
        public static bool Wakeup(string actInstId)
        {
            var actInst = FindActivityInstance(actInstId);
            if (actInst == null || !actInst.IsSleeping) return false;
            var ctx = actInst.Context;
            lock (ctx.ProcessInstance)
            {
                if (!actInst.IsSleeping) return false;
                actInst.IsSleeping = false;
                try
                {
                    foreach (var action in actInst.Activity.ActionEvents) action.RunExecuteAfterWakeup(ctx);
                }
                catch (Exception ex)
                {
                    Fail(ctx.ProcessInstance, ex);
                    return true;
                }
                if (actInst.IsSleeping) return true;
                actInst.Result = MapStateResult.Execute;
                var next = NextActivity(ctx);
                if (next != null) RunFrom(ctx.BOSContext, ctx.ProcessInstance, next);
                else Finish(ctx.ProcessInstance);
            }
            return true;
        }

        private static void RunFrom(Context bosCtx, ProcessInstance instance, Activity activity)
        {
            lock (instance)
            {
                while (activity != null && instance.Result == MapResult.Undertaking)
                {
                    var ctx = RunActivity(bosCtx, instance, activity);
                    if (ctx == null || ctx.ActivityInstance.IsSleeping) return;
                    activity = NextActivity(ctx);
                    if (activity == null) Finish(instance);
                }
            }
        }

        private static ActionEventContext RunActivity(Context bosCtx, ProcessInstance instance, Activity activity)
        {
            var bill = ServiceProvider.Bill.GetBill(bosCtx, instance.KeyValue, instance.FormId);
            var actInst = new ActivityInstance
            {
                StateInstanceId = NextId(),
                MapStateId = activity.Id,
                Result = MapStateResult.Undertaking,
                VariableInstances = new VariableInstanceCollection(activity.Variables),
                Activity = activity,
            };
            // The way back: "actInstId:activityId" of each earlier activity instance, oldest first.
            actInst.BackActivityInstanceIds = string.Join(",", instance.ActivityInstances.Select(a => a.StateInstanceId + ":" + a.MapStateId));
            var ctx = new ActionEventContext
            {
                BOSContext = bosCtx,
                BOSBill = bill,
                BusinessInfo = bill?.BusinessInfo,
                ProcessInstance = instance,
                ActivityInstance = actInst,
                Process = new ProcessDefinition(instance.Process),
                Activity = new ActivityDefinition(activity),
            };
            ctx.MapStateContext = new MapStateContext { ActionEventContext = ctx, MapContext = instance.MapContext };
            actInst.Context = ctx;
            instance.ActivityInstances.Add(actInst);
            instance.Entries.Clear();
            instance.Entries.AddRange(instance.Process.Lines.Where(l => l.SourceId == activity.Id));
            try
            {
                foreach (var action in activity.ActionEvents)
                {
                    action.RunPreExecute(ctx);
                    action.RunExecute(ctx);
                    action.RunExecuteLog(ctx);
                }
            }
            catch (Exception ex)
            {
                Fail(instance, ex);
                return null;
            }
            if (!actInst.IsSleeping) actInst.Result = MapStateResult.Execute;
            return ctx;
        }

        private static Activity NextActivity(ActionEventContext ctx)
        {
            var instance = ctx.ProcessInstance;
            foreach (var line in instance.Entries.ToList())
            {
                if (string.IsNullOrWhiteSpace(line.Condition) || ObjectUtils.Object2Bool(ScriptEngine.Evaluate(ctx, line.Condition, ScriptEngine.MemberContext(ctx))))
                    return instance.Process.Activities.First(a => a.Id == line.TargetId);
            }
            return null;
        }

        private static void Finish(ProcessInstance instance)
        {
            if (instance.Result == MapResult.Undertaking) instance.Result = MapResult.Finished;
        }

        private static void Fail(ProcessInstance instance, Exception ex)
        {
            instance.Result = MapResult.Suspended;
            instance.Error = ex.Message;
            Logger.Error("Workflow", ex.Message, ex);
        }

        private static string NextId()
        {
            return System.Threading.Interlocked.Increment(ref _sequence).ToString("D6");
        }
    }
}
