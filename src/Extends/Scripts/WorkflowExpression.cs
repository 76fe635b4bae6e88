using Kingdee.BOS.Scripting;

namespace Kingdee.BOS.Workflow.Extends.Scripts
{
    /// <summary>
    /// A script of a workflow action, run by the engine's ExecuteScript.
    /// </summary>
    public class WorkflowExpression : BOSExpression
    {
        public WorkflowExpression(string expression, ExpressionKind kind)
            : base(expression, kind)
        {
        }
    }
}
