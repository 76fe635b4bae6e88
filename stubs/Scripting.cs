// Stand-in for the platform's script engine (host): scripts, conditions and expressions run on
// IronPython, with the bill's fields and the process variables in the script's scope.
// Not the product's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IronPython.Hosting;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Workflow.Engine;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Kingdee.BOS.Scripting
{
    public enum ExpressionKind { Script, CustomerLogic, NorConvert, Map }

    public class BOSExpression
    {
        public BOSExpression(string expression, ExpressionKind kind = ExpressionKind.Script, object parameter = null, bool isCompiled = false)
        {
            Expression = expression;
            Kind = kind;
        }

        public string Expression { get; }
        public ExpressionKind Kind { get; }
    }

    public delegate bool TryGetFieldHandler(string key, out object value);

    /// <summary>Supplies the values of names that a script reads and that its scope does not hold.</summary>
    public class BOSExpressionContext
    {
        private TryGetFieldHandler _getField;

        public BOSExpressionContext(Context ctx) { Context = ctx; }

        public Context Context { get; }

        public void BindGetField(TryGetFieldHandler handler) { _getField = handler; }

        public virtual bool TryGetField(string key, out object value)
        {
            value = null;
            return _getField != null && _getField(key, out value);
        }
    }
}

namespace Kingdee.BOS.Workflow.Scripts
{
    /// <summary>Runs scripts on IronPython for a running action.</summary>
    public static class ScriptEngine
    {
        private static readonly Lazy<Microsoft.Scripting.Hosting.ScriptEngine> Python =
            new Lazy<Microsoft.Scripting.Hosting.ScriptEngine>(() => IronPython.Hosting.Python.CreateEngine());
        private static readonly Regex UnboundName = new Regex("name '(\\w+)' is not defined");
        private static readonly Regex DottedPath = new Regex("\\b([A-Za-z_]\\w*)\\.[A-Za-z_]\\w*\\b");

        /// <summary>Evaluates an expression (or runs statements) and returns its value.</summary>
        public static object Evaluate(ActionEventContext ctx, string script, BOSExpressionContext names)
        {
            return Run(ctx, script, names, false);
        }

        /// <summary>
        /// Runs a platform expression; customer logic may write variables and bill fields, and a Map
        /// expression reads the bill through the process's member context.
        /// </summary>
        public static object Execute(ActionEventContext ctx, BOSExpression expression)
        {
            return Run(ctx, expression.Expression, expression.Kind == ExpressionKind.Map ? MemberContext(ctx) : null, expression.Kind == ExpressionKind.CustomerLogic);
        }

        /// <summary>The context through which the engine evaluates conditions on the instance's bill: src/'s WorkflowMemberContext, by its type name.</summary>
        public static BOSExpressionContext MemberContext(ActionEventContext ctx)
        {
            var type = Type.GetType("Kingdee.BOS.Workflow.Extends.Common.WorkflowMemberContext, Workflow", true);
            return (BOSExpressionContext)Activator.CreateInstance(type, ctx.BOSContext, ctx.ProcessInstance.FormId, ctx.ProcessInstance.KeyValue);
        }

        private static object Run(ActionEventContext ctx, string script, BOSExpressionContext names, bool writeBack)
        {
            if (string.IsNullOrWhiteSpace(script)) return null;
            var engine = Python.Value;
            var scope = engine.CreateScope();
            var before = new Dictionary<string, object>(StringComparer.Ordinal);
            if (ctx != null)
            {
                foreach (var pair in BillFields(ctx)) before[pair.Key] = pair.Value;
                foreach (var v in ctx.ProcessInstance.VariableInstances) before[v.Name] = v.Value;
                if (ctx.ActivityInstance != null)
                    foreach (var v in ctx.ActivityInstance.VariableInstances) before[v.Name] = v.Value;
            }
            foreach (var pair in before) scope.SetVariable(pair.Key, pair.Value);

