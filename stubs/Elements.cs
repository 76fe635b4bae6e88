// Stand-in for the workflow engine's element model (host): process, activity, line, action event,
// variables, arguments, expressions and validation. Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Providers;

namespace Kingdee.BOS.Workflow.Elements
{
    public interface IValidate
    {
        void Validate(ValidationStream stream);
    }

    public enum ErrorPosition { Map, Activity, Event, Line }

    public class ValidationError
    {
        public string Key { get; set; }
        public string Message { get; set; }
        public ErrorPosition Position { get; set; }
        public WorkflowElement Element { get; set; }
        public string ActivityName { get; set; }
        public int ActivityId { get; set; }
        public string ActionEventName { get; set; }
        public string LineName { get; set; }
        public int LineId { get; set; }
    }

    /// <summary>Collects the errors of a validation; each error knows where in the process it is.</summary>
    public class ValidationStream
    {
        public ValidationStream(bool includeSubElements = true) { IncludeSubElements = includeSubElements; }

        public bool IncludeSubElements { get; set; }
        /// <summary>How much is checked: below 99 the participants are checked too.</summary>
        public int ValidateLevel { get; set; }
        public Context Context { get; set; }
        public string ProcessType { get; set; } = "Workflow";
        public List<ValidationError> Errors { get; } = new List<ValidationError>();

        public void Append(WorkflowElement element, string key, string message)
        {
            var error = new ValidationError { Element = element, Key = key, Message = message, Position = ErrorPosition.Map };
            var activity = element as Activity ?? (element as ActionEvent)?.Activity;
            if (activity != null)
            {
                error.Position = element is ActionEvent ? ErrorPosition.Event : ErrorPosition.Activity;
                error.ActivityName = Name(activity);
                error.ActivityId = activity.Id;
                error.ActionEventName = element is ActionEvent ? Name(element) : null;
            }
            else if (element is Line line)
            {
                error.Position = ErrorPosition.Line;
                error.LineName = Name(line);
                error.LineId = line.Id;
            }
            Errors.Add(error);
        }

        private static string Name(WorkflowElement element) { return element.DisplayName?.ToString() ?? string.Empty; }
    }

    public class WorkflowException : Exception
    {
        public WorkflowException(string message) : base(message) { }
        public WorkflowException(string message, Exception inner) : base(message, inner) { }
    }

    public enum ActionEventType
    {
        None, Normal, Approval, ExecutionClass, ProcessCompletion, MessageAction, Script, SystemAction,
        Workflow, PreProcess, ActionOthers
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionEventTypeAttribute : Attribute
    {
        public ActionEventTypeAttribute(ActionEventType type, bool isTestElement = false) { Type = type; IsTestElement = isTestElement; }
        public ActionEventType Type { get; }
        public bool IsTestElement { get; }
    }

    /// <summary>The designer form that edits an action's properties.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyFormAttribute : Attribute
    {
        public PropertyFormAttribute(string formId) { FormId = formId; }
        public string FormId { get; }
    }

    [Serializable]
    [DataEntityType]
    public abstract class WorkflowElement : IValidate
    {
        [SimpleProperty]
        public LocaleValue DisplayName { get; set; }

        [SimpleProperty]
        public LocaleValue Description { get; set; } = new LocaleValue();

        /// <summary>The element that holds this one: the process of an activity, the activity of an action.</summary>
        public WorkflowElement Parent { get; internal set; }

        /// <summary>The designer's context, set by the host when it loads or creates the element.</summary>
        public Context BOSContext { get; set; }

        public virtual void Validate(ValidationStream stream)
        {
            if (TypeHelper.IsEmpty(DisplayName))
                stream.Append(this, "名称", "名称不能为空");
        }

        public virtual void ImportValidate(Context ctx, ValidationStream stream) { }

        /// <summary>Copies the common settings of a consult element of the same kind.</summary>
        public virtual void Assign(WorkflowElement consultElement)
        {
            DisplayName = consultElement.DisplayName;
            Description = consultElement.Description;
        }

        /// <summary>Default settings of a new element: its display name first.</summary>
        public virtual void InitDefault()
        {
            InitDisplayName();
        }

        protected virtual void InitDisplayName() { }

        public virtual void NewElementDefault()
        {
            InitDefault();
        }
    }

    [Serializable]
    public abstract class ActionEvent : WorkflowElement
    {
        [SimpleProperty]
        public string ActionEventId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>The activity that holds this action.</summary>
        public Activity Activity { get { return Parent as Activity; } }

        /// <summary>The context of the run in progress, set by the engine.</summary>
        public ActionEventContext ActionEventContext { get; internal set; }

        protected virtual void PreExecute(ActionEventContext ctx) { }

        protected virtual void Execute(ActionEventContext ctx) { }

        protected virtual void ExecuteAfterWakeup(ActionEventContext ctx) { }

