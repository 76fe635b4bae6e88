// The start: it does the host's part and no more. It sets up the stand-in, lets the designer
// validate and set up actions, builds a process whose activities carry the project's action
// events, runs it for a bill the way the engine does, and prints what came out.
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models.WorkflowService;
using Kingdee.BOS.WorkflowMember;
using netDumbster.smtp;

namespace Example
{
    /// <summary>
    /// Runs each scenario in turn against one shared context and prints the outcome; Section,
    /// PrintNotices and PrintLogs are the printing helpers the other scenario classes call as well.
    /// </summary>
    internal static class Program
    {
        /// <summary>An SMTP receiver on a free local port: the host's mail goes here.</summary>
        public static readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start();

        /// <summary>
        /// The order matters: the form, its users and services exist before any bill is saved, and
        /// the mail port is set before any section can send mail.
        /// </summary>
        private static void Main()
        {
            // UTF-8 so the Chinese display names and status texts print readably.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var ctx = Setup.Context();
            // Called only to register the form, users and services; the returned BusinessInfo is
            // not needed here.
            Setup.Form();
            // The mail account points at an SMTP receiver on this machine.
            Mail.Account.SmtpPort = Smtp.Configuration.Port;
            Designer(ctx);
            // Amount 1500 is over the 1000 in the first step's script, so IsLarge should come out
            // as 'Y'.
            Run(ctx, Setup.Bill("PR0001", 1500m), "a submitted bill", Setup.NewProcess());
            // A completion step whose service (close) the bill's status does not allow.
            var completion = new Process { Id = "1002", DisplayName = "结束服务" };
            Setup.Step(completion, 1, "结束服务", new ServiceInvokeAction { DisplayName = "服务调用", ServiceModel = new InArgument<InvokeServiceModel>(new ConstExpression(new InvokeServiceModel { ServiceList = { Setup.CloseService } })) });
            // Setup.Bill saves this bill at its default status "B", and the Close operation lists
            // only "C" as its from-status, so the completion step's close service cannot go
            // through.
            Run(ctx, Setup.Bill("PR0002", 200m), "a bill whose completion service fails", completion);
            BillOperations.Run(ctx);
            ApprovalScenario.Run(ctx);
            Section("Mail that the SMTP receiver got");
            // Reads the receiver after the approval scenario, the section whose mail this listing
            // shows.
            foreach (var mail in Smtp.ReceivedEmail)
                Console.WriteLine(mail.FromAddress + " -> " + string.Join(",", mail.ToAddresses.Select(a => a.Address)) + ": " + mail.Subject + " | " + mail.MessageParts.First().BodyData.Trim());
            // Emptied so the receiver holds only mail sent by the sections that follow.
            Smtp.ClearReceivedEmail();
            Messages.Run(ctx);
            Simulation.Run(ctx);
            // Stopped last, after every section that could still send mail.
            Smtp.Stop();
        }

        /// <summary>The designer's calls: set actions up, then validate a process with errors.</summary>
        private static void Designer(Context ctx)
        {
            Section("Designer: set up actions");
            var script = new ScriptAction { BOSContext = ctx };
            // InitDefault supplies the display name printed below; the Script argument it sets up
            // is replaced on the next line.
            script.InitDefault();
            script.Script = new InArgument<string>();
            script.Script.SetConstValue("Remark = 'copied'");
            var copy = new ScriptAction();
            // Assign fills the second action from the first, so the copy's script value is read
            // back from the copy and not from the original.
            copy.Assign(script);
            Console.WriteLine("InitDefault name: " + script.DisplayName + "; copy's script: " + copy.Script.GetConstValue<string>());
            copy.Script.SetScript("FAmount * 2");
            Console.WriteLine("script argument: " + copy.Script.GetScript());

            var process = Setup.NewProcess();
            var activity = process.Activities[0];
            activity.Variables.Add(new TextVariable { Name = "Note", DisplayName = "备注" });
            var extend = new ActionEventExtend { ActionEvent = script };
            // Gathers the variables of both scopes: Note from the activity and IsLarge, Remark and
            // the others from the process, each with its scope name.
            extend.LoadVarList(activity.Variables, process.Variables);
            foreach (var view in extend.VarList)
                Console.WriteLine("variable: " + view.VarName + " (" + view.VarType + ", " + view.ScopeName + ") default '" + view.VarDefValue + "'");
            var bound = new InArgument<string>();
            // First throws if no entry is named IsLarge; NewProcess always adds it, so the lookup
            // finds one.
            bound.SetVariable(extend.VarList.First(v => v.VarName == "IsLarge"));
            // GetVariable resolves the bound variable against the same VarList the binding was
            // taken from.
            Console.WriteLine("bound to: " + bound.GetVariable(extend.VarList).VarName + " in " + bound.GetVariable(extend.VarList).Scope);

            var warn = new WarnMsgParticipantAction { Receivers = new InArgument<IEnumerable<IMember>>(new ConstExpression(new List<IMember> { new UserMember { Id = "100002", Name = "张三" } })) };
            Console.WriteLine("warn receivers: " + string.Join(",", warn.Receivers.GetConstValue().Select(m => m.Name)));
            var scheme = new ActionParticipant(new LocaleValue("缺省方案"));
            Console.WriteLine("participant scheme " + scheme.Name + " id " + scheme.Id + " type " + scheme.SchemeType);

            Section("Designer: validate a process with errors");
            var broken = Setup.NewProcess();
            ((ScriptAction)broken.Activities[0].ActionEvents[0]).Script = new InArgument<string>(new ConstExpression(" "));
            var stream = new ValidationStream(true);
            // An empty FormId and Code are passed alongside the broken process, so the validator
            // has more than one error to report.
            new ProcessExtend { Process = broken, FormId = "", Code = "" }.Validate(stream);
            foreach (var result in stream.GetOperateResult())
                Console.WriteLine(result.Name + ": " + result.Message);
        }