            // A dotted path from a base-data field of the bill (a property, such as FApplicantId.FLeaderId) is asked of the expression context.
            if (names != null && ctx != null)
            {
                script = DottedPath.Replace(script, m =>
                {
                    object value;
                    if (!(ctx.BusinessInfo?.GetField(m.Groups[1].Value) is Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField) || !names.TryGetField(m.Value, out value)) return m.Value;
                    string name = m.Value.Replace('.', '_');
                    scope.SetVariable(name, value);
                    return name;
                });
            }
            var source = engine.CreateScriptSourceFromString(script.Trim(), SourceCodeKind.AutoDetect);
            // A name that is not in the scope is asked of the expression context, then the run is retried.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    object result = source.Execute(scope);
                    if (writeBack && ctx != null) WriteBack(ctx, scope, before);
                    return result;
                }
                catch (Exception ex) when (attempt < 32 && names != null && UnboundName.IsMatch(ex.Message))
                {
                    string name = UnboundName.Match(ex.Message).Groups[1].Value;
                    object value;
                    if (!names.TryGetField(name, out value)) throw;
                    scope.SetVariable(name, value);
                }
            }
        }

        private static void WriteBack(ActionEventContext ctx, ScriptScope scope, Dictionary<string, object> before)
        {
            foreach (var v in ctx.ProcessInstance.VariableInstances.Concat(ctx.ActivityInstance?.VariableInstances ?? Enumerable.Empty<VariableInstance>()))
            {
                object value;
                if (scope.TryGetVariable(v.Name, out value) && !Equals(value, before[v.Name])) v.Value = value;
            }
            if (ctx.BOSBill == null) return;
            foreach (var field in ctx.BusinessInfo.GetFields().Where(f => f.Entity.IsHead))
            {
                object value;
                if (scope.TryGetVariable(field.Key, out value) && !Equals(value, before[field.Key]))
                    field.DynamicProperty.SetValue(ctx.BOSBill.ActiveObject, value);
            }
        }

        /// <summary>The head fields of the bill by key; a base-data value gives its Id.</summary>
        private static IEnumerable<KeyValuePair<string, object>> BillFields(ActionEventContext ctx)
        {
            if (ctx.BOSBill == null || ctx.BusinessInfo == null) yield break;
            foreach (var field in ctx.BusinessInfo.GetFields().Where(f => f.Entity.IsHead))
            {
                object value = field.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject);
                if (value is DynamicObject obj) value = obj["Id"];
                yield return new KeyValuePair<string, object>(field.Key, value);
            }
        }

        public static bool TryGetBillField(ActionEventContext ctx, string key, out object value)
        {
            value = null;
            if (ctx.BOSBill == null || ctx.BusinessInfo == null) return false;
            var field = ctx.BusinessInfo.GetField(key);
            if (field == null || !field.Entity.IsHead) return false;
            value = field.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject);
            return true;
        }
    }
}

namespace Kingdee.BOS.Workflow.Engine
{
    using Kingdee.BOS.Core.Metadata.FieldElement;

    /// <summary>The values that a text template of a running action can name: bill fields and variables.</summary>
    public class WorkflowDynamicContext : BOSExpressionContext
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public WorkflowDynamicContext(ActionEventContext ctx) : base(ctx.BOSContext)
        {
            ActionEventContext = ctx;
            BindGetField(TryGetValue);
        }

        public ActionEventContext ActionEventContext { get; }
        /// <summary>A base-data field gives the record's number instead of its name.</summary>
        public bool GetBaseNumber { get; set; }

        public void Set(string name, object value) { _values[name] = value; }

        /// <summary>A head field gives its value (a base-data record its name), else a variable.</summary>
        public bool TryGetValue(string name, out object value)
        {
            if (_values.TryGetValue(name, out value)) return true;
            var ctx = ActionEventContext;
            if (ctx.BusinessInfo != null && ctx.BOSBill != null)
            {
                var field = ctx.BusinessInfo.GetField(name);
                if (field != null && field.Entity.IsHead)
                {
                    value = field.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject);
                    value = GetBaseNumber && value is DynamicObject record && record.Contains("Number") ? record["Number"] : DynamicText.Display(value);
                    return true;
                }
            }
            if (ctx.ActivityInstance != null && ctx.ActivityInstance.VariableInstances.TryGetValue(name, out value)) return true;
            return ctx.ProcessInstance != null && ctx.ProcessInstance.VariableInstances.TryGetValue(name, out value);
        }
    }
}

namespace Kingdee.BOS.Scripting
{
    using System.Globalization;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Workflow.Engine;

    /// <summary>A text with {name} placeholders, filled from a running action's bill and variables.</summary>
    public class DynamicText
    {
        private static readonly Regex Placeholder = new Regex("\\{([\\w.]+)\\}");
        private readonly string _template;

        public DynamicText(string template) { _template = template; }

        /// <summary>Fills the placeholders the context knows; others (such as {WF.ApprovalUrl}) stay.</summary>
        public string Parse(WorkflowDynamicContext context)
        {
            if (_template == null) return null;
            return Placeholder.Replace(_template, m =>
            {
                object value;
                return context.TryGetValue(m.Groups[1].Value, out value) ? Display(value) : m.Value;
            });
        }

        internal static string Display(object value)
        {
            if (value is DynamicObject obj)
                return Convert.ToString(obj.DynamicObjectType.Properties.Contains("Name") ? obj["Name"] : obj["Id"]);
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value);
        }

        internal static string ExpandEntryFields(ActionEventContext ctx, string text)
        {
            if (string.IsNullOrEmpty(text) || ctx?.BOSBill == null) return text;
            return Placeholder.Replace(text, m =>
            {
                var field = ctx.BusinessInfo.GetField(m.Groups[1].Value);
                if (field == null || field.Entity.IsHead) return m.Value;
                var rows = (DynamicObjectCollection)field.Entity.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject);
                return string.Join(";", rows.Select(r => Display(field.DynamicProperty.GetValue(r))));
            });
        }

        internal static string ClearFieldPlaceholders(ActionEventContext ctx, string text)
        {
            if (string.IsNullOrEmpty(text) || ctx?.BusinessInfo == null) return text;
            return Placeholder.Replace(text, m => ctx.BusinessInfo.GetField(m.Groups[1].Value) != null ? string.Empty : m.Value);
        }
    }
}