        protected virtual JSONObject GetExecuteLog(ActionEventContext ctx) { return null; }

        /// <summary>Stores the action's execute log for the activity instance; an empty log is not stored.</summary>
        protected virtual void WriteActionEventExecuteLog(ActionEventContext ctx, JSONObject log)
        {
            if (log == null || log.Count == 0) return;
            ServiceProvider.LogService.WriteActionEventExecuteLog(ctx.BOSContext, ctx.ActivityInstance.StateInstanceId, ActionEventId, log.ToJSONString());
        }

        // The engine's entry points, in the engine's order.
        /// <summary>The simulation's stand-in for this action, or null where it has none.</summary>
        protected virtual ActionEvent CreateBlankTestElement() { return null; }

        internal ActionEvent RunCreateBlankTestElement() { return CreateBlankTestElement(); }

        /// <summary>Fills the placeholders of entry fields ({FEntryField}) with the values of all rows, joined by ";".</summary>
        public string ExpandEntityFieldJSON(string text)
        {
            return DynamicText.ExpandEntryFields(ActionEventContext, text);
        }

        /// <summary>Fills the {field} placeholders of a text template from the bill and the variables.</summary>
        protected string GetDynamicText(ActionEventContext ctx, string text, WorkflowDynamicContext context)
        {
            return new DynamicText(text).Parse(context ?? new WorkflowDynamicContext(ctx));
        }

        /// <summary>The messages of an operation's result, joined by the separator: failed entries, validation errors, the prompt.</summary>
        protected string GetOperationResultLogInfo(Kingdee.BOS.Core.DynamicForm.IOperationResult result, string separator, bool operateResults, bool validationErrors, bool interaction)
        {
            if (result == null) return string.Empty;
            var messages = new List<string>();
            if (operateResults) messages.AddRange(result.OperateResult.Where(r => !r.SuccessStatus).Select(r => r.Message));
            if (validationErrors && result.ValidationErrors != null) messages.AddRange(result.ValidationErrors.Select(v => v.Message));
            if (interaction && result.InteractionContext != null) messages.Add(result.InteractionContext.SimpleMessage);
            return string.Join(separator, messages.Where(m => !string.IsNullOrWhiteSpace(m)));
        }

        /// <summary>Removes the placeholders of entry fields that were not filled.</summary>
        public string ClearEntityFieldJSON(string text)
        {
            return DynamicText.ClearFieldPlaceholders(ActionEventContext, text);
        }

        internal void RunPreExecute(ActionEventContext ctx) { ActionEventContext = ctx; PreExecute(ctx); }
        internal void RunExecute(ActionEventContext ctx) { ActionEventContext = ctx; Execute(ctx); }
        internal void RunExecuteAfterWakeup(ActionEventContext ctx) { ActionEventContext = ctx; ExecuteAfterWakeup(ctx); }
        internal void RunExecuteLog(ActionEventContext ctx) { WriteActionEventExecuteLog(ctx, GetExecuteLog(ctx)); }
    }

    [Serializable]
    [DataEntityType]
    public class Activity : WorkflowElement
    {
        public int Id { get; set; }
        public List<ActionEvent> ActionEvents { get; } = new List<ActionEvent>();
        public VariableCollection Variables { get; } = new VariableCollection();
        public Process Process { get { return Parent as Process; } }

        public T AddActionEvent<T>(T action) where T : ActionEvent
        {
            action.Parent = this;
            ActionEvents.Add(action);
            return action;
        }

        public override void Validate(ValidationStream stream)
        {
            base.Validate(stream);
            if (stream.IncludeSubElements)
                foreach (var action in ActionEvents) action.Validate(stream);
        }
    }

    /// <summary>A line from one activity to another; its condition is a script over the bill and variables.</summary>
    [Serializable]
    [DataEntityType]
    public class Line : WorkflowElement
    {
        public int Id { get; set; }
        public int SourceId { get; set; }
        public int TargetId { get; set; }
        public string Condition { get; set; }
    }

    [Serializable]
    [DataEntityType]
    public class Process : WorkflowElement
    {
        public Process()
        {
            // Variables that the process class declares by attribute come with every instance.
            foreach (AppendantVariableAttribute attr in GetType().GetCustomAttributes(typeof(AppendantVariableAttribute), true))
            {
                var variable = (Variable)Activator.CreateInstance(attr.VariableType);
                variable.Name = attr.Name;
                variable.DisplayName = attr.Name;
                Variables.Add(variable);
            }
        }

        public string Id { get; set; }
        public string FormId { get; set; }
        public string ProcessType { get; set; } = "Workflow";
        public int FlowDesignerVersion { get; set; }
        public bool MultiPeopleAutoExecute { get; set; }
        public bool AutoExecuteSponsor { get; set; }
        public bool AutoExecuteOperation { get; set; }
        /// <summary>Auto-approve a step whose receiver approved the step just before.</summary>
        public bool AutoExecute { get; set; }
        /// <summary>Auto-approve a step whose receiver approved any earlier step.</summary>
        public bool AutoExecuteNonneighbour { get; set; }
        public List<Activity> Activities { get; } = new List<Activity>();
        public List<Line> Lines { get; } = new List<Line>();
        public VariableCollection Variables { get; } = new VariableCollection();

