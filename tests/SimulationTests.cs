/*
 * Simulates processes with FlowSimulation.Simulate and checks what each step writes to
 * FlowSimulation.Log: receivers, the executor's post, the chosen outcome, and message titles and
 * receivers. Simulate prepares the form, makes a bill of amount 3000 and runs the process for
 * Setup.Originator. LogOf finds an activity instance by its map state id and parses that
 * instance's newest log entry as JSON. Besides the outcome, tests check that nothing lasting is
 * produced: no approval assigns and no sent messages for the simulated instance. Other tests build
 * one-step processes with Scenario.Step to reach edge cases such as a step that finds no receiver.
 */
using System.Linq;
using Example;
using Host;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Kernel.Enum;
using Kingdee.BOS.Workflow.WFTest;
using Kingdee.BOS.WorkflowMember;
using Xunit;
using Scenario = Example.ApprovalScenario;

namespace Workflow.Tests
{
    /// <summary>S1 and S2: the host's test run of a process, made of the steps' simulation elements.</summary>
    public class SimulationTests
    {
        private static ProcessInstance Simulate(Kingdee.BOS.Workflow.Elements.Process process, string billNo)
        {
            // Setup.Form is called before the bill is made, as the tests that bypass this helper
            // also do.
            Setup.Form();
            return FlowSimulation.Simulate(Setup.Context(), process, Setup.FormId, Setup.Bill(billNo, 3000m), Setup.Originator);
        }

        private static JSONObject LogOf(ProcessInstance instance, int activityId)
        {
            var actInst = instance.ActivityInstances.First(a => a.MapStateId == activityId);
            // Last picks the newest entry if a step logs more than once, while First means a
            // revisited step is read from its first visit.
            return JSONObject.Parse(FlowSimulation.Log.Last(l => l.Key == actInst.StateInstanceId).Value);
        }

        [Fact]
        public void ApprovalStepsAreSimulatedWithTheirReceiversAndOutcomeWithoutSavingAnything()
        {
            var instance = Simulate(Scenario.ApprovalProcess(), "T-S1");

            Assert.Equal(MapResult.Finished, instance.Result);
            // The full approval scenario ends with the Consent outcome. The manager step logs two
            // receivers and post 11 for the executor, and step 3 logs its member config as the
            // applicant variable.
            Assert.Equal("3=Consent", instance.GetCustomerVariable("ApprovalResult"));
            var managers = LogOf(instance, 2);
            Assert.Equal("张三,王五", managers["ReceiverNames"]);
            Assert.Equal(11L, managers["ExecutorPostId"]);
            Assert.Equal("同意('Consent')", managers["AssignResultName"]);
            Assert.Equal("Variable:(申请人);", LogOf(instance, 3)["UserMemberConfig"]);
            // No assign is stored for the simulated instance, which shows the simulation saves
            // nothing.
            Assert.DoesNotContain(Host.Approvals.Assigns.ToList(), a => a.ProcessInstanceId == instance.MapInstanceId);
        }

        [Fact]
        public void ExecutorReachedThroughHisSecondPostIsLoggedWithThatPost()
        {
            Setup.Form();
            // The user holds posts 21 and 22 in that order, and the scheme selects post 22. The
            // log must therefore name the post that matched, not the user's first post.
            Platform.Posts[21] = "仓管员";
            Platform.Posts[22] = "质检主管";
            var user = Platform.AddUser(100050, "吴九");
            user.PostIds.AddRange(new long[] { 21, 22 });
            var process = Scenario.NewProcess("岗位");
            Scenario.Step(process, 2, "质检审批", Scenario.Approval<ApprovalAction>("质检审批", Scenario.Scheme("质检", null, new PostMemeber { Id = "22", Name = "质检主管" })));

            var log = LogOf(Simulate(process, "T-S1-P"), 2);

            Assert.Equal(22L, log["ExecutorPostId"]);
            Assert.Equal("质检主管", log["ExecutorPostName"]);
        }

        [Fact]
        public void ApprovalOutcomeIsTheFirstThatPassesTheRule()
        {
            var process = Scenario.ApprovalProcess();
            // The line from step 2 back to step 1 is dropped and a Reject line to step 4 is put
            // first in the list. Reject is then the first outcome whose line condition passes, so
            // the run goes 1, 2, 4.
            process.Lines.RemoveAll(l => l.SourceId == 2 && l.TargetId == 1);
            process.Lines.Insert(0, new Kingdee.BOS.Workflow.Elements.Line { SourceId = 2, TargetId = 4, Condition = "ActionResult == 'Reject'" });

            var instance = Simulate(process, "T-S1-R");

            Assert.Equal(new[] { 1, 2, 4 }, instance.ActivityInstances.Select(a => a.MapStateId));
            Assert.Equal("2=Reject", instance.GetCustomerVariable("ApprovalResult"));
            Assert.Equal("驳回('Reject')", LogOf(instance, 2)["AssignResultName"]);
        }

