/*
 * Defines a workflow action that runs a user-supplied script. Execute reads the script text from
 * the Script argument, wraps it as a customer-logic expression and hands it to the action context
 * to run. Validate rejects an action with no script text, Assign copies the script from another
 * instance, and GetExecuteLog records the description and execution time for the workflow log.
 */
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Scripts;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Core.Msg;
using System;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.LicenseValidate;
using System.Linq;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    [Serializable]
    [ActionEventType(ActionEventType.ExecutionClass)]
    [PropertyForm("WF_D_ScriptAction")]
    [DataEntityType]
    public class ScriptAction : ActionEvent
    {
        public ScriptAction() { }

        /// <summary>
        /// 具体的业务逻辑脚本
        /// </summary>
        [ComplexProperty()]
        public InArgument<string> Script { get; set; }

        protected override void Execute(ActionEventContext ctx)
        {
            string script = Script.GetValue(ctx);
            WorkflowExpression expression = new WorkflowExpression(script, ExpressionKind.CustomerLogic);
            ctx.ExecuteScript(expression);
        }
        /// <summary>
        /// 记录流程日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            // The timestamp comes from the platform time service for this context rather than the
            // local clock; the description text is picked by the user's locale LCID.
            DateTime nowtime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext);
            JSONObject logProperty = new JSONObject();
            logProperty.Add(ResManager.LoadKDString("描述", "002534030017071", SubSystemType.WF), Description[ctx.BOSContext.UserLocale.LCID]);
            logProperty.Add(ResManager.LoadKDString("执行时间", "002534030017074", SubSystemType.WF), nowtime);
            return logProperty;
        }
        public override void Validate(ValidationStream stream)
        {
            base.Validate(stream);
            // Any of three gaps is reported: no argument object, no expression, or a constant
            // value that is empty or only whitespace.
            if (Script == null || Script.Expression == null || string.IsNullOrWhiteSpace(this.Script.GetConstValue()))
            {
                stream.Append(this, ResManager.LoadKDString("脚本", "002534030017077", SubSystemType.WF), ResManager.LoadKDString("脚本动作的“脚本”不能为空!", "002534030017080", SubSystemType.WF));
            }
        }

        public override void Assign(WorkflowElement consultElement)
        {
            base.Assign(consultElement);

            ScriptAction consultAction = consultElement as ScriptAction;

            // A null element and an element of another type both end here, after base.Assign has
            // already run.
            if (consultAction == null)
            {
                throw new System.NullReferenceException("consult ScriptAction cann't be null");
            }
            this.Script = consultAction.Script;

        }
        protected override void InitDisplayName()
        {
            // The name is loaded in the current user's language.
            DisplayName = MultiLangUtil.LoadUseLanguageValue(BOSContext, "脚本", "002534030017077", SubSystemType.WF);
        }

    }
}
