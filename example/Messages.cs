// The message step: the host's part for it. A local SMTP receiver takes the mails; a process whose
// message step follows an approval runs for a bill; then the outboxes, the mails received, the
// print, the mail log and the execute log are printed, and the designer's calls on the step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Kernel.Enum;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.WorkflowMember;
using netDumbster.smtp;

namespace Example
{
    public static class Messages
    {
        public const string PrintTemplate = "PUR_Requisition_Print";
        /// <summary>
        /// User ids added by Run: Departed is marked forbidden, and BadPhone gets a phone number
        /// with dashes.
        /// </summary>
        public const long Departed = 100009, BadPhone = 100010;

        public static void Run(Context ctx)
        {
            Section("Message step after an approval: receivers a user, a role and a bill's e-mail field");
            Printing.AddTemplate(PrintTemplate);
            // The forbidden user stays among the receivers in NewProcess and is the only receiver
            // of the step near the end of Run.
            Platform.AddUser(Departed, "孙七", "sunqi@localhost", "13800000009").Forbidden = true;
            var smtp = Program.Smtp;
            {
                // Mail goes to the local SMTP receiver on its own port, so the mails sent can be
                // read back from smtp.ReceivedEmail.
                Mail.Account = new MailAccount { SmtpHost = "127.0.0.1", SmtpPort = smtp.Configuration.Port, From = "workflow@localhost", FromName = "工作流" };
                Console.WriteLine("SMTP receiver on 127.0.0.1:" + smtp.Configuration.Port);
                string billId = Setup.Bill("PR0003", 3000m);
                var bill = Setup.Load(billId);
                // Two addresses separated by "; " are saved on the bill; the EmailVariableMember
                // on FNotifyEmail in NewProcess reads them from there.
                bill["NotifyEmail"] = "purchase@example.com; audit@example.com";
                Platform.SaveBill(bill);

                Console.WriteLine("receivers: 李四; 孙七 (departed); role 经理 (张三, 王五 who delegates to 赵六); the bill's 通知邮箱: " + bill["NotifyEmail"]);
                var instance = WorkflowEngine.Start(ctx, NewProcess(MessageSenderType.PreOwner), Setup.FormId, billId, Setup.Originator);
                // Single() expects exactly one task for the manager in this instance; "1" passed
                // to Approve is the Id of the consent result in NewApprovalStep.
                var task = Approvals.TasksOf(Setup.Manager).Single(a => a.ProcessInstanceId == instance.MapInstanceId);
                Console.WriteLine("approval task " + task.AssignId + " for 张三: " + task.AssignName);
                Approvals.Approve(ctx, task.AssignId, Setup.Manager, "1", "同意采购");
                MainWorker.WaitAll();
                Console.WriteLine("instance " + instance.MapInstanceId + ": " + instance.Result + (instance.Error != null ? " - " + instance.Error.Trim() : ""));
                Report(instance);
                foreach (var mail in smtp.ReceivedEmail)
                {
                    Console.WriteLine("received mail from " + mail.FromAddress + " to " + string.Join(",", mail.ToAddresses.Select(a => a.Address)) + ": " + mail.Subject);
                    Console.WriteLine("  body: " + mail.MessageParts[0].BodyData.Trim());
                    // Attachments are parsed from the raw message data, not from the parts list
                    // used for the body.
                    foreach (var attachment in MailMessageMimeParser.ParseMessage(mail.Data).Attachments)
                        Console.WriteLine("  attachment: " + attachment.Name);
                }
            }

            Section("Message step to a receiver whose phone is malformed: the SMS gateway refuses it");
            Platform.AddUser(BadPhone, "钱十", "qianshi@localhost", "138-0000-0010");
            var badPhone = WorkflowEngine.Start(ctx, Single(NewMessageStep(MessageSenderType.System, new UserMember { Id = BadPhone.ToString() })), Setup.FormId, Setup.Bill("PR0006", 50m));
            MainWorker.WaitAll();
            Report(badPhone);

            Section("Message step whose mail server refuses the connection");
            // FreePort gives a port whose listener is already stopped, so nothing accepts
            // connections on it.
            Mail.Account = new MailAccount { SmtpHost = "127.0.0.1", SmtpPort = FreePort(), From = "workflow@localhost" };
            var refused = WorkflowEngine.Start(ctx, Single(NewMessageStep(MessageSenderType.ProcInstOriginator, new UserMember { Id = Setup.Finance.ToString() })), Setup.FormId, Setup.Bill("PR0004", 80m), Setup.Originator);
            MainWorker.WaitAll();
            Report(refused);

            Section("Message step without receivers");
            // The only receiver is the forbidden user.
            var none = WorkflowEngine.Start(ctx, Single(NewMessageStep(MessageSenderType.System, new UserMember { Id = Departed.ToString() })), Setup.FormId, Setup.Bill("PR0005", 10m));
            MainWorker.WaitAll();
            Console.WriteLine("instance " + none.MapInstanceId + ": " + none.Result + " - " + none.Error);

            Designer(ctx);
        }

