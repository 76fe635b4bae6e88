using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Kingdee.BOS;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Xunit;

namespace Workflow.Tests
{
    /// <summary>D1 and D2: the designer's calls on processes, activities and actions.</summary>
    public class DesignerTests
    {
        [Fact]
        public void ValidateNamesEachErrorByItsPosition()
        {
            var process = Setup.NewProcess();
            ((ScriptAction)process.Activities[0].ActionEvents[0]).Script = new InArgument<string>(new ConstExpression(" "));
            process.Activities[1].DisplayName = null;
            var stream = new ValidationStream(true);

            new ProcessExtend { Process = process, FormId = " ", Code = null }.Validate(stream);

            var results = stream.GetOperateResult().Select(r => r.Name + "|" + r.Message).ToList();
            Assert.Equal(new[]
            {
                "节点【判断金额(ID=1)】,动作【脚本】|脚本动作的“脚本”不能为空!",
                "节点【(ID=2)】|名称不能为空",
                "流程错误|入口单据不能为空",
                "流程错误|流程编码不能为空",
            }, results);
            Assert.All(stream.GetOperateResult(), r => Assert.False(r.SuccessStatus));
        }

        [Fact]
        public void StreamWithoutSubElementsNamesErrorsByKey()
        {
            var stream = new ValidationStream(false);
            var script = new ScriptAction { DisplayName = "脚本" };
            new ActionEventExtend { ActionEvent = script, ActionNameList = { new LocaleValueWrapper { LocaleValue = "脚本" } } }.Validate(stream);

            Assert.Equal(new[] { "脚本|脚本动作的“脚本”不能为空!", "名称|该节点中已存在相同“名称”的动作!" },
                stream.GetOperateResult().Select(r => r.Name + "|" + r.Message));
        }

        [Fact]
        public void ActivityNameMatchesIgnoringCase()
        {
            var stream = new ValidationStream(false);
            var extend = new ActivityExtend { Activity = new Activity { DisplayName = "Approve" } };
            extend.ActivityNameList.Add(new LocaleValueWrapper { LocaleValue = "APPROVE" });
            extend.ActivityNameList.Add(new LocaleValueWrapper());

            extend.Validate(stream);

            Assert.Equal("节点名称已经存在不能重复!", Assert.Single(stream.Errors).Message);
        }

        [Fact]
        public void ScriptActionSetsUpAndCopies()
        {
            var script = new ScriptAction { BOSContext = Setup.Context() };
            script.InitDefault();
            script.Script = new InArgument<string>();
            script.Script.SetScript("FAmount * 2");
            var copy = new ScriptAction();
            copy.Assign(script);

            Assert.Equal("脚本", script.DisplayName.ToString());
            Assert.Equal("FAmount * 2", copy.Script.GetScript());
            Assert.Throws<NullReferenceException>(() => copy.Assign(new TerminationPrcAction()));
        }

        [Fact]
        public void ArgumentHelpersKeepTheirKindOfExpression()
        {
            var arg = new InArgument<int>();
            arg.SetConstValue(5);
            Assert.Equal(5, arg.GetConstValue<int>());
            Assert.Throws<ArgumentException>(() => arg.GetScript());

            arg.SetConstValue(0);
            Assert.Null(arg.Expression);
            Assert.Equal(0, WorkflowElementExtend.GetConstValue(arg));

            var views = new List<VariableView> { new VariableView { VarName = "Amount", Scope = VariableScope.Activity }, new VariableView { VarName = "amount", Scope = VariableScope.Process } };
            arg.SetVariable(new VariableView { VarName = "AMOUNT", Scope = VariableScope.Process });
            Assert.Same(views[1], arg.GetVariable(views));
            Assert.Throws<ArgumentException>(() => arg.GetConstValue<int>());
            arg.SetVariable(null);
            Assert.Null(arg.GetVariable(views));
        }

        [Fact]
        public void VariableListShowsActivityThenProcessVariables()
        {
            var process = Setup.NewProcess();
            var activity = new Activity();
            activity.Variables.Add(new TextVariable { Name = "Note" });
            var extend = new ActionEventExtend();

            extend.LoadVarList(activity.Variables, process.Variables);

            Assert.Equal(new[] { "Note:节点变量:", "FormId:流程变量:PUR_Requisition", "FormKey:流程变量:PR", "IsLarge:流程变量:", "Remark:流程变量:",
                    "KeyValue:流程变量:", "TargetFormId:流程变量:", "TargetKeyValue:流程变量:", "TargetFormName:流程变量:" },
                extend.VarList.Select(v => v.VarName + ":" + v.ScopeName + ":" + v.VarDefValue));
            Assert.Equal("", new SingleBillProcess().FormKey);
        }
    }
}
