/*
 * Exercises the designer's element API without running the engine: validating processes,
 * activities and actions into a ValidationStream, default setup through InitDefault and
 * NewElementDefault, copying with Assign, the InArgument helpers, and the variable list an action
 * editor shows. Tests build elements directly or through Setup and the ApprovalScenario helpers,
 * then read back what the stream collected. Several assertions compare whole ordered lists, so
 * they also fix the order in which Validate runs its checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Kingdee.BOS;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.WorkflowMember;
using Xunit;
using Scenario = Example.ApprovalScenario;

namespace Workflow.Tests
{
    /// <summary>D1 and D2: the designer's calls on processes, activities and actions.</summary>
    public class DesignerTests
    {
        /// <summary>
        /// A stream built with true names each error by its path: activity name and ID, plus action
        /// name for action errors, while errors on the process itself share one generic name. The
        /// expected list shows action errors first, then activity errors, then process errors.
        /// </summary>
        [Fact]
        public void ValidateNamesEachErrorByItsPosition()
        {
            var process = Setup.NewProcess();
            ((ScriptAction)process.Activities[0].ActionEvents[0]).Script = new InArgument<string>(new ConstExpression(" "));
            // With a null display name, the activity part of the error name is left blank before
            // the ID, giving only "(ID=2)".
            process.Activities[1].DisplayName = null;
            var stream = new ValidationStream(true);

            // The whitespace FormId and the null Code each add one process-level error, in that
            // order.
            new ProcessExtend { Process = process, FormId = " ", Code = null }.Validate(stream);

            var results = stream.GetOperateResult().Select(r => r.Name + "|" + r.Message).ToList();
            Assert.Equal(new[]
            {
                "节点【判断金额(ID=1)】,动作【脚本】|脚本动作的“脚本”不能为空!",
                "节点【(ID=2)】|名称不能为空",
                "流程错误|入口单据不能为空",
                "流程错误|流程编码不能为空",
            }, results);
            // Every collected result is marked as failed, not only the message text.
            Assert.All(stream.GetOperateResult(), r => Assert.False(r.SuccessStatus));
        }

        [Fact]
        public void StreamWithoutSubElementsNamesErrorsByKey()
        {
            // With false the stream names each error by the field key ("脚本", "名称") rather than by
            // the node and action path.
            var stream = new ValidationStream(false);
            var script = new ScriptAction { DisplayName = "脚本" };
            // The action's own name already appears in ActionNameList, which is the duplicate-name
            // error; the unset script gives the empty-script error, reported first.
            new ActionEventExtend { ActionEvent = script, ActionNameList = { new LocaleValueWrapper { LocaleValue = "脚本" } } }.Validate(stream);

            Assert.Equal(new[] { "脚本|脚本动作的“脚本”不能为空!", "名称|该节点中已存在相同“名称”的动作!" },
                stream.GetOperateResult().Select(r => r.Name + "|" + r.Message));
        }

        [Fact]
        public void ActivityNameMatchesIgnoringCase()
        {
            var stream = new ValidationStream(false);
            // "Approve" against "APPROVE" still counts as a duplicate, so the name comparison
            // ignores case.
            var extend = new ActivityExtend { Activity = new Activity { DisplayName = "Approve" } };
            extend.ActivityNameList.Add(new LocaleValueWrapper { LocaleValue = "APPROVE" });
            // The empty wrapper in the list adds no error, which Assert.Single below confirms.
            extend.ActivityNameList.Add(new LocaleValueWrapper());

            extend.Validate(stream);

            Assert.Equal("节点名称已经存在不能重复!", Assert.Single(stream.Errors).Message);
        }

        [Fact]
        public void ScriptActionSetsUpAndCopies()
        {
            var script = new ScriptAction { BOSContext = Setup.Context() };
            // InitDefault needs BOSContext set and gives the action its default display name,
            // checked further down.
            script.InitDefault();
            script.Script = new InArgument<string>();
            script.Script.SetScript("FAmount * 2");
            var copy = new ScriptAction();
            // Assign carries the script text over to the new action, so GetScript on the copy
            // returns it.
            copy.Assign(script);

            Assert.Equal("脚本", script.DisplayName.ToString());
            Assert.Equal("FAmount * 2", copy.Script.GetScript());
        }

        [Fact]
        public void ArgumentHelpersKeepTheirKindOfExpression()
        {
            var arg = new InArgument<int>();
            // A constant argument rejects GetScript with ArgumentException, so each getter checks
            // that the expression is of its own kind.
            arg.SetConstValue(5);
            Assert.Equal(5, arg.GetConstValue<int>());
            Assert.Throws<ArgumentException>(() => arg.GetScript());

            // Setting the type's default value (0 for int) removes the expression entirely rather
            // than storing a zero constant.
            arg.SetConstValue(0);
            Assert.Null(arg.Expression);

            var views = new List<VariableView> { new VariableView { VarName = "Amount", Scope = VariableScope.Activity }, new VariableView { VarName = "amount", Scope = VariableScope.Process } };
            // GetVariable matches the name ignoring case and also requires the same scope, so
            // "AMOUNT"/Process picks views[1] and skips views[0], whose Activity scope differs.
            arg.SetVariable(new VariableView { VarName = "AMOUNT", Scope = VariableScope.Process });
            Assert.Same(views[1], arg.GetVariable(views));
            Assert.Throws<ArgumentException>(() => arg.GetConstValue<int>());
            // Clearing the binding with null makes GetVariable return null instead of throwing.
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

            // LoadVarList lists activity variables first, marked with the activity scope name,
            // then the process variables in their declared order; only FormId and FormKey carry
            // default values from Setup.NewProcess.
            extend.LoadVarList(activity.Variables, process.Variables);

            Assert.Equal(new[] { "Note:节点变量:", "FormId:流程变量:PUR_Requisition", "FormKey:流程变量:PR", "IsLarge:流程变量:", "Remark:流程变量:",
                    "KeyValue:流程变量:", "TargetFormId:流程变量:", "TargetKeyValue:流程变量:", "TargetFormName:流程变量:" },
                extend.VarList.Select(v => v.VarName + ":" + v.ScopeName + ":" + v.VarDefValue));
        }

        /// <summary>
        /// Validates one element on a stream that names errors by key and returns only the
        /// messages, in report order. A higher validateLevel can suppress checks, as the call with
        /// 99 below shows.
        /// </summary>
        private static List<string> Messages(WorkflowElement element, int validateLevel = 0)
        {
            var stream = new ValidationStream(false) { ValidateLevel = validateLevel };
            element.Validate(stream);
            return stream.Errors.Select(e => e.Message).ToList();
        }

        /// <summary>
        /// An approval action with only a name yields seven errors, in exactly this order, ending
        /// with the missing participant scheme.
        /// </summary>
        [Fact]
        public void ApprovalValidateReportsItsMissingSettings()
        {
            Assert.Equal(new[]
            {
                "审批动作的“审批项”不能为空!", "审批动作的“单据变量”不能为空!", "审批动作的“单据编码变量”不能为空!",
                "审批动作的“审批变量”不能为空!", "审批动作的“审批标题”不能为空!", "审批动作的“审批内容”不能为空!",
                "审批动作的“参与人”没有设置参与人方案!",
            }, Messages(new ApprovalAction { DisplayName = "审核" }));
        }

        [Fact]
        public void ApprovalValidateChecksVoteRulesNamesAndDefaultResult()
        {
            // The half-width comma in the name triggers the first expected error.
            var approval = Scenario.Approval<ApprovalAction>("经理,审批", Scenario.Scheme("默认", null, new UserMember { Id = "100002" }));
            // Validate reports the null DefaultResult and also writes "Consent" back into it,
            // which the assertion after the call checks.
            approval.DefaultResult = null;
            // DetermineDeside 0 breaks the positive-integer rule and PercentPass 1.5 breaks the
            // range above zero up to one, giving one error each.
            approval.VoteRule = new InArgument<IEnumerable<VoteRule>>(new ConstExpression(new[]
            {
                new VoteRule { IsCountersign = true, DesideType = VoteType.Num, DetermineDeside = 0, PassType = VoteType.Percent, PercentPass = 1.5m, DesideResult = "Maybe" },
            }));

            Assert.Equal(new[]
            {
                "节点名称不能包含半角逗号!", "投票结果“确定票数”必须为正整数!", "投票人数“比例人数”必须大于零且小于等于一!",
                "审批策略的“默认审批项”必须是“审批项”其中之一!",
            }, Messages(approval));
            Assert.Equal("Consent", approval.DefaultResult.GetConstValue());
            // Locking is refused together with a countersign vote rule, so setting IsAllowLock
            // adds the conflict error.
            approval.IsAllowLock = Scenario.Const(true);
            Assert.Contains("“支持会签”和“锁定任务”不允许同时勾选!", Messages(approval));
        }

        [Fact]
        public void ApprovalValidateChecksSchemesAndTheirCombinationBrackets()
        {
            // The left bracket on the first row has no matching right bracket yet, which makes the
            // combination scheme invalid.
            var rows = new List<CombinationMemberRow>
            {
                new CombinationMemberRow { LeftBracket = "(", Member = new RoleMember { Id = "1" } },
                new CombinationMemberRow { Member = new PostMemeber { Id = "11" } },
            };
            var combination = Scenario.Scheme("组合", null, new CombinationMember { MemberRow = rows });
            combination.SchemeType = ParticipantSchemeType.Combination;
            var approval = Scenario.Approval<ApprovalAction>("审核", combination);
            Assert.Equal(new[] { "审批动作的“参与人”，方案“组合”参与人组合括号设置不匹配!" }, Messages(approval));

            // Closing the bracket on the last row balances the pair, and the same approval then
            // validates with no errors.
            rows[1].RightBracket = ")";
            Assert.Empty(Messages(approval));
            // A scheme with no members passes at validate level 99 but at level 0 reports that no
            // participant dimension is set.
            Assert.Empty(Messages(Scenario.Approval<ApprovalAction>("审核", Scenario.Scheme("空", null)), 99));
            Assert.Equal(new[] { "审批动作的“参与人”，方案“空”没有设置参与人纬度!" }, Messages(Scenario.Approval<ApprovalAction>("审核", Scenario.Scheme("空", null))));
        }

        [Fact]
        public void ImportValidateDropsMembersThatStandForNobody()
        {
            Setup.Form();
            // Of user 100002, user 999 and role 77, only 100002 remains after ImportValidate, so
            // members that resolve to no one are removed from the scheme.
            var approval = Scenario.Approval<ApprovalAction>("审核", Scenario.Scheme("默认", null, new UserMember { Id = "100002" }, new UserMember { Id = "999" }, new RoleMember { Id = "77" }));

            approval.ImportValidate(Setup.Context(), new ValidationStream());

            Assert.Equal(new[] { "100002" }, approval.GetMembers().Select(m => m.Id));
        }

        [Fact]
        public void ApprovalSetsUpBindsCopiesAndTurnsLegacyReceiversIntoOneScheme()
        {
            var approval = new ApprovalAction();
            // NewElementDefault sets the default name, binds FormKey to the KeyValue variable and
            // VariableName to an activity-scope variable, turns CanReject on and IsMailNotice off.
            approval.NewElementDefault();
            Assert.Equal("审核", approval.DisplayName.ToString());
            Assert.Equal("KeyValue", approval.FormKey.GetVariable().VarName);
            Assert.Equal(VariableScope.Activity, approval.VariableName.GetVariable().Scope);
            Assert.True(approval.CanReject.GetConstValue());
            Assert.False(approval.IsMailNotice.GetConstValue());

#pragma warning disable CS0618
            // Receivers is the obsolete single receiver list, hence the suppressed CS0618 warning
            // around the assignment.
            approval.Receivers = new InArgument<IEnumerable<IMember>>(new ConstExpression(new List<IMember> { new UserMember { Id = "100002", Name = "张三" } }));
#pragma warning restore CS0618
            // EndInit turns the legacy Receivers into one participant scheme named "缺省方案", and
            // Assign onto a different action type carries that scheme over.
            approval.EndInit();
            var copy = new OriginatorModifyAction();
            copy.Assign(approval);

            var scheme = Assert.Single(copy.Participants.GetConstValue());
            Assert.Equal("缺省方案", scheme.Name.ToString());
            Assert.Equal(new[] { "张三" }, scheme.Receivers.Select(m => m.Name));
        }

        [Fact]
        public void ShareServiceNeedsItsCentreAndNoParticipants()
        {
            // Two errors at once: a share service action must have no participants, and a constant
            // entrust type requires a share centre.
            var share = Scenario.Approval<ShareServiceAction>("共享", Scenario.Scheme("默认", null, new UserMember { Id = "100002" }));
            var messages = Messages(share);
            Assert.Contains("共享服务动作无需设置“参与人”!", messages);
            Assert.Contains("业务委托为常量方式，请填写处理业务的共享中心。", messages);

            // Switching the entrust type to Variable replaces the centre requirement with one for
            // the entrusting organisation.
            share.ShareEntrustType = Scenario.Const(Kingdee.BOS.Workflow.Models.ShareCenter.ASCEntrustType.Variable);
            Assert.Contains("业务委托为变量方式，请填写委托组织，便于通过委托关系查询共享中心。", Messages(share));
        }
    }
}