        [Fact]
        public void StepWithoutReceiversFailsUnlessItMayJumpOrIsTheShareCentre()
        {
            // Builds a one-step process whose scheme targets Setup.EmptyRole, a role the test
            // expects to yield no receiver. jump sets JumpNoReceiver, and condition, when given,
            // guards the scheme.
            ProcessInstance Nobody<T>(string billNo, bool jump, string condition = null) where T : ApprovalAction, new()
            {
                var process = Scenario.NewProcess("无人");
                var approval = Scenario.Approval<T>("总监审批", Scenario.Scheme("总监", condition, new RoleMember { Id = Setup.EmptyRole.ToString(), Name = "总监" }));
                approval.JumpNoReceiver = Scenario.Const(jump);
                Scenario.Step(process, 2, "总监审批", approval);
                return Simulate(process, billNo);
            }

            var failed = Nobody<ApprovalAction>("T-S1-N", false);
            // The condition FAmount > 1000000 fails for the 3000 bill, so no scheme applies. The
            // error then differs from the one for a scheme that finds nobody, and the log shows 无
            // for receivers.
            var noScheme = Nobody<ApprovalAction>("T-S1-X", false, "FAmount > 1000000");
            var jumped = Nobody<ApprovalAction>("T-S1-J", true);
            // A ShareServiceAction finishes without receivers even with jumping turned off.
            var shared = Nobody<ShareServiceAction>("T-S1-C", false);

            Assert.Equal(MapResult.Suspended, failed.Result);
            Assert.Equal("未找到参与人，请检查用户、角色、员工、岗位、部门、汇报关系中是否存在有效的用户", failed.Error);
            Assert.Equal(MapResult.Suspended, noScheme.Result);
            Assert.Equal("没有符合条件的参与人方案。", noScheme.Error);
            Assert.Equal("无", LogOf(noScheme, 2)["ReceiverNames"]);
            Assert.Equal(MapResult.Finished, jumped.Result);
            Assert.Equal(MapResult.Finished, shared.Result);
        }

        [Fact]
        public void MessageStepIsSimulatedWithItsReceiversAndSendsNothing()
        {
            Setup.Form();
            string billId = Setup.Bill("T-S2", 3000m);
            var bill = Setup.Load(billId);
            // The email address is saved on the bill before the run and then appears after the
            // semicolon in the logged receivers.
            bill["NotifyEmail"] = "t-s2@example.com";
            Platform.SaveBill(bill);

            var instance = FlowSimulation.Simulate(Setup.Context(), Example.Messages.NewProcess(MessageSenderType.PreOwner), Setup.FormId, billId, Setup.Originator);

            Assert.Equal(MapResult.Finished, instance.Result);
            var log = LogOf(instance, 2);
            Assert.Equal("采购申请 T-S2 已审批", log["Title"]);
            Assert.Equal("李四,张三,赵六,;t-s2@example.com", log["MessageReceivers"]);
            // Messaging.Messages is read under a lock on itself, and no message may carry this
            // instance's id.
            lock (Messaging.Messages) Assert.DoesNotContain(Messaging.Messages, m => m.Message.ProcinstId == instance.MapInstanceId);
        }

        [Fact]
        public void MessageStepWithoutReceiversStopsTheSimulationUnlessItMayJump()
        {
            ProcessInstance Nobody(string billNo, bool jump)
            {
                // The step's only receiver is user 999, which the test expects to resolve to
                // nobody. Without jump the simulation stops with its termination message.
                var step = Example.Messages.NewMessageStep(MessageSenderType.System, new UserMember { Id = "999" });
                step.JumpNoReceiver = Scenario.Const(jump);
                return Simulate(Example.Messages.Single(step), billNo);
            }

            var stopped = Nobody("T-S2-N", false);
            var jumped = Nobody("T-S2-J", true);

            Assert.Equal(MapResult.Suspended, stopped.Result);
            Assert.Equal("流程终止。", stopped.Error);
            Assert.Equal(MapResult.Finished, jumped.Result);
        }
    }
}