        public Activity AddActivity(Activity activity)
        {
            activity.Parent = this;
            Activities.Add(activity);
            return activity;
        }

        public Line Connect(Activity source, Activity target, string condition = null)
        {
            var line = new Line { Id = Lines.Count + 1, SourceId = source.Id, TargetId = target.Id, Condition = condition, DisplayName = source.DisplayName + "->" + target.DisplayName };
            Lines.Add(line);
            return line;
        }

        public override void Validate(ValidationStream stream)
        {
            base.Validate(stream);
            if (!stream.IncludeSubElements) return;
            foreach (var activity in Activities) activity.Validate(stream);
            foreach (var line in Lines) line.Validate(stream);
        }
    }

    public enum VariableScope { Process, Activity, Data, ExecuteInput }

    [Serializable]
    public class Variable
    {
        private object _defaultValue;
        public string Name { get; set; }
        public LocaleValue DisplayName { get; set; }
        public LocaleValue Description { get; set; }
        public virtual string TypeName { get { return "Object"; } }
        public virtual Type VariableType { get { return typeof(object); } }
        public object GetDefaultValue() { return _defaultValue; }
        public void SetDefaultValue(object value) { _defaultValue = value; }
    }

    [Serializable]
    public class TextVariable : Variable
    {
        public override string TypeName { get { return "Text"; } }
        public override Type VariableType { get { return typeof(string); } }
    }

    [Serializable]
    public class VariableCollection : KeyedCollection<string, Variable>
    {
        public VariableCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        protected override string GetKeyForItem(Variable item) { return item.Name; }
    }

    /// <summary>Declares a variable that every instance of the process class carries.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class AppendantVariableAttribute : Attribute
    {
        public AppendantVariableAttribute(string name, Type variableType) { Name = name; VariableType = variableType; }
        public string Name { get; }
        public Type VariableType { get; }
    }

    [Serializable]
    public abstract class Expression
    {
        internal abstract object Evaluate(ActionEventContext ctx);
    }

    [Serializable]
    public class ConstStorage
    {
        private readonly object _value;
        public ConstStorage(object value) { _value = value; }
        public object GetValue() { return _value; }
    }

    [Serializable]
    public class ConstExpression : Expression
    {
        public ConstExpression(object value) { ConstStorage = new ConstStorage(value); }
        public ConstStorage ConstStorage { get; }
        internal override object Evaluate(ActionEventContext ctx) { return ConstStorage.GetValue(); }
    }

    [Serializable]
    public class VariableExpression : Expression
    {
        public VariableExpression(VariableScope scope, string variableName) { Scope = scope; VariableName = variableName; }
        public VariableScope Scope { get; }
        public string VariableName { get; }
        internal override object Evaluate(ActionEventContext ctx) { return ctx.GetVariable(Scope, VariableName); }
    }

    [Serializable]
    public class ScriptExpression : Expression
    {
        public ScriptExpression(string script) { CompiledExpression = script; }
        public string CompiledExpression { get; }
        internal override object Evaluate(ActionEventContext ctx) { return ctx.EvaluateScript(CompiledExpression); }
    }

    [Serializable]
    public abstract class Argument
    {
        public Expression Expression { get; set; }
    }

    [Serializable]
    public class InArgument<T> : Argument
    {
        public InArgument() { }
        public InArgument(Expression expression) { Expression = expression; }

        public T GetValue(ActionEventContext ctx)
        {
            return Expression == null ? default(T) : TypeHelper.Convert<T>(Expression.Evaluate(ctx));
        }

        public T GetConstValue()
        {
            var expr = Expression as ConstExpression;
            return expr == null ? default(T) : TypeHelper.Convert<T>(expr.ConstStorage.GetValue());
        }
    }

    [Serializable]
    public class OutArgument<T> : Argument
    {
        public OutArgument() { }
        public OutArgument(Expression expression) { Expression = expression; }

        /// <summary>Reads the variable that the argument is bound to.</summary>
        public T GetValue(ActionEventContext ctx)
        {
            var expr = Expression as VariableExpression;
            return expr == null ? default(T) : TypeHelper.Convert<T>(ctx.GetVariable(expr.Scope, expr.VariableName));
        }

        /// <summary>Writes the value into the variable that the argument is bound to.</summary>
        public void SetValue(ActionEventContext ctx, T value)
        {
            var expr = Expression as VariableExpression;
            if (expr != null) ctx.SetVariable(expr.Scope, expr.VariableName, value);
        }
    }
}
