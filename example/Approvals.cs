/*
 * Builds purchase-requisition processes around approval actions, starts them on bills from Setup
 * through WorkflowEngine and prints what the host recorded. Scheme makes the participant schemes
 * that Approval<T> puts into an action with fixed message templates and the shared Consent and
 * Reject results. Countersign and NoticeAndWriteBack then add a vote rule, notices and bill
 * write-back. Step wraps the action in an activity with an ActionResult variable, which the line
 * conditions in ApprovalProcess test. Run wakes the originator's step, approves through
 * Host.Approvals, waits on MainWorker, then reads tasks, items, variables and the bill;
 * NoParticipant and ShareCentre run one-step processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Models.ShareCenter;
using Kingdee.BOS.WorkflowMember;

namespace Example
{
    /// <summary>
    /// The approval step: a countersigned manager approval with notices, an approval by the
    /// applicant that is approved automatically, the approvers approving through the host, and the
    /// cases of no participant and of the share centre.
    /// </summary>
    public static class ApprovalScenario
    {
        /// <summary>
        /// Consent and Reject are shared by every approval built here; their Ids are the strings
        /// that DefaultResult, DesideResult and the line conditions on ActionResult compare
        /// against.
        /// </summary>
        public static readonly AssignResult Consent = new AssignResult { Id = "Consent", Name = "同意", ApprovalType = AssignResultApprovalType.SelectTypeApprove };
        public static readonly AssignResult Reject = new AssignResult { Id = "Reject", Name = "驳回", ApprovalType = AssignResultApprovalType.SelectTypeReject };

        /// <summary>
        /// A null condition leaves Condition null, so the scheme has no filter; otherwise the same
        /// text is used as both the filter and the compiled expression. With no members, as in
        /// ShareCentre, the scheme gets an empty receiver list.
        /// </summary>
        public static ActionParticipant Scheme(string name, string condition, params IMember[] members)
        {
            return new ActionParticipant(new LocaleValue(name))
            {
                Condition = condition == null ? null : new RuleExpression { FilterExpression = condition, CompiledExpression = condition },
                Receivers = members.ToList(),
            };
        }

        /// <summary>An approval action as the designer sets it up: consent or reject, title and content from bill fields.</summary>
        public static T Approval<T>(string name, params ActionParticipant[] schemes) where T : ApprovalAction, new()
        {
            // NewElementDefault runs before the assignments below, so every value set after it
            // replaces whatever default it may have put there.
            var approval = new T { BOSContext = Setup.Context() };
            approval.NewElementDefault();
            approval.DisplayName = name;
            // The braced names refer to bill fields and to WF.ApprovalUrl; here they are only
            // stored as text in constant arguments.
            approval.MessageTitle = Const("{FBillNo} 采购申请待审批，金额 {FAmount}");
            approval.MessageContent = Const("申请人 {FApplicantId} 的采购申请请审批。{WF.ApprovalUrl}");
            // Both results are offered on every approval built here, so any receiver can consent
            // or reject.
            approval.Actions = new InArgument<IEnumerable<AssignResult>>(new ConstExpression(new[] { Consent, Reject }));
            approval.DefaultResult = Const("Consent");
            // The schemes keep the order they were passed in, which is the order ApprovalProcess
            // lists its amount conditions.
            approval.Participants = new InArgument<IEnumerable<ActionParticipant>>(new ConstExpression(schemes));
            return approval;
        }

        /// <summary>Both receivers must vote, and two consents decide.</summary>
        public static void Countersign(ApprovalAction approval)
        {
            // The rule list holds one element; Print reads its first element's IsCountersign to
            // show whether a task is countersigned.
            approval.VoteRule = new InArgument<IEnumerable<VoteRule>>(new ConstExpression(new[]
            {
                new VoteRule { IsCountersign = true, PassType = VoteType.Num, DeterminePass = 2, DesideType = VoteType.Num, DetermineDeside = 2, DesideResult = "Consent" },
            }));
        }

        /// <summary>Mail and SMS at once, and the outcome written back to the bill.</summary>
        public static void NoticeAndWriteBack(ApprovalAction approval)
        {
            approval.IsMailNotice = Const(true);
            approval.IsSMSNotice = Const(true);
            // Empty arguments carry no expression, so no send time is given for mail or SMS.
            approval.SendMailTime = new InArgument<int>();
            approval.SendSMSTime = new InArgument<int>();
            // Each write-back is a pair, a label and a bill field key; Run reads the same fields
            // back from the bill by name without the leading F, for example FApproveNode as
            // ApproveNode.
            approval.NodeNameWrite = Const("审批节点");
            approval.NodeNameWriteKey = Const("FApproveNode");
            approval.ApprovalItemWrite = Const("审批结果");
            approval.ApprovalItemWriteKey = Const("FApproveResult");
            approval.ApprovalOpinionWrite = Const("审批意见");
            approval.ApprovalOpinionWriteKey = Const("FApproveOpinion");
            approval.ApprovalUsersWrite = Const("审批人");
            approval.ApprovalUsersWriteKey = Const("FApprover");
            approval.ApprovaltimeWrite = Const("审批时间");
            approval.ApprovaltimeWriteKey = Const("FApproveTime");
        }

        /// <summary>
        /// Wraps any value in a ConstExpression argument; most constant settings in this file go
        /// through it.
        /// </summary>
        public static InArgument<T> Const<T>(T value)
        {
            return new InArgument<T>(new ConstExpression(value));
        }

        /// <summary>An activity with the approval's result variable.</summary>
        public static Activity Step(Process process, int id, string name, ActionEvent action)
        {
            // ActionResult is what the line conditions in ApprovalProcess test; NoParticipant
            // reads it from activity 0 by name, which would fail on an activity built by
            // Setup.Step alone.
            var activity = Setup.Step(process, id, name, action);
            activity.Variables.Add(new TextVariable { Name = "ActionResult", DisplayName = "审批结果" });
            return activity;
        }

        public static SingleBillProcess NewProcess(string name)
        {
            // Every process from here shares Id "2001". Remark is written by the script steps and
            // printed by Run; KeyValue is added alongside it.
            var process = new SingleBillProcess { Id = "2001", DisplayName = name, FormId = Setup.FormId, FormKey = "PR", AutoExecute = true };
            process.Variables.Add(new TextVariable { Name = "KeyValue", DisplayName = "单据内码" });
            process.Variables.Add(new TextVariable { Name = "Remark", DisplayName = "说明" });
            return process;
        }

        /// <summary>
        /// 1 the originator's step, 2 the managers' countersign (a large amount would go to an
        /// empty role first, a middle one to the applicant's leader), 3 the applicant's approval,
        /// 4 the end. A reject goes back to 1.
        /// </summary>
        public static SingleBillProcess ApprovalProcess()
        {
            // For the managers' schemes, an amount of 5000 satisfies only the third condition,
            // 60000 both the second and the third, and 150000 the first and the second.
            var process = NewProcess("采购申请审批");
            var originator = Step(process, 1, "发起人", Approval<OriginatorModifyAction>("发起人修改", Scheme("发起人", null, new UserMember { Id = Setup.Originator.ToString() })));
            var managers = Approval<ApprovalAction>("经理审批",
                Scheme("大额", "FAmount > 100000", new RoleMember { Id = Setup.EmptyRole.ToString(), Name = "总监" }),
                Scheme("上级", "FAmount > 50000", new VariableMember { Id = "FApplicantId.FLeaderId", Name = "申请人的上级" }),
                Scheme("默认", "FAmount <= 100000", new RoleMember { Id = Setup.ManagerRole.ToString(), Name = "经理" }));
            Countersign(managers);
            NoticeAndWriteBack(managers);
            var manager = Step(process, 2, "经理审批", managers);
            var applicant = Step(process, 3, "申请人确认", Approval<ApprovalAction>("申请人确认", Scheme("申请人", null, new VariableMember { Id = "FApplicantId", Name = "申请人" })));
            // The end step is built with Setup.Step, not Step, so it has no ActionResult; its
            // script sets Remark to 'approved', which Run prints.
            var end = Setup.Step(process, 4, "结束", new ScriptAction { DisplayName = "脚本", Script = Const("Remark = 'approved'") });
            // The line from step 1 has no condition, so waking the originator's step always leads
            // to the managers' step.
            process.Connect(originator, manager);
            process.Connect(manager, applicant, "ActionResult == 'Consent'");
            // A reject at step 2 leads back to the originator's step 1, so the bill goes round
            // again.
            process.Connect(manager, originator, "ActionResult == 'Reject'");
            process.Connect(applicant, end, "ActionResult == 'Consent'");
            return process;
        }

        /// <summary>A branch on a base-data property of the bill: 2 when the applicant's leader is 张三, else 3.</summary>
        public static SingleBillProcess LeaderBranchProcess()
        {
            var process = NewProcess("按申请人上级分支");
            var start = Setup.Step(process, 1, "开始", new ScriptAction { DisplayName = "脚本", Script = Const("Remark = 'start'") });
            // The leader's id is quoted as a string in the condition; the two conditions are exact
            // opposites, so exactly one of the two lines holds for a given leader.
            process.Connect(start, Setup.Step(process, 2, "张三的下属", new ScriptAction { DisplayName = "脚本", Script = Const("Remark = 'leader 张三'") }), "FApplicantId.FLeaderId == '" + Setup.Manager + "'");
            process.Connect(start, Setup.Step(process, 3, "其他", new ScriptAction { DisplayName = "脚本", Script = Const("Remark = 'another leader'") }), "FApplicantId.FLeaderId != '" + Setup.Manager + "'");
            return process;
        }

        public static void Run(Context ctx)
        {
            Program.Section("Approval: a purchase requisition through the managers' countersign");
            // The shared mobile outbox is emptied first, so whatever it holds later was added
            // after this point.
            Messaging.MobileOutbox.Clear();
            string billId = Setup.Bill("PR0100", 5000m);
            var instance = WorkflowEngine.Start(ctx, ApprovalProcess(), Setup.FormId, billId, Setup.Originator);
            // The newest activity instance is the originator's step; its tasks are counted by
            // matching the assign's activity instance id.
            var start = instance.ActivityInstances.Last();
            Console.WriteLine("at activity " + start.MapStateId + ", sleeping " + start.IsSleeping + ", tasks " + Host.Approvals.Assigns.Count(a => a.ActivityInstanceId == start.StateInstanceId));
            Console.WriteLine("the originator submits");
            // Waking the originator's step by its state instance id moves the instance on to the
            // managers' step.
            WorkflowEngine.Wakeup(start.StateInstanceId);

            var step = instance.ActivityInstances.Last();
            // GetPreReceiveUsers resolves the schemes of the step's first action against its
            // context, so the receivers are shown before anyone votes.
            var preview = ((ApprovalAction)step.Activity().ActionEvents[0]).GetPreReceiveUsers(step.Context);
            Console.WriteLine("preview of the receivers: " + string.Join("; ", preview.Select(p => p.SchemeName + " " + p.ParticipantsDefinition.Name + ": " + string.Join(",", p.ActualUserMember.Select(u => u.Name)))));
            var task = Host.Approvals.Assigns.Last(a => a.ActivityInstanceId == step.StateInstanceId);
            Print(task);
            // WaitAll runs before the notices are printed, so sends queued on MainWorker are
            // included.
            MainWorker.WaitAll();
            Program.PrintNotices();

            // Both votes go to the same assign id. The value printed after each one is what
            // Approve returns, shown as whether the task is complete.
            Console.WriteLine("张三 consents: complete " + Host.Approvals.Approve(ctx, task.AssignId, Setup.Manager, "Consent", "同意采购"));
            Console.WriteLine("赵六 (for 王五) consents: complete " + Host.Approvals.Approve(ctx, task.AssignId, Setup.Deputy, "Consent", "同意"));
            MainWorker.WaitAll();
            // Approval items are keyed by the policy's ApprovalAssignId, not by the assign id;
            // each item holds one receiver's result and opinion.
            foreach (var item in Host.Approvals.ItemsOf(Host.Approvals.PolicyOf(task.AssignId).ApprovalAssignId))
                Console.WriteLine("  item: receiver " + item.ReceiverId + " " + item.ActionResult + " '" + item.Disposition + "'");
            // After the managers' step, the newest assign of this instance belongs to the
            // applicant's step; Single() throws unless it has exactly one item.
            var applicantTask = Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            var applicantItem = Host.Approvals.ItemsOf(Host.Approvals.PolicyOf(applicantTask.AssignId).ApprovalAssignId).Single();
            Console.WriteLine("applicant's step: " + applicantTask.ReceiverNames + " automatic " + applicantItem.Automatic + " '" + applicantItem.Disposition + "'");
            // The null-conditional gives an empty value for activities without ActionResult, such
            // as the end step.
            Console.WriteLine("activities run: " + string.Join(" -> ", instance.ActivityInstances.Select(a => a.MapStateId + ":" + a.VariableInstances.FirstOrDefault(v => v.Name == "ActionResult")?.Value)));
            Console.WriteLine("instance " + instance.Result + ", Remark = " + instance.VariableInstances["Remark"].Value);
            var bill = Setup.Load(billId);
            Console.WriteLine("written back: " + string.Join(", ", new[] { "ApproveNode", "ApproveResult", "ApproveOpinion", "Approver", "ApproveTime" }.Select(p => p + "=" + bill[p])));
            Program.PrintLogs(instance);

            // A middle amount goes to the applicant's leader, read from the applicant's user record.
            var middle = WorkflowEngine.Start(ctx, ApprovalProcess(), Setup.FormId, Setup.Bill("PR0104", 60000m), Setup.Originator);
            WorkflowEngine.Wakeup(middle.ActivityInstances[0].StateInstanceId);
            Console.WriteLine("amount 60000 goes to the applicant's leader: " + Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == middle.MapInstanceId).ReceiverNames);
            MainWorker.WaitAll();
            Program.PrintNotices();

            // 王五's own claim: his delegation may not act for the originator, so the task is his.
            var own = WorkflowEngine.Start(ctx, ApprovalProcess(), Setup.FormId, Setup.Bill("PR0108", 5000m), Setup.Buyer);
            WorkflowEngine.Wakeup(own.ActivityInstances[0].StateInstanceId);
            MainWorker.WaitAll();
            Console.WriteLine("王五's own claim:");
            Print(Host.Approvals.Assigns.Last(a => a.ProcessInstanceId == own.MapInstanceId));
            Program.PrintNotices();

            Program.Section("A line condition on a base-data property: FApplicantId.FLeaderId");
            foreach (long applicant in new[] { Setup.Deputy, Setup.Finance })
            {
                // The bill number ends in 6 for the deputy and 7 for the finance user, and the
                // applicant id is passed to Setup.Bill; the printed path lists the MapStateIds
                // that ran.
                var branch = WorkflowEngine.Start(ctx, LeaderBranchProcess(), Setup.FormId, Setup.Bill("PR010" + (applicant == Setup.Deputy ? 6 : 7), 100m, "B", applicant), Setup.Originator);
                Console.WriteLine("applicant " + applicant + ": path " + string.Join(" -> ", branch.ActivityInstances.Select(a => a.MapStateId)) + ", Remark = " + branch.VariableInstances["Remark"].Value);
            }

            NoParticipant(ctx);
            ShareCentre(ctx);
        }

        private static void NoParticipant(Context ctx)
        {
            Program.Section("Approval: no participant");
            // Runs the same one-step process twice, with JumpNoReceiver true and then false. The
            // only scheme names Setup.EmptyRole, so in both runs the step resolves no receiver.
            foreach (bool jump in new[] { true, false })
            {
                var process = NewProcess(jump ? "可跳过" : "不可跳过");
                var nobody = Approval<ApprovalAction>("总监审批", Scheme("总监", null, new RoleMember { Id = Setup.EmptyRole.ToString(), Name = "总监" }));
                nobody.JumpNoReceiver = Const(jump);
                var step = Step(process, 1, "总监审批", nobody);
                process.Connect(step, Setup.Step(process, 2, "结束", new ScriptAction { DisplayName = "脚本", Script = Const("Remark = 'went on'") }));
                var instance = WorkflowEngine.Start(ctx, process, Setup.FormId, Setup.Bill(jump ? "PR0101" : "PR0102", 100m), Setup.Originator);
                MainWorker.WaitAll();
                // Remark is set only if step 2 ran, so it shows whether the step was passed; the
                // error is added only when the instance has one.
                Console.WriteLine((jump ? "may jump: " : "may not jump: ") + instance.Result + ", result " + instance.ActivityInstances[0].VariableInstances["ActionResult"].Value
                    + ", Remark = " + instance.VariableInstances["Remark"].Value + (instance.Error != null ? ", " + instance.Error : ""));
            }
        }

        private static void ShareCentre(Context ctx)
        {
            Program.Section("Approval: a share-centre task");
            var process = NewProcess("共享审批");
            // The share centre distributes the task: the step names no participant.
            var share = Approval<ShareServiceAction>("共享中心审核", Scheme("共享中心", null));
            share.ShareEntrustType = Const(ASCEntrustType.Constant);
            share.ShareCenterId = Const(200L);
            share.ShareCenterType = Const("AP");
            share.ShareCenterWork = Const("应付审核");
            // Organisation 200, the same id as ShareCenterId, is mapped to calendar 7, and the
            // calendar's values are stored before the instance starts; the policy printed below
            // shows the calendar id and hours.
            Host.Approvals.OrgCalendars[200] = 7;
            Host.Approvals.Calendars[7] = new double[] { 0, 10, 10, 10, 10, 10, 4 };
            Step(process, 1, "共享中心", share);
            var instance = WorkflowEngine.Start(ctx, process, Setup.FormId, Setup.Bill("PR0103", 800m), Setup.Originator);
            // The newest share-centre entry is taken as this instance's task; its assign id gives
            // the policy.
            var info = Host.Approvals.ShareCenterAssigns.Last();
            var policy = Host.Approvals.PolicyOf(info.Assign.AssignId);
            Console.WriteLine("share centre " + info.Assign.ShareCenterId + " got '" + info.Assign.Title + "' for " + info.ObjectTypeId + " " + info.KeyValue + " (" + info.ShareCenterType + ", " + info.Assign.ShareCenterWork + ")");
            Console.WriteLine("lock " + policy.IsAllowLock + ", calendar " + policy.CalendarId + ", hours " + policy.DealDateHours + ", waiting " + instance.ActivityInstances.Last().IsSleeping);
        }

        private static Activity Activity(this ActivityInstance instance)
        {
            return instance.Context.Activity.Activity;
        }

        private static void Print(Assign task)
        {
            var policy = Host.Approvals.PolicyOf(task.AssignId);
            // A policy without a rule prints false through the null-conditional and ??.
            Console.WriteLine("task " + task.AssignId + " '" + task.AssignName + "' from " + task.SenderId + " to " + task.ReceiverNames + ", rule countersign " + (policy.Rule?.First().IsCountersign ?? false));
            // A receiver with a ConsignerId above zero is shown as acting for that user.
            foreach (var receiver in task.Receivers)
                Console.WriteLine("  receiver " + receiver.ReceiverId + (receiver.ConsignerId > 0 ? " (for " + receiver.ConsignerId + ")" : "") + ": " + receiver.Title);
        }
    }
}