        /// <summary>The designer's calls on a message step.</summary>
        private static void Designer(Context ctx)
        {
            Section("Designer: a message step");
            var legacy = new MessageAction { BOSContext = ctx };
            legacy.InitDefault();
            // Receivers is set rather than Participants; after loading, the receivers show up as a
            // single scheme.
            legacy.Receivers = new InArgument<IEnumerable<IMember>>(new ConstExpression(new List<IMember> { new RoleMember { Id = Setup.ManagerRole.ToString(), Name = "经理" } }));
            var process = ProcessLoader.Loaded(Single(legacy));
            // The sender is printed as a constant, and FormId and FormKey as variable names, after
            // InitDefault.
            Console.WriteLine("InitDefault: " + legacy.DisplayName + ", sender " + legacy.Sender.GetConstValue() + ", bill variables " + ((VariableExpression)legacy.FormId.Expression).VariableName + "/" + ((VariableExpression)legacy.FormKey.Expression).VariableName);
            var scheme = legacy.Participants.GetConstValue<IEnumerable<ActionParticipant>>().Single();
            Console.WriteLine("EndInit after loading: legacy receivers became scheme '" + scheme.Name + "' with " + string.Join(",", legacy.GetMembers().Select(m => m.Name)));
            var copy = new MessageAction();
            copy.Assign(legacy);
            // New MapStateContext objects are enough here to ask the copy whether it sends on
            // completion and on exception.
            Console.WriteLine("Assign: copy sends on completion " + copy.IsMessageType(new MapStateContext(), ActionMessageType.Complete) + ", on exception " + copy.IsMessageType(new MapStateContext(), ActionMessageType.Exception));

            // Clearing the sender and FormKey and making the title blank gives Validate errors to
            // print.
            legacy.Sender = null;
            legacy.Title = new InArgument<string>(new ConstExpression(" "));
            legacy.FormKey = null;
            var stream = new ValidationStream(true);
            legacy.Validate(stream);
            foreach (var error in stream.Errors) Console.WriteLine("Validate: " + error.Key + ": " + error.Message);

            // A user id that is not registered sits next to a real one; the names printed after
            // ImportValidate show which members it keeps.
            var imported = NewMessageStep(MessageSenderType.System, new UserMember { Id = Setup.Finance.ToString(), Name = "李四" }, new UserMember { Id = "999999", Name = "已删除用户" });
            imported.ImportValidate(ctx, new ValidationStream(true));
            Console.WriteLine("ImportValidate keeps: " + string.Join(",", imported.GetMembers().Select(m => m.Name)));
        }

        /// <summary>Approval by the manager, then the message step.</summary>
        public static SingleBillProcess NewProcess(MessageSenderType sender)
        {
            // Step 1 is the manager's approval and step 2 the message; the line between them has
            // no condition.
            var process = new SingleBillProcess { Id = "1002", DisplayName = "采购申请通知", FormId = Setup.FormId, FormKey = "PR" };
            process.Variables.Add(new TextVariable { Name = "KeyValue", DisplayName = "单据内码" });
            var approval = Setup.Step(process, 1, "经理审批", NewApprovalStep(Setup.Manager));
            approval.Variables.Add(new TextVariable { Name = "ActionResult", DisplayName = "审批结果" });
            var message = Setup.Step(process, 2, "通知", NewMessageStep(sender,
                new UserMember { Id = Setup.Finance.ToString(), Name = "李四" },
                new UserMember { Id = Departed.ToString(), Name = "孙七" },
                new RoleMember { Id = Setup.ManagerRole.ToString(), Name = "经理" },
                new EmailVariableMember { Id = "FNotifyEmail", Name = "通知邮箱" }));
            process.Connect(approval, message);
            return process;
        }

        public static SingleBillProcess Single(MessageAction action)
        {
            var process = new SingleBillProcess { Id = "1003", DisplayName = "通知", FormId = Setup.FormId, FormKey = "PR" };
            process.Variables.Add(new TextVariable { Name = "KeyValue", DisplayName = "单据内码" });
            Setup.Step(process, 1, "通知", action);
            return process;
        }