        private static void Run(Context ctx, string billId, string title, Process process)
        {
            Section("Run the process for " + title);
            // Loaded before the start so the bill's starting status can be compared with the one
            // printed at the end.
            var before = Setup.Load(billId);
            Console.WriteLine("bill " + before["BillNo"] + " amount " + before["Amount"] + " status " + before["DocumentStatus"]);
            var instance = WorkflowEngine.Start(ctx, process, Setup.FormId, billId);
            // Printed straight after Start, so sleeping activities are the ones still waiting for
            // queued work.
            Console.WriteLine("after start: " + instance.Result + ", sleeping: " + string.Join(",", instance.ActivityInstances.Where(a => a.IsSleeping).Select(a => a.MapStateId)));
            // Waits for the jobs queued on MainWorker, so the result, the activities and the bill
            // status below show the state after that work.
            MainWorker.WaitAll();
            Console.WriteLine("instance " + instance.MapInstanceId + ": " + instance.Result + (instance.Error != null ? " - " + instance.Error.Trim() : ""));
            Console.WriteLine("activities run: " + string.Join(" -> ", instance.ActivityInstances.Select(a => a.MapStateId + ":" + a.Result)));
            foreach (var v in instance.VariableInstances) Console.WriteLine("variable " + v.Name + " = " + v.Value);
            Console.WriteLine("bill status now " + Setup.Load(billId)["DocumentStatus"]);
            // Logs are keyed by state instance id; matching them against this instance's
            // activities skips the entries of earlier runs.
            foreach (var log in Platform.ExecuteLogs.Where(l => instance.ActivityInstances.Any(a => a.StateInstanceId == l.Key)))
                Console.WriteLine("execute log " + log.Key + ": " + log.Value);
            // TryGetValue gives 0 when the store table was never written to.
            Console.WriteLine("queued wake-ups stored: " + (Platform.Records.TryGetValue("T_WF_MAPSTATEMQSTORE", out var mq) ? mq.Count : 0));
            foreach (var entry in Logger.Entries) Console.WriteLine("log: " + entry);
            // Cleared so the next section prints only its own log entries.
            Logger.Entries.Clear();
        }

        /// <summary>What the messaging stand-in was asked to deliver since the last call.</summary>
        public static void PrintNotices()
        {
            // The lock is held over both the read and the Clear, so no message is added between
            // printing and emptying.
            lock (Messaging.Messages)
            {
                foreach (var message in Messaging.Messages) Console.WriteLine("  message: " + message);
                Messaging.Messages.Clear();
            }
            // Each outbox is emptied after printing, so the next call shows only what was sent
            // since.
            foreach (var sms in Messaging.SmsOutbox) Console.WriteLine("  sms: " + sms);
            Messaging.SmsOutbox.Clear();
            foreach (var push in Messaging.MobileOutbox) Console.WriteLine("  mobile: " + push);
            Messaging.MobileOutbox.Clear();
            foreach (var broadcast in Messaging.BroadcastOutbox) Console.WriteLine("  desktop: " + broadcast);
            Messaging.BroadcastOutbox.Clear();
            foreach (var mail in Mail.Sent) Console.WriteLine("  mail: " + mail);
            Mail.Sent.Clear();
        }

        /// <summary>The execute logs and workflow logs of an instance, and the host's log.</summary>
        public static void PrintLogs(ProcessInstance instance)
        {
            foreach (var log in Platform.ExecuteLogs.Where(l => instance.ActivityInstances.Any(a => a.StateInstanceId == l.Key)))
                Console.WriteLine("  execute log " + log.Key + ": " + log.Value);
            // A workflow log belongs to this instance when it names either the process instance or
            // one of its activity instances.
            foreach (var log in Platform.WfLogs.Where(l => l.ProcInstId == instance.MapInstanceId || instance.ActivityInstances.Any(a => a.StateInstanceId == l.ActInstId)))
                Console.WriteLine("  wf log: " + log);
            foreach (var entry in Logger.Entries) Console.WriteLine("  log: " + entry);
            Logger.Entries.Clear();
        }

        /// <summary>
        /// A blank line, then a header line, separating one scenario's output from the next.
        /// </summary>
        public static void Section(string title)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title);
        }
    }
}
