/*
 * Tests of the approval step, from task assignment through countersign votes, automatic approval,
 * rejection, share-centre handling and receiver preview. Each test starts a process for a new bill
 * through WorkflowEngine and then inspects what the host recorded: the assigns in Host.Approvals,
 * the Messaging outboxes, Platform logs, the SMTP fixture's mail and the saved bill. These lists
 * are shared by every test, so each test finds its own entries by process instance id, assign id
 * or bill number, not by position. Submit wakes the first activity itself and returns the new task
 * without waiting for the worker. Run starts a given process and blocks until all worker jobs
 * finish.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Host;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Models.ShareCenter;
using Kingdee.BOS.WorkflowMember;
using Xunit;
using Scenario = Example.ApprovalScenario;

namespace Workflow.Tests
{
    /// <summary>R1-R7, R18: the approval step run for a bill through the engine and the host's approve call.</summary>
    [Collection("Mail")]
    public class ApprovalTests
    {
        /// <summary>
        /// The SMTP fixture shared through the "Mail" collection; tests search its received mail
        /// for the notice of their own bill.
        /// </summary>
        private readonly MailServer _mail;

        public ApprovalTests(MailServer mail)
        {
            _mail = mail;
            // Mail.Account is static, so each test re-points it at the fixture's account before
            // any mail goes out; otherwise the engine's mail would not reach this server.
            Mail.Account = mail.Account;
        }

        /// <summary>
        /// Calls Setup.Form() first so the form exists before the bill is built, then starts the
        /// standard approval process. The task is read right after the wakeup, before
        /// MainWorker.WaitAll, so notices queued for it may still be pending when this returns.
        /// </summary>
        private static ProcessInstance Submit(string billNo, decimal amount, out Assign task, long originator = Setup.Originator)
        {
            Setup.Form();
            var instance = WorkflowEngine.Start(Setup.Context(), Scenario.ApprovalProcess(), Setup.FormId, Setup.Bill(billNo, amount), originator);
            // The start activity sleeps after Start; waking it by its state instance id moves the
            // instance on to the approval step, which creates the task.
            WorkflowEngine.Wakeup(instance.ActivityInstances[0].StateInstanceId);
            // Last rather than Single, because the assign list is shared and later steps of the
            // same instance append their own tasks.
            task = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            return instance;
        }

        /// <summary>
        /// Every bill made here has amount 100. The wait covers all queued worker jobs, so the
        /// returned instance already shows its settled result or error.
        /// </summary>
        private static ProcessInstance Run(Process process, string billNo, long originator = Setup.Originator)
        {
            Setup.Form();
            var instance = WorkflowEngine.Start(Setup.Context(), process, Setup.FormId, Setup.Bill(billNo, 100m), originator);
            MainWorker.WaitAll();
            return instance;
        }

        [Fact]
        public void TaskGoesToTheSchemeThatHoldsWithTheDelegateAndNotices()
        {
            var instance = Submit("T-R1", 5000m, out var task);
            // Notices are sent on the worker, so the outbox assertions below depend on this wait.
            MainWorker.WaitAll();

            // Receiver order matters: the scheme's own receiver comes first and the delegate
            // follows. The delegate's entry names the buyer as the consigner.
            Assert.Equal(new long[] { Setup.Manager, Setup.Deputy }, task.Receivers.Select(r => r.ReceiverId));
            Assert.Equal(Setup.Buyer, task.Receivers[1].ConsignerId);
            Assert.All(task.Receivers, r => Assert.Equal("T-R1 采购申请待审批，金额 5000", r.Title));
            Assert.Contains(Messaging.Messages.ToList(), m => m.Message.AssignId == task.AssignId && m.ReceiverIds.SequenceEqual(new[] { Setup.Manager, Setup.Deputy }));
            Assert.Contains(Messaging.SmsOutbox.ToList(), s => s.SMSMessage.Contains("赵六") && s.PhoneInfos.Select(p => p.Phone).SequenceEqual(new[] { "13800000002", "13800000005" }));
            // The broadcast goes only to the manager. The SMS above goes to both receivers' phones
            // in one message.
            Assert.Contains(Messaging.BroadcastOutbox.ToList(), b => b.UserIds.SequenceEqual(new[] { (int)Setup.Manager }));
            Assert.Contains(Messaging.MobileOutbox.ToList(), p => p.Assign?.AssignId == task.AssignId);
            // Single is safe in the shared server because the subject filter holds this test's
            // bill number and the address picks one receiver.
            var mail = _mail.Smtp.ReceivedEmail.Single(m => m.Subject.Contains("T-R1 采购") && m.ToAddresses[0].Address == "zhangsan@localhost");
            // The mail body must carry a link with both the assign id and the receiving user's id.
            Assert.Contains("assignid=" + task.AssignId + "&userid=" + Setup.Manager, mail.MessageParts[0].BodyData);
            // The countersign step stays asleep until the votes arrive.
            Assert.True(instance.ActivityInstances.Last().IsSleeping);
        }

        [Fact]
        public void DelegationThatMayNotActForTheOriginatorLeavesHisOwnClaimWithHim()
        {
            // The buyer who set up the delegation is now the originator. The delegation may not
            // act for him, so his claim stays with him and no receiver carries a consigner id.
            Submit("T-R1-O", 5000m, out var task, Setup.Buyer);
            MainWorker.WaitAll();

            Assert.Equal(new long[] { Setup.Manager, Setup.Buyer }, task.Receivers.Select(r => r.ReceiverId));
            Assert.All(task.Receivers, r => Assert.Equal(0, r.ConsignerId));
        }

        [Fact]
        public void DelegateWhoIsNoLongerAUserStillGetsTheTask()
        {
            // The delegate is added as a forbidden user. The test shows that this status does not
            // stop him from getting the task.
            Platform.AddUser(Messages.Departed, "孙七", "sunqi@localhost", "13800000009").Forbidden = true;
            var process = Scenario.NewProcess("委托给离职人员");
            // Id 2901 matches the delegation's TemplateId, which ties the delegation to this
            // process only.
            process.Id = "2901";
            Host.Approvals.Delegations.Add(new Delegation { ConsignerId = Setup.Finance, ConsigneeId = Messages.Departed, TemplateId = 2901 });
            Scenario.Step(process, 2, "审核", Scenario.Approval<ApprovalAction>("审核", Scenario.Scheme("李四", null, new UserMember { Id = Setup.Finance.ToString() })));

            var instance = Run(process, "T-R1-D");

            var task = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            // Only the delegate receives the task. The consigner is not kept as a second receiver.
            Assert.Equal(new[] { Messages.Departed }, task.Receivers.Select(r => r.ReceiverId));
            Assert.Equal("孙七", task.ReceiverNames);
            Assert.True(instance.ActivityInstances.Last().IsSleeping);
        }

        [Fact]
        public void SmsGoesOnlyToReceiversWithAPhone()
        {
            var process = Scenario.NewProcess("短信");
            // The second member is the fixture's user without a phone number.
            var approval = Scenario.Approval<ApprovalAction>("审核", Scenario.Scheme("默认", null,
                new UserMember { Id = Setup.Manager.ToString() }, new UserMember { Id = MailServer.NoPhone.ToString() }));
            Scenario.NoticeAndWriteBack(approval);
            // The bill-number placeholder makes the SMS text unique, so the single matching SMS
            // can be found below.
            approval.MessageContent = Scenario.Const("短信 {FBillNo}");
            Scenario.Step(process, 2, "审核", approval);

            Run(process, "T-R1-P");

            var sms = Messaging.SmsOutbox.ToList().Single(s => s.SMSMessage.Contains("T-R1-P"));
            // Only one number is listed: the receiver without a phone is dropped from the SMS, not
            // sent an empty entry.
            Assert.Equal(new[] { "13800000002" }, sms.PhoneInfos.Select(p => p.Phone));
        }

        [Fact]
        public void HandlerSpecifiedForTheActivityWinsOverTheSchemes()
        {
            Setup.Form();
            var instance = WorkflowEngine.Start(Setup.Context(), Scenario.ApprovalProcess(), Setup.FormId, Setup.Bill("T-R1-H", 5000m), Setup.Originator);
            // The handler is set between Start and Wakeup, keyed by activity id 2 (the approval
            // step), so the step finds it when it runs. It replaces the receivers that the schemes
            // would give.
            instance.SpecifyActivityHandler = new Dictionary<int, List<UserMember>> { { 2, new List<UserMember> { new UserMember { Id = Setup.Finance.ToString(), Name = "李四" } } } };

            WorkflowEngine.Wakeup(instance.ActivityInstances[0].StateInstanceId);

            var task = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            Assert.Equal(new[] { Setup.Finance }, task.Receivers.Select(r => r.ReceiverId));
            Assert.Equal("李四", task.ReceiverNames);
        }

        [Fact]
        public void CountersignNeedsBothVotesThenSetsTheResultAndWritesBack()
        {
            var instance = Submit("T-R2", 5000m, out var task);
            var step = instance.ActivityInstances.Last();

            // Approve returns false while the countersign still lacks the deputy's vote, and the
            // step keeps sleeping.
            Assert.False(Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Manager, "Consent", "同意采购"));
            Assert.True(step.IsSleeping);
            // The second consent completes the vote, so this call returns true.
            Assert.True(Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Deputy, "Consent", "同意"));
            MainWorker.WaitAll();

            Assert.Equal("Consent", step.VariableInstances["ActionResult"].Value);
            // The activity session keeps the name of the chosen result, taken from the last vote.
            Assert.Equal("同意", step.Context.ActivitySession[ApprovalAction.ASSIGNNAME].ToString());
            Assert.Equal(AssignStatus.Completed, task.Status);
            var bill = Setup.Load(instance.KeyValue);
            // The write-back fields are compared in order: node name, result, opinion, approver
            // name.
            Assert.Equal(new object[] { "经理审批", "同意", "同意", "赵六" }, new[] { "ApproveNode", "ApproveResult", "ApproveOpinion", "Approver" }.Select(p => bill[p]));
            Assert.Equal(MapResult.Finished, instance.Result);
        }

        [Fact]
        public void OneRejectOfTheCountersignDecidesAndGoesBackToTheOriginator()
        {
            var instance = Submit("T-R5", 5000m, out var task);

            // A single reject returns true at once, without the deputy's vote.
            Assert.True(Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Manager, "Reject", "金额不对"));

            var back = instance.ActivityInstances.Last();
            // The new last activity instance is a fresh run of MapStateId 1, the originator's
            // step. The very first activity instance never got an assign.
            Assert.Equal(1, back.MapStateId);
            var originatorTask = Host.Approvals.Assigns.Last(a => a.ActivityInstanceId == back.StateInstanceId);
            Assert.Equal(new[] { Setup.Originator }, originatorTask.Receivers.Select(r => r.ReceiverId));
            Assert.Equal(0, Host.Approvals.Assigns.Count(a => a.ActivityInstanceId == instance.ActivityInstances[0].StateInstanceId));
        }

        [Fact]
        public void ReceiverWhoApprovedTheStepBeforeIsApprovedAutomatically()
        {
            var instance = Submit("T-R3", 5000m, out var task);
            // Both votes complete the countersign. The next step goes to the applicant, the
            // deputy, who already approved, so that step is approved on its own.
            Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Manager, "Consent", "同意");
            Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Deputy, "Consent", "同意");
            MainWorker.WaitAll();

            var applicantTask = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            // ItemsOf(PolicyOf(id).ApprovalAssignId) gives the approval items of that task;
            // exactly one is expected, the automatic one.
            var item = Assert.Single(Host.Approvals.ItemsOf(Host.Approvals.PolicyOf(applicantTask.AssignId).ApprovalAssignId));
            Assert.True(item.Automatic);
            Assert.Equal(Setup.Deputy, item.ReceiverId);
            Assert.Equal("同意（自动审批）", item.Disposition);
            // The process variable is set only after the automatic approval has let the instance
            // go on past the step.
            Assert.Equal("approved", instance.VariableInstances["Remark"].Value);
        }

        [Fact]
        public void CountersignMetByTheFirstEarlierApproverIsApprovedAutomaticallyOnce()
        {
            var process = Scenario.NewProcess("会签自动审批");
            // MultiPeopleAutoExecute allows automatic approval on a step that has more than one
            // receiver.
            process.MultiPeopleAutoExecute = true;
            var first = Scenario.Approval<ApprovalAction>("一审", Scenario.Scheme("经理", null, new UserMember { Id = Setup.Manager.ToString() }, new UserMember { Id = Setup.Deputy.ToString() }));
            Scenario.Countersign(first);
            var second = Scenario.Approval<ApprovalAction>("二审", Scenario.Scheme("经理", null, new UserMember { Id = Setup.Manager.ToString() }, new UserMember { Id = Setup.Deputy.ToString() }));
            // The second step is a countersign that passes and decides on one vote with result
            // "Consent". So one automatic vote settles it, even though both receivers approved the
            // first step.
            second.VoteRule = new InArgument<IEnumerable<VoteRule>>(new ConstExpression(new[]
            {
                new VoteRule { IsCountersign = true, PassType = VoteType.Num, DeterminePass = 1, DesideType = VoteType.Num, DetermineDeside = 1, DesideResult = "Consent" },
            }));
            process.Connect(Scenario.Step(process, 2, "一审", first), Scenario.Step(process, 3, "二审", second));
            var instance = Run(process, "T-R3-C");
            var task = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);

            Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Manager, "Consent", "同意");
            Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Deputy, "Consent", "同意");
            MainWorker.WaitAll();

            var secondTask = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            // Among the approved items there is exactly one, and it is automatic; no second
            // automatic vote is cast.
            var item = Assert.Single(Host.Approvals.ItemsOf(Host.Approvals.PolicyOf(secondTask.AssignId).ApprovalAssignId), i => i.Status == ApprovalItemStatus.APPROVED);
            Assert.True(item.Automatic);
            Assert.Equal(MapResult.Finished, instance.Result);
        }

        [Fact]
        public void ApproverOfAStepFurtherBackIsApprovedAutomaticallyWithMultiPeopleHandling()
        {
            var process = Scenario.NewProcess("跳级自动审批");
            // Neighbour auto-approval is off and non-neighbour auto-approval is on. So the match
            // must come from the finance user's approval two steps back, not from the step just
            // before.
            process.AutoExecute = false;
            process.AutoExecuteNonneighbour = true;
            process.MultiPeopleAutoExecute = true;
            // Builds steps 2, 3 and 4 with receivers finance, manager and finance.
            var steps = new[] { Setup.Finance, Setup.Manager, Setup.Finance }.Select((user, i) =>
                Scenario.Step(process, i + 2, "审核" + i, Scenario.Approval<ApprovalAction>("审核" + i, Scenario.Scheme("审核人", null, new UserMember { Id = user.ToString() })))).ToList();
            process.Connect(steps[0], steps[1]);
            process.Connect(steps[1], steps[2]);
            var instance = Run(process, "T-R3-N");

            // The first two steps are approved by hand. The wait after each one lets the next task
            // exist before it is looked up.
            foreach (var user in new[] { Setup.Finance, Setup.Manager })
            {
                var task = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
                Host.Approvals.Approve(Setup.Context(), task.AssignId, user, "Consent", "同意");
                MainWorker.WaitAll();
            }

            var last = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            var item = Assert.Single(Host.Approvals.ItemsOf(Host.Approvals.PolicyOf(last.AssignId).ApprovalAssignId));
            Assert.True(item.Automatic);
            Assert.Equal(Setup.Finance, item.ReceiverId);
            Assert.Equal(MapResult.Finished, instance.Result);
        }

        [Fact]
        public void OriginatorAsApproverIsApprovedAutomaticallyAndItsOperationRuns()
        {
            var process = Scenario.NewProcess("发起人自动审批");
            // Sponsor auto-approval applies when the originator is the approver;
            // AutoExecuteOperation also runs the chosen result's operation.
            process.AutoExecuteSponsor = true;
            process.AutoExecuteOperation = true;
            var approval = Scenario.Approval<ApprovalAction>("审核", Scenario.Scheme("发起人", null, new UserMember { Id = Setup.Originator.ToString() }));
            // The only result carries OperationKey "Audit". When it runs automatically the bill's
            // DocumentStatus becomes "C".
            approval.Actions = new InArgument<IEnumerable<AssignResult>>(new ConstExpression(new[] { new AssignResult { Id = "Consent", Name = "同意", ApprovalType = AssignResultApprovalType.SelectTypeApprove, OperationKey = "Audit" } }));
            Scenario.Step(process, 2, "审核", approval);

            var instance = Run(process, "T-R3-S");

            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Equal("C", Setup.Load(instance.KeyValue)["DocumentStatus"]);
            // The success log names the operation code and is written against the first activity
            // instance.
            Assert.Contains(Platform.WfLogs.ToList(), l => l.ActInstId == instance.ActivityInstances[0].StateInstanceId && l.Description.Contains("自动审批成功。操作编码：Audit"));
        }

        [Fact]
        public void EndlessLoopOfAutoApprovalsIsStopped()
        {
            var process = Scenario.NewProcess("死循环");
            // After the start script, one approves and two approves, and two links back to one.
            // Both steps have the same approver, so one manual approval would set off endless
            // automatic approvals.
            var start = Setup.Step(process, 1, "开始", new ScriptAction { DisplayName = "脚本", Script = Scenario.Const("Remark = 'start'") });
            var first = Scenario.Step(process, 2, "一审", Scenario.Approval<ApprovalAction>("一审", Scenario.Scheme("李四", null, new UserMember { Id = Setup.Finance.ToString() })));
            var second = Scenario.Step(process, 3, "二审", Scenario.Approval<ApprovalAction>("二审", Scenario.Scheme("李四", null, new UserMember { Id = Setup.Finance.ToString() })));
            process.Connect(start, first);
            process.Connect(first, second);
            process.Connect(second, first);
            var instance = Run(process, "T-R3-L");
            var task = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);

            Host.Approvals.Approve(Setup.Context(), task.AssignId, Setup.Finance, "Consent", "同意");
            MainWorker.WaitAll();

            // The engine breaks the loop by suspending the instance with an error.
            Assert.Equal(MapResult.Suspended, instance.Result);
            Assert.StartsWith("流程路线中有死循环存在", instance.Error);
        }

        [Fact]
        public void NoParticipantJumpsWithTheDefaultResultOrSuspendsNamingTheScheme()
        {
            // Builds a one-step process whose only scheme resolves an empty role. The jump flag
            // selects JumpNoReceiver, and the optional condition guards the scheme.
            ProcessInstance Nobody(bool jump, string billNo, string condition)
            {
                var process = Scenario.NewProcess("无人");
                var approval = Scenario.Approval<ApprovalAction>("总监审批", Scenario.Scheme("总监", condition, new RoleMember { Id = Setup.EmptyRole.ToString(), Name = "总监" }));
                approval.JumpNoReceiver = Scenario.Const(jump);
                Scenario.Step(process, 2, "总监审批", approval);
                return Run(process, billNo);
            }

            var jumped = Nobody(true, "T-R4-J", null);
            var suspended = Nobody(false, "T-R4-S", null);
            // Run gives every bill amount 100, so this condition fails and no scheme applies at
            // all.
            var noScheme = Nobody(false, "T-R4-N", "FAmount > 1000000");

            Assert.Equal(MapResult.Finished, jumped.Result);
            // The jump records the default result "Consent" on the step.
            Assert.Equal("Consent", jumped.ActivityInstances[0].VariableInstances["ActionResult"].Value);
            Assert.Equal(MapResult.Suspended, suspended.Result);
            // The suspend error names the scheme and the role that resolved no participants.
            Assert.Equal("总监:角色维度解析不到参与人:总监", suspended.Error);
            Assert.Equal("没有符合条件的参与人方案。", noScheme.Error);
        }

        [Fact]
        public void ShareCentreTaskIsLockedOnTheCentresCalendarAndHandedOn()
        {
            var process = Scenario.NewProcess("共享");
            // The scheme has no members; the receivers come from the share centre instead.
            var share = Scenario.Approval<ShareServiceAction>("共享中心审核", Scenario.Scheme("共享中心", null));
            // With the Variable entrust type, the consignor is read from the bill's FApplicantId,
            // which is the deputy. The three tables below map the deputy to centre 300, centre 300
            // to calendar 8, and calendar 8 to its hours per weekday.
            share.ShareEntrustType = Scenario.Const(ASCEntrustType.Variable);
            share.ShareConsignorOrgKey = Scenario.Const("FApplicantId");
            Host.Approvals.ShareCenterEntrusts[Setup.Deputy] = 300;
            Host.Approvals.OrgCalendars[300] = 8;
            Host.Approvals.Calendars[8] = new double[] { 1, 2, 3, 4, 5, 6, 7 };
            Scenario.Step(process, 2, "共享中心", share);

            var instance = Run(process, "T-R6");

            var info = Host.Approvals.ShareCenterAssigns.Single(i => i.KeyValue == instance.KeyValue);
            var policy = Host.Approvals.PolicyOf(info.Assign.AssignId);
            Assert.Equal(300, info.Assign.ShareCenterId);
            Assert.Equal(ASCAssignStatus.Waiting, info.Assign.Status);
            Assert.True(policy.IsAllowLock);
            Assert.Equal(8, policy.CalendarId);
            // DealDateHours is the calendar entry for the deal day, indexed by DayOfWeek (Sunday
            // 0). The entry at index n holds n + 1, so a Wednesday (3) gives 4.
            Assert.Equal((decimal)(1 + (int)policy.DealTime.DayOfWeek), policy.DealDateHours);
            // The share-centre assign is also stored as a row in the platform's T_ASC_ASSIGN
            // records.
            Assert.Contains(Platform.Records["T_ASC_ASSIGN"].ToList(), r => (string)r["AssignId"] == info.Assign.AssignId);
        }

        [Fact]
        public void PreviewListsTheReceiversOfTheFirstSchemeThatYieldsUsers()
        {
            var instance = Submit("T-R7", 5000m, out var task);
            var step = instance.ActivityInstances.Last();
            var approval = (ApprovalAction)step.Context.Activity.Activity.ActionEvents[0];

            // The preview is computed from the sleeping step's context.
            var preview = approval.GetPreReceiveUsers(step.Context);

            // There is only one scheme here, and its name and resolved users are checked.
            // GetMembers, by contrast, lists every member in the action's schemes.
            var scheme = Assert.Single(preview);
            Assert.Equal("默认", scheme.SchemeName);
            Assert.Equal(new[] { "张三", "王五" }, scheme.ActualUserMember.Select(u => u.Name));
            Assert.Equal(new[] { "总监", "申请人的上级", "经理" }, approval.GetMembers().Select(m => m.Name));
        }

        [Fact]
        public void ParticipantContextReadsBaseDataPropertiesOfTheBill()
        {
            var instance = Submit("T-R18", 5000m, out var task);
            // The participant context wraps the step's context, and its keys are paths into the
            // bill.
            var context = new ApprovalActionParticipantContext(instance.ActivityInstances.Last().Context);

            object leader, property, applicant;
            // A path through base data (the applicant's leader), a plain bill property, and the
            // applicant's own id, all returned as strings.
            Assert.True(context.TryGetValue("FApplicantId.FLeaderId.Id", out leader));
            Assert.True(context.TryGetValue("FApplicantLeader.Id", out property));
            Assert.True(context.TryGetValue("FApplicantId.Id", out applicant));

            Assert.Equal(Setup.Manager.ToString(), leader);
            Assert.Equal(Setup.Manager.ToString(), property);
            Assert.Equal(Setup.Deputy.ToString(), applicant);
        }
    }
}