        public static ApprovalAction NewApprovalStep(long receiver)
        {
            var approval = new ApprovalAction();
            approval.InitDefault();
            approval.NewElementDefault();
            approval.MessageTitle = new InArgument<string>(new ConstExpression("请审批 {FBillNo}"));
            approval.MessageContent = new InArgument<string>(new ConstExpression("金额 {FAmount}"));
            approval.Actions = new InArgument<IEnumerable<AssignResult>>(new ConstExpression(new List<AssignResult>
            {
                new AssignResult { Id = "1", Name = "同意", ApprovalType = AssignResultApprovalType.SelectTypeApprove },
                new AssignResult { Id = "2", Name = "驳回", ApprovalType = AssignResultApprovalType.SelectTypeReject },
            }));
            // One default scheme holding only the given receiver.
            var scheme = new ActionParticipant(new LocaleValue("缺省方案")) { Receivers = new List<IMember> { new UserMember { Id = receiver.ToString() } } };
            approval.Participants = new InArgument<IEnumerable<ActionParticipant>>(new ConstExpression(new[] { scheme }));
            return approval;
        }

        /// <summary>A message step on all channels with the print attachment; one scheme with the receivers.</summary>
        public static MessageAction NewMessageStep(MessageSenderType sender, params IMember[] receivers)
        {
            var message = new MessageAction();
            message.InitDefault();
            message.Sender = new InArgument<MessageSenderType>(new ConstExpression(sender));
            message.Title = new InArgument<string>(new ConstExpression("采购申请 {FBillNo} 已审批"));
            message.Content = new InArgument<string>(new ConstExpression("申请人 {FApplicantId}，金额 {FAmount}。\n请安排采购。"));
            // The setters in the array switch on mail, SMS and XunTong notices with the same
            // constant.
            foreach (var flag in new Action<InArgument<bool>>[] { a => message.IsMailNotice = a, a => message.IsSMSNotice = a, a => message.IsXunTongNotice = a })
                flag(new InArgument<bool>(new ConstExpression(true)));
            message.PrintTemplate = new InArgument<string>(new ConstExpression(PrintTemplate));
            var scheme = new ActionParticipant(new LocaleValue("缺省方案")) { Receivers = receivers.ToList() };
            message.Participants = new InArgument<IEnumerable<ActionParticipant>>(new ConstExpression(new[] { scheme }));
            return message;
        }

        /// <summary>What the instance's message step sent and logged.</summary>
        private static void Report(ProcessInstance instance)
        {
            // Messages and mobile pushes are picked by process instance id. SMS and prints are
            // not, so _sms and _prints mark how many were already shown and only newer entries are
            // printed.
            string id = instance.MapInstanceId;
            lock (Messaging.Messages)
                foreach (var m in Messaging.Messages.Where(m => m.Message.ProcinstId == id))
                    Console.WriteLine("message " + m.Channel + " to " + string.Join(",", m.ReceiverIds) + " from " + m.Message.SenderId + ": " + m.Message.Title + (m.Message.FFileUpdate != null ? " [" + m.Message.FFileUpdate + "]" : ""));
            lock (Messaging.SmsOutbox)
                foreach (var sms in Messaging.SmsOutbox.Skip(_sms)) Console.WriteLine("SMS " + sms.ToString().Replace("\n", " "));
            _sms = Messaging.SmsOutbox.Count;
            lock (Messaging.MobileOutbox)
                foreach (var push in Messaging.MobileOutbox.Where(p => p.Message != null && p.Message.ProcinstId == id)) Console.WriteLine("mobile push " + push.ToString().Replace("\n", " "));
            lock (Printing.Outbox)
                foreach (var print in Printing.Outbox.Skip(_prints)) Console.WriteLine("print " + print + "\n  " + System.IO.File.ReadAllText(print.FilePath).Trim().Replace("\n", "\n  "));
            _prints = Printing.Outbox.Count;
            // Approval-module logs are left out; mail logs also show their SendMailInfoJson line.
            lock (Platform.WfLogs)
                foreach (var log in Platform.WfLogs.Where(l => l.ProcInstId == id && l.Module != WorkflowModule.Approval))
                    Console.WriteLine("log " + log.LogType + " [" + log.Module + "] " + log.Description.Trim().Split('\n')[0].Trim() + (log.Module == WorkflowModule.Mail ? " | " + Setting(log.Description) : ""));
            // Only the execute logs of the last activity instance are shown.
            foreach (var log in Platform.ExecuteLogs.Where(l => l.Key == instance.ActivityInstances.Last().StateInstanceId))
                Console.WriteLine("execute log: " + log.Value);
        }

        /// <summary>
        /// Cursors into the SMS and print outboxes, advanced by each Report call.
        /// </summary>
        private static int _sms, _prints;

        private static string Setting(string description)
        {
            // Returns the trimmed SendMailInfoJson line of a log description, or an empty string
            // when there is none.
            return description.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("SendMailInfoJson=")) ?? "";
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; it is read from the endpoint,
            // then the listener is stopped.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Section(string title)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title);
        }
    }
}
