/*
 * Runs the two processes in simulation mode, each on a freshly saved bill of amount 3000 started
 * by the originator, and prints the path, the ApprovalResult variable and the simulation log.
 * Task, message and SMS counts are taken before each run and again after its queued work finishes,
 * so the difference shows what a simulated run added to those stores.
 */
using System;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow.Kernel.Enum;
using Kingdee.BOS.Workflow.WFTest;

namespace Example
{
    /// <summary>The host's test run of the approval process: simulated steps, nothing sent or saved.</summary>
    public static class Simulation
    {
        public static void Run(Context ctx)
        {
            Simulate(ctx, "the approval process", ApprovalScenario.ApprovalProcess(), "PR0200");
            Simulate(ctx, "the message process", Messages.NewProcess(MessageSenderType.PreOwner), "PR0201");
        }

        private static void Simulate(Context ctx, string name, Kingdee.BOS.Workflow.Elements.Process process, string billNo)
        {
            Program.Section("Simulation of " + name);
            // Snapshots of the three stores; the differences are printed at the end.
            int tasks = Host.Approvals.Assigns.Count, messages = Messaging.Messages.Count, sms = Messaging.SmsOutbox.Count;
            // Setup.Bill saves the bill at its default status B before the simulation starts on
            // it.
            var instance = FlowSimulation.Simulate(ctx, process, Setup.FormId, Setup.Bill(billNo, 3000m), Setup.Originator);
            // Waits for queued work, so the counts below include anything the run sent from a
            // worker.
            MainWorker.WaitAll();
            Console.WriteLine("simulated: " + instance.Result + (instance.Error != null ? " - " + instance.Error : "") + ", path " + string.Join(" -> ", instance.ActivityInstances.Select(a => a.MapStateId)));
            Console.WriteLine("ApprovalResult = " + instance.GetCustomerVariable("ApprovalResult"));
            foreach (var log in FlowSimulation.Log.Where(l => instance.ActivityInstances.Any(a => a.StateInstanceId == l.Key)))
                Console.WriteLine("  simulation log " + log.Key + ": " + log.Value);
            Console.WriteLine("tasks saved " + (Host.Approvals.Assigns.Count - tasks) + ", messages sent " + (Messaging.Messages.Count - messages) + ", sms sent " + (Messaging.SmsOutbox.Count - sms));
        }
    }
}
