/*
 * Drives message actions through the workflow engine and calls the mail, SMS and platform message
 * providers directly, then checks each channel: stored messages, the SMS and mobile outboxes, a
 * loopback SMTP server, print requests, workflow logs and execute logs. MailServer is a collection
 * fixture, so all tests in the "Mail" collection share one SMTP server and run one after another.
 * Each test's constructor re-points Mail.Account at it because WithMail swaps the account
 * temporarily. Shared static lists are read under lock, and every lookup filters by instance or
 * message id because the stores are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Example;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Kernel.Enum;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.WorkflowMember;
using netDumbster.smtp;
using Xunit;

namespace Workflow.Tests
{
    /// <summary>The SMTP receiver of the tests that send mail; they change the host's mail account one at a time.</summary>
    public sealed class MailServer : IDisposable
    {
        public MailServer()
        {
            // A random loopback port keeps the server from clashing with other listeners; the
            // account reads the chosen port back from the server's configuration.
            Smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            // The password is a known value so later tests can check that logs never contain it.
            Account = new MailAccount { SmtpHost = "127.0.0.1", SmtpPort = Smtp.Configuration.Port, From = "workflow@localhost", Password = "secret" };
            Mail.Account = Account;
            // The departed user is marked Forbidden; tests expect such a user to be dropped
            // wherever they appear as a receiver.
            Platform.AddUser(Messages.Departed, "孙七", "sunqi@localhost", "13800000009").Forbidden = true;
            // This user is added without a phone number so the SMS test can show receivers without
            // one are skipped.
            Platform.AddUser(NoPhone, "周八", "zhouba@localhost");
        }

        public const long NoPhone = 100048;
        public SimpleSmtpServer Smtp { get; }
        public MailAccount Account { get; }

        public void Dispose() { Smtp.Dispose(); }
    }

    [CollectionDefinition("Mail")]
    public class MailCollection : ICollectionFixture<MailServer> { }

    /// <summary>R8, R9, R10, and D1/D2 of the message step.</summary>
    [Collection("Mail")]
    public class MessageTests
    {
        private readonly MailServer _mail;
        private static readonly Context Ctx = Setup.Context();

        /// <summary>
        /// Resetting Mail.Account here undoes any account a previous test left behind.
        /// </summary>
        public MessageTests(MailServer mail)
        {
            _mail = mail;
            Mail.Account = mail.Account;
            Setup.Form();
        }

        /// <summary>
        /// Starts a one-step process on a new bill with amount 500 and waits for MainWorker's
        /// background work, so results and outputs are complete when it returns. The amount of 500
        /// decides which scheme conditions hold in the tests below.
        /// </summary>
        private static ProcessInstance Run(MessageAction step, string billNo, long originator = Setup.Originator)
        {
            var instance = WorkflowEngine.Start(Ctx, Messages.Single(step), Setup.FormId, Setup.Bill(billNo, 500m), originator);
            MainWorker.WaitAll();
            return instance;
        }

        /// <summary>
        /// The engine's worker threads add to Messaging.Messages, so reads take the same lock.
        /// </summary>
        private static List<StoredMessage> Stored(string procInstId, MessageChannel channel)
        {
            lock (Messaging.Messages) return Messaging.Messages.Where(m => m.Message.ProcinstId == procInstId && m.Channel == channel).ToList();
        }

        private static List<WfLog> Logs(string procInstId, WorkflowModule module)
        {
            lock (Platform.WfLogs) return Platform.WfLogs.Where(l => l.ProcInstId == procInstId && l.Module == module).ToList();
        }

        /// <summary>
        /// Clears the print template so only the test that registers one gets a printed attachment.
        /// </summary>
        private static MessageAction Step(MessageSenderType sender, params IMember[] receivers)
        {
            var step = Messages.NewMessageStep(sender, receivers);
            step.PrintTemplate = null;
            return step;
        }

        private static IMember User(long id) { return new UserMember { Id = id.ToString() }; }

        [Fact]
        public void MessageStepAfterAnApprovalReachesEveryChannelWithThePrint()
        {
            // Registering the template is what makes the mail below carry a PDF and the approver's
            // print request appear.
            Printing.AddTemplate(Messages.PrintTemplate);
            string billId = Setup.Bill("T-R8-1", 3000m);
            var bill = Setup.Load(billId);
            // The notify field mixes ";" and "," separators and contains one invalid entry; only
            // the two valid addresses reach the mail, after the receivers' own addresses.
            bill["NotifyEmail"] = "t-r8-1@example.com;bad address, t-r8-2@example.com";
            Platform.SaveBill(bill);

            var instance = WorkflowEngine.Start(Ctx, Messages.NewProcess(MessageSenderType.PreOwner), Setup.FormId, billId, Setup.Originator);
            var task = Approvals.TasksOf(Setup.Manager).Single(a => a.ProcessInstanceId == instance.MapInstanceId);
            // With the PreOwner sender, the manager who approves here becomes the message's
            // sender, as the assertions below check.
            Approvals.Approve(Ctx, task.AssignId, Setup.Manager, "1", "同意");
            MainWorker.WaitAll();

            Assert.Equal(MapResult.Finished, instance.Result);
            var stored = Stored(instance.MapInstanceId, MessageChannel.Workflow).Single();
            // Receivers are stored in this order, and the SMS phones and mobile receiver ids below
            // follow the same order.
            Assert.Equal(new long[] { Setup.Finance, Setup.Manager, Setup.Deputy }, stored.ReceiverIds);
            Assert.Equal(Setup.Manager, stored.Message.SenderId);
            Assert.Equal("采购申请 T-R8-1 已审批", stored.Message.Title);
            Assert.Equal("申请人 赵六，金额 3000。\n请安排采购。", stored.Message.Content);
            Assert.Single(Stored(instance.MapInstanceId, MessageChannel.Platform), m => m.Message.Title == stored.Message.Title);
            lock (Messaging.SmsOutbox)
                Assert.Contains(Messaging.SmsOutbox, s => s.SMSMessage.Contains("3000") && s.PhoneInfos.Select(p => p.Phone).SequenceEqual(new[] { "13800000003", "13800000002", "13800000005" }));
            lock (Messaging.MobileOutbox)
                Assert.Contains(Messaging.MobileOutbox, p => p.Message?.ProcinstId == instance.MapInstanceId && p.ReceiverIds.SequenceEqual(new[] { "100003", "100002", "100005" }));

            // The mail subject adds a fixed prefix and the sender's name to the message title.
            var mail = _mail.Smtp.ReceivedEmail.Single(m => m.Subject == "[工作流消息]采购申请 T-R8-1 已审批(发送人：张三)");
            Assert.Equal(new[] { "lisi@localhost", "zhangsan@localhost", "zhaoliu@localhost", "t-r8-1@example.com", "t-r8-2@example.com" }, mail.ToAddresses.Select(a => a.Address));
            var attachment = MailMessageMimeParser.ParseMessage(mail.Data).Attachments.Single();
            Assert.EndsWith(".pdf", attachment.Name);
            Assert.Contains("单据编号,T-R8-1", new System.IO.StreamReader(attachment.ContentStream).ReadToEnd());
            lock (Printing.Outbox) Assert.Contains(Printing.Outbox, p => p.UserId == Setup.Manager && p.InSession && p.Request.Contains(" " + billId + " "));

            // The execute log is keyed by the last activity's state instance id and holds the
            // title, sender and receiver names as JSON text.
            var log = Platform.ExecuteLogs.Single(l => l.Key == instance.ActivityInstances.Last().StateInstanceId).Value;
            Assert.Contains("\"标题\":\"采购申请 T-R8-1 已审批\",\"发送人\":\"张三,\",\"接收人\":\"李四,张三,赵六,\",\"接收时间\"", log);
        }

        [Fact]
        public void ReceiversComeFromTheFirstSchemeWhoseConditionHoldsAndYieldsSomeone()
        {
            var step = Step(MessageSenderType.System);
            // Schemes are tried in order against the bill amount of 500: the first condition
            // fails; the second holds but lists only the forbidden user, so it yields nobody; the
            // third has an empty RuleExpression, which counts as holding, and it gives Finance.
            // The fourth is never reached.
            step.Participants = new InArgument<IEnumerable<ActionParticipant>>(new ConstExpression(new[]
            {
                new ActionParticipant { Condition = new RuleExpression { CompiledExpression = "FAmount > 1000" }, Receivers = new List<IMember> { User(Setup.Manager) } },
                new ActionParticipant { Condition = new RuleExpression { CompiledExpression = "FAmount > 100" }, Receivers = new List<IMember> { User(Messages.Departed) } },
                new ActionParticipant { Condition = new RuleExpression(), Receivers = new List<IMember> { User(Setup.Finance) } },
                new ActionParticipant { Receivers = new List<IMember> { User(Setup.Originator) } },
            }));

            var instance = Run(step, "T-R8-2");

            Assert.Equal(new[] { Setup.Finance }, Stored(instance.MapInstanceId, MessageChannel.Workflow).Single().ReceiverIds);
        }

        [Fact]
        public void WithoutReceiversTheStepFailsWithTheNoMemberMessageUnlessItMayJumpAndNoSchemeAlwaysFails()
        {
            // A step whose only receiver is forbidden, with no jump allowed, suspends the instance
            // with the no-receiver message.
            var departedOnly = Run(Step(MessageSenderType.System, User(Messages.Departed)), "T-R8-3");
            var jumping = Step(MessageSenderType.System, User(Messages.Departed));
            // With JumpNoReceiver on, the step finishes without storing a message or writing an
            // execute log.
            jumping.JumpNoReceiver = new InArgument<bool>(new ConstExpression(true));
            var noScheme = Step(MessageSenderType.System, User(Setup.Finance));
            // The only scheme's condition fails at amount 500; the instance is suspended with the
            // no-matching-scheme error even though it shares the jump setting.
            noScheme.Participants.GetConstValue<IEnumerable<ActionParticipant>>().Single().Condition = new RuleExpression { CompiledExpression = "FAmount > 1000" };
            noScheme.JumpNoReceiver = jumping.JumpNoReceiver;

            var jumped = Run(jumping, "T-R8-5");
            var noSchemeHolds = Run(noScheme, "T-R8-4");

            Assert.Equal(MapResult.Suspended, departedOnly.Result);
            Assert.Equal("未找到接收人，请检查用户、角色、员工、岗位、部门、汇报关系中是否存在有效的用户", departedOnly.Error);
            Assert.Equal(MapResult.Suspended, noSchemeHolds.Result);
            Assert.Equal("没有符合条件的参与人方案。", noSchemeHolds.Error);
            Assert.Equal(MapResult.Finished, jumped.Result);
            Assert.Empty(Stored(jumped.MapInstanceId, MessageChannel.Workflow));
            Assert.Empty(Platform.ExecuteLogs.Where(l => l.Key == jumped.ActivityInstances[0].StateInstanceId));
        }

        [Fact]
        public void SenderIsTheSystemTheOriginatorOrElseThePreviousApprover()
        {
            var system = Run(Step(MessageSenderType.System, User(Setup.Finance)), "T-R8-7");
            var originator = Run(Step(MessageSenderType.ProcInstOriginator, User(Setup.Finance)), "T-R8-8", Setup.Buyer);
            var noApprover = Run(Step(MessageSenderType.PreOwner, User(Setup.Finance)), "T-R8-9", Setup.Deputy);

            // The System sender stores a fixed sender id, ProcInstOriginator uses whoever started
            // the instance, and PreOwner with no earlier approver falls back to the originator.
            Assert.Equal(16394L, Stored(system.MapInstanceId, MessageChannel.Workflow).Single().Message.SenderId);
            Assert.Equal(Setup.Buyer, Stored(originator.MapInstanceId, MessageChannel.Workflow).Single().Message.SenderId);
            Assert.Equal(Setup.Deputy, Stored(noApprover.MapInstanceId, MessageChannel.Workflow).Single().Message.SenderId);
            Assert.Contains("\"发送人\":\"王五,\"", Platform.ExecuteLogs.Single(l => l.Key == originator.ActivityInstances[0].StateInstanceId).Value);
        }

        [Fact]
        public void SmsGoesToReceiversWithAPhoneAndToTheBillsPhoneField()
        {
            // The NoPhone user contributes no number; Finance's phone and the bill's note field
            // supply the two numbers expected.
            var step = Step(MessageSenderType.System, User(MailServer.NoPhone), User(Setup.Finance), new PhoneVariableMember { Id = "FNote" });
            // "{FBillNo}" in the content is replaced by the bill number, so the text sent is
            // "T-R8-10 T-R8-10".
            step.Content = new InArgument<string>(new ConstExpression("T-R8-10 {FBillNo}"));
            string billId = Setup.Bill("T-R8-10", 1m);
            var bill = Setup.Load(billId);
            // The note holds two comma-separated entries, but only the first one ends up in the
            // phone list.
            bill["Note"] = "13900000010, +86 139";
            Platform.SaveBill(bill);

            WorkflowEngine.Start(Ctx, Messages.Single(step), Setup.FormId, billId);
            MainWorker.WaitAll();

            lock (Messaging.SmsOutbox)
                Assert.Equal(new[] { "13800000003", "13900000010" }, Messaging.SmsOutbox.Single(s => s.SMSMessage == "T-R8-10 T-R8-10").PhoneInfos.Select(p => p.Phone));
        }

        [Fact]
        public void NoMessageGoesOutWhenTheStepSendsNoCompletionMessage()
        {
            var step = Step(MessageSenderType.System, User(Setup.Finance));
            // Turning off the normal message type makes the step finish without storing any
            // message.
            step.MessageTypeNormal = new InArgument<bool>(new ConstExpression(false));

            var instance = Run(step, "T-R8-11");

            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Empty(Stored(instance.MapInstanceId, MessageChannel.Workflow));
        }

        private static Message NewMessage(string procInstId)
        {
            // The id serves as message id, instance id and title so that lookups can find the
            // message; the two-line content shows the newline converted to <BR> in mail.
            return new Message { MessageId = procInstId, ProcinstId = procInstId, Title = procInstId, Content = "line 1\nline 2" };
        }

        private static List<StoredMessage> Notices(string procInstId) { return Stored(procInstId, MessageChannel.AdminNotice); }

        /// <summary>
        /// Sets the mail account and the virtual-mail parameters for one send; FUseVirtualMail is
        /// on whenever a virtual account set is given. The finally block turns virtual mail off and
        /// restores the fixture account even if the send throws, so later tests are unaffected.
        /// </summary>
        private void WithMail(MailAccount account, string virtualAccountSet, Action send)
        {
            Mail.Account = account;
            Platform.SetParameter("WF_SystemParameter", "FUseVirtualMail", virtualAccountSet != null);
            Platform.SetParameter("WF_SystemParameter", "FVirtualAccountSet", virtualAccountSet);
            try
            {
                send();
            }
            finally
            {
                Platform.SetParameter("WF_SystemParameter", "FUseVirtualMail", false);
                Mail.Account = Account();
            }
        }

        private MailAccount Account() { return _mail.Account; }

        [Fact]
        public void SendEmailWithParamSendsOverSmtpAndLogsTheMaskedSettings()
        {
            new EmailProvider().SendEmailWithParam(Ctx, new UserMember { Id = Setup.Manager.ToString(), Name = "张三" }, NewMessage("T-R9-1"),
                new[] { new UserMember { Id = Setup.Finance.ToString() }, new UserMember { Id = Messages.Departed.ToString() } }, new List<string> { "t-r9-1@example.com" });

            var mail = _mail.Smtp.ReceivedEmail.Single(m => m.Subject.Contains("T-R9-1"));
            Assert.Equal("[工作流消息]T-R9-1(发送人：张三)", mail.Subject);
            Assert.Equal(new[] { "lisi@localhost", "t-r9-1@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal("line 1<BR>line 2", mail.MessageParts[0].BodyData.Trim());
            var log = Logs("T-R9-1", WorkflowModule.Mail).Single();
            Assert.Equal(LogType.Normal, log.LogType);
            Assert.Contains("发送邮件成功!用户workflow@localhost发送邮件到lisi@localhost,t-r9-1@example.com。", log.Description);
            // The logged settings show an empty Password, and the real password appears nowhere in
            // the description.
            Assert.Contains("\"Password\":\"\"", log.Description);
            Assert.DoesNotContain("secret", log.Description);
            Assert.Empty(Notices("T-R9-1"));
        }

        [Fact]
        public void MailIsRoutedByTheVirtualMailSettings()
        {
            // Six routings: set "1" with a valid account sends; set "1" with no account or with an
            // empty host fails; set "2" with no sender account fails; "" logs the legacy-setting
            // message; null with no account fails. Only the failures raise an admin notice, so
            // T-R9-2 and T-R9-6 have none.
            WithMail(Account(), "1", () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-2"), null, new List<string> { "t-r9-2@example.com" }));
            WithMail(null, "1", () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-3"), null, new List<string> { "t-r9-3@example.com" }));
            WithMail(new MailAccount { SmtpHost = "" }, "1", () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-4"), null, new List<string> { "t-r9-4@example.com" }));
            WithMail(null, "2", () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-5"), null, new List<string> { "t-r9-5@example.com" }));
            WithMail(null, "", () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-6"), null, new List<string> { "t-r9-6@example.com" }));
            WithMail(null, null, () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-7"), null, new List<string> { "t-r9-7@example.com" }));

            Assert.Single(_mail.Smtp.ReceivedEmail, m => m.Subject.Contains("T-R9-2"));
            Assert.Contains("虚拟邮箱为单个账户。请在", Logs("T-R9-3", WorkflowModule.Mail).Single().Description);
            Assert.Contains("虚拟邮箱为单个账户。邮件虚拟账户的邮件服务器不存在", Logs("T-R9-4", WorkflowModule.Mail).Single().Description);
            Assert.Contains("虚拟邮箱为多个账户。发送人未配置邮件服务器信息", Logs("T-R9-5", WorkflowModule.Mail).Single().Description);
            Assert.Contains("虚拟邮箱为旧版本设置", Logs("T-R9-6", WorkflowModule.Mail).Single().Description);
            Assert.Contains("发送人未配置邮件服务器信息", Logs("T-R9-7", WorkflowModule.Mail).Single().Description);
            foreach (var failed in new[] { "T-R9-3", "T-R9-4", "T-R9-5", "T-R9-7" })
                Assert.Contains("发送邮件失败。", Notices(failed).Single().Message.Content);
            Assert.Empty(Notices("T-R9-2"));
            Assert.Empty(Notices("T-R9-6"));
        }

        [Fact]
        public void EmptyRecipientsAreLoggedOnly()
        {
            // With only a forbidden receiver and no extra addresses there is no recipient: an
            // error log marked for resend and no admin notice.
            new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-8"), new[] { new UserMember { Id = Messages.Departed.ToString() } }, null);

            var log = Logs("T-R9-8", WorkflowModule.Mail).Single();
            Assert.Equal(LogType.Error, log.LogType);
            Assert.Contains("发送邮件失败！接收人为空", log.Description);
            Assert.Equal("1", log.EmailResend);
            Assert.Empty(Notices("T-R9-8"));
        }

        [Fact]
        public void RefusedConnectionIsLoggedWithTheErrorAndNoticed()
        {
            // Binding to port 0 and stopping again yields a port with no listener, so the SMTP
            // connection is refused.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            WithMail(new MailAccount { SmtpHost = "127.0.0.1", SmtpPort = closed, Password = "secret" }, null,
                () => new EmailProvider().SendEmailWithParam(Ctx, null, NewMessage("T-R9-9"), null, new List<string> { "t-r9-9@example.com" }));

            var log = Logs("T-R9-9", WorkflowModule.Mail).Single();
            Assert.Equal(LogType.Error, log.LogType);
            // The log carries the SMTP exception text and the configured port, but still not the
            // password.
            Assert.Contains("邮件服务器返回异常结果如下：Failure sending mail. Connection refused", log.Description);
            Assert.Contains("\"SmtpPort\":" + closed, log.Description);
            Assert.DoesNotContain("secret", log.Description);
            var notice = Notices("T-R9-9").Single();
            // The failure notice goes to a fixed receiver id with the AssignFail message type and
            // repeats the exception text.
            Assert.Equal(new long[] { 16394 }, notice.ReceiverIds);
            Assert.Equal(WFMessageType.AssignFail, notice.Message.WFMessageType);
            Assert.Contains("Connection refused", notice.Message.Content);
        }

        [Fact]
        public void SmsProviderHandsPhonesAndTextToTheGatewayAndReportsARefusal()
        {
            var sms = new SMSProvider { PhoneList = new List<string> { "13900000011", "13900000012" } };
            // The list holding the dashed number is refused as a whole: Result is false and
            // nothing reaches the outbox, not even the valid first number.
            var refused = new SMSProvider { PhoneList = new List<string> { "13900000013", "139-0000-0014" } };

            sms.SendMessage(new ActionEventContext { BOSContext = Ctx }, new Message { Title = "title", Content = "T-R10-1" }, new UserMember[0], "", "");
            refused.SendMessage(new ActionEventContext { BOSContext = Ctx }, new Message { Title = "title", Content = "T-R10-4" }, new UserMember[0], "", "");

            Assert.True(sms.Result);
            Assert.False(refused.Result);
            lock (Messaging.SmsOutbox)
            {
                Assert.Equal(new[] { "13900000011", "13900000012" }, Messaging.SmsOutbox.Single(s => s.SMSMessage == "T-R10-1").PhoneInfos.Select(p => p.Phone));
                Assert.DoesNotContain(Messaging.SmsOutbox, s => s.SMSMessage == "T-R10-4");
            }
        }

        [Fact]
        public void MessageProviderStoresThePlatformMessageForTheReceivers()
        {
            var receivers = new[] { new UserMember { Id = Setup.Finance.ToString() }, new UserMember { Id = Messages.Departed.ToString() } };

            // Through the action-context overload the forbidden receiver is dropped and the
            // message is stored in both the workflow and platform channels.
            new MessageProvider().SendMessage(new ActionEventContext { BOSContext = Ctx }, NewMessage("T-R10-2"), receivers, "", "");
            // With IsSendBasicPlatformMsg false, only the workflow copy is stored.
            new MessageProvider().SendMessage(Ctx, NewMessage("T-R10-3"), receivers, new SendMessageArgs { IsSendBasicPlatformMsg = false });

            Assert.Equal(new[] { Setup.Finance }, Stored("T-R10-2", MessageChannel.Workflow).Single().ReceiverIds);
            Assert.Single(Stored("T-R10-2", MessageChannel.Platform));
            Assert.Single(Stored("T-R10-3", MessageChannel.Workflow));
            Assert.Empty(Stored("T-R10-3", MessageChannel.Platform));
        }

        /// <summary>
        /// Places the step in a single-step process before validating; the returned process is not
        /// used.
        /// </summary>
        private static List<string> Errors(MessageAction step)
        {
            var stream = new ValidationStream(true);
            Messages.Single(step);
            step.Validate(stream);
            return stream.Errors.Select(e => e.Message).ToList();
        }

        [Fact]
        public void ValidateReportsSenderTextsBindingsAndSchemes()
        {
            var good = Step(MessageSenderType.System, User(Setup.Finance));
            var broken = Step(MessageSenderType.System, User(Setup.Finance));
            // A null sender, a whitespace title, a null content and a FormId bound to a missing
            // process variable give four errors in that order.
            broken.Sender = null;
            broken.Title = new InArgument<string>(new ConstExpression(" "));
            broken.Content = null;
            broken.FormId = new InArgument<string>(new VariableExpression(VariableScope.Process, "NoSuchVariable"));
            var lone = Step(MessageSenderType.System, User(Setup.Finance));
            // A condition on the only scheme is reported as unnecessary.
            lone.Participants.GetConstValue<IEnumerable<ActionParticipant>>().Single().Condition = new RuleExpression { FilterExpression = "金额>1000" };
            var empty = Step(MessageSenderType.System);
            var combination = Step(MessageSenderType.System, new CombinationMember { MemberRow = { new CombinationMemberRow { LeftBracket = "(", Member = User(Setup.Finance) } } });
            combination.Participants.GetConstValue<IEnumerable<ActionParticipant>>().Single().SchemeType = ParticipantSchemeType.Combination;

            Assert.Empty(Errors(good));
            Assert.Equal(new[] { "消息动作的“发送人”不能为空!", "消息动作的“标题”不能为空!", "消息动作的“内容”不能为空!", "消息动作的“单据变量”不能为空!" }, Errors(broken));
            Assert.Equal(new[] { "只有一个参与人方案，无需设置条件。" }, Errors(lone));
            // A step with no receivers gets a default scheme with no dimension set, reported with
            // the approval action's wording.
            Assert.Equal(new[] { "审批动作的“参与人”，方案“缺省方案”没有设置参与人纬度!" }, Errors(empty));
            Assert.Equal(new[] { "审批动作的“参与人”，方案“缺省方案”参与人组合括号设置不匹配!" }, Errors(combination));
        }

        [Fact]
        public void ImportValidateDropsMembersThatStandForNoOne()
        {
            // ImportValidate keeps Finance and the email variable member, and drops the unknown
            // user and the role that has no users.
            var schemes = Step(MessageSenderType.System, User(Setup.Finance), User(999001), new RoleMember { Id = Setup.EmptyRole.ToString() }, new EmailVariableMember { Id = "FNotifyEmail" });
            // The legacy Receivers list is filtered in place, so the unknown user 999002 is
            // removed and the manager kept.
            var legacy = new MessageAction { Receivers = new InArgument<IEnumerable<IMember>>(new ConstExpression(new List<IMember> { User(999002), User(Setup.Manager) })) };

            schemes.ImportValidate(Ctx, new ValidationStream(true));
            legacy.ImportValidate(Ctx, new ValidationStream(true));

            Assert.Equal(new[] { Setup.Finance.ToString(), "FNotifyEmail" }, schemes.GetMembers().Select(m => m.Id));
            Assert.Equal(new[] { Setup.Manager.ToString() }, legacy.Receivers.GetConstValue().Select(m => m.Id));
        }

        [Fact]
        public void SetUpCopyAndLoadALegacyStep()
        {
            var legacy = new MessageAction { BOSContext = Ctx };
            // InitDefault gives the step its default name and the System sender, both checked
            // below.
            legacy.InitDefault();
            legacy.Receivers = new InArgument<IEnumerable<IMember>>(new ConstExpression(new List<IMember> { new RoleMember { Id = Setup.ManagerRole.ToString() } }));
            legacy.MessageTypeCancel = new InArgument<bool>(new ConstExpression(true));
            var copy = new MessageAction();

            // Loading the process turns the legacy Receivers into one default scheme with no
            // compiled condition, which Assign then copies.
            ProcessLoader.Loaded(Messages.Single(legacy));
            copy.Assign(legacy);

            Assert.Equal("消息", legacy.DisplayName.ToString());
            Assert.Equal(MessageSenderType.System, legacy.Sender.GetConstValue());
            var scheme = copy.Participants.GetConstValue<IEnumerable<ActionParticipant>>().Single();
            Assert.Equal("缺省方案", scheme.Name.ToString());
            Assert.Null(scheme.Condition.CompiledExpression);
            Assert.Equal(new[] { Setup.ManagerRole.ToString() }, copy.GetMembers().Select(m => m.Id));
            // Complete is reported without being set explicitly, Cancel because it was set before
            // loading, while Exception and Null are not.
            Assert.True(copy.IsMessageType(new MapStateContext(), ActionMessageType.Complete));
            Assert.True(copy.IsMessageType(new MapStateContext(), ActionMessageType.Cancel));
            Assert.False(copy.IsMessageType(new MapStateContext(), ActionMessageType.Exception));
            Assert.False(copy.IsMessageType(new MapStateContext(), ActionMessageType.Null));
        }
    }
}
