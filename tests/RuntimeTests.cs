/*
 * Runs the example process and small hand-built processes through WorkflowEngine, then checks
 * process variables, the activity ids visited, the bill's stored status, the engine's logs and the
 * message store. Run starts a process and then waits on MainWorker, because Start can return while
 * queued work such as waking a sleeping activity is still pending. Tests that call Start directly
 * see only what had happened by then. Each test uses its own bill number, so records in the shared
 * stores can be told apart.
 */
using System.Linq;
using Example;
using Host;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Xunit;

// The host's stores are shared by all tests; the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Workflow.Tests
{
    /// <summary>R15, R16, R17 and R19: the example's process run for a bill through the engine.</summary>
    public class RuntimeTests
    {
        private static ProcessInstance Run(string billId)
        {
            var instance = WorkflowEngine.Start(Setup.Context(), Setup.NewProcess(), Setup.FormId, billId);
            // Without this wait the process can still be Undertaking, as the wakeup test shows in
            // its first asserts.
            MainWorker.WaitAll();
            return instance;
        }

        [Fact]
        public void ScriptWritesAProcessVariableFromTheBill()
        {
            // The amounts 1500 and 10 sit on either side of the limit the bill script uses, so one
            // bill must yield Y and the other N.
            var large = Run(Setup.Bill("T-R16-1", 1500m));
            var small = Run(Setup.Bill("T-R16-2", 10m));

            Assert.Equal("Y", large.VariableInstances["IsLarge"].Value);
            Assert.Equal("N", small.VariableInstances["IsLarge"].Value);
        }

        [Fact]
        public void LineConditionReadsABaseDataPropertyOfTheBill()
        {
            // No wait follows Start here, so the branch is the one chosen during Start: a bill led
            // by the deputy goes from activity 1 to 2, and one led by finance goes from 1 to 3.
            var deputys = WorkflowEngine.Start(Setup.Context(), ApprovalScenario.LeaderBranchProcess(), Setup.FormId, Setup.Bill("T-R18-L1", 1m, "B", Setup.Deputy), Setup.Originator);
            var finances = WorkflowEngine.Start(Setup.Context(), ApprovalScenario.LeaderBranchProcess(), Setup.FormId, Setup.Bill("T-R18-L2", 1m, "B", Setup.Finance), Setup.Originator);

            Assert.Equal(new[] { 1, 2 }, deputys.ActivityInstances.Select(a => a.MapStateId));
            Assert.Equal(new[] { 1, 3 }, finances.ActivityInstances.Select(a => a.MapStateId));
        }

        [Fact]
        public void WakeupAsyncWakesTheSleepingActivityAndStoresTheMessage()
        {
            var instance = WorkflowEngine.Start(Setup.Context(), Setup.NewProcess(), Setup.FormId, Setup.Bill("T-R19", 1m));
            // The last activity is the one left waiting, and the same object is checked again
            // after the wait, so its state changes in place.
            var waiting = instance.ActivityInstances.Last();
            Assert.True(waiting.IsSleeping);
            Assert.Equal(MapResult.Undertaking, instance.Result);

            MainWorker.WaitAll();

            Assert.False(waiting.IsSleeping);
            Assert.Equal(MapResult.Finished, instance.Result);
            // The stored message row is matched to the sleeping activity through its
            // StateInstanceId.
            Assert.Contains(Platform.Records["T_WF_MAPSTATEMQSTORE"], r => (string)r["ActInstId"] == waiting.StateInstanceId);
        }

        [Fact]
        public void ServiceInvokeClosesTheBillAndTerminateEndsTheProcess()
        {
            string id = Setup.Bill("T-R15", 100m);

            var instance = Run(id);

            // A full run walks all six activities in order and leaves the bill in status D, while
            // Remark is never given a value.
            Assert.Equal("D", Setup.Load(id)["DocumentStatus"]);
            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, instance.ActivityInstances.Select(a => a.MapStateId));
            Assert.Null(instance.VariableInstances["Remark"].Value);
        }

        [Fact]
        public void FailingServiceStopsCompletionWithItsMessage()
        {
            var process = new Process { DisplayName = "p" };
            // The single step reuses the first action of activity 5 of the example process, the
            // service that closes the bill. Run alone, no earlier step moves the new bill out of
            // status B, so the service refuses and the process is Suspended with its message,
            // which is compared after trimming.
            Setup.Step(process, 1, "结束", Setup.NewProcess().Activities.Single(a => a.Id == 5).ActionEvents[0]);

            var instance = WorkflowEngine.Start(Setup.Context(), process, Setup.FormId, Setup.Bill("T-R15-F", 100m));

            Assert.Equal(MapResult.Suspended, instance.Result);
            Assert.Equal("单据T-R15-F的状态B不允许关闭", instance.Error.Trim());
        }

        [Fact]
        public void ServiceInvokeWithoutServicesDoesNothingAndLogsSo()
        {
            var process = new Process { DisplayName = "p" };
            // A ServiceInvokeAction with no services still lets the process finish and leaves the
            // bill in B. Its only trace is an execute log entry keyed by the step's
            // StateInstanceId.
            Setup.Step(process, 1, "结束", new ServiceInvokeAction { DisplayName = "服务调用" });
            string id = Setup.Bill("T-R15-E", 1m);

            var instance = WorkflowEngine.Start(Setup.Context(), process, Setup.FormId, id);

            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Equal("B", Setup.Load(id)["DocumentStatus"]);
            Assert.Contains(Platform.ExecuteLogs, l => l.Key == instance.ActivityInstances[0].StateInstanceId && l.Value.Contains("结束节点没有配置可执行的服务"));
        }
    }
}
