/*
 * Builds everything the example runs against: a context for user 100001, the purchase-requisition
 * form with its statuses, bill types, fields and status-changing operations, the user form with
 * its users, the bills, and the processes. Form takes the form already in Platform.Forms and
 * otherwise builds and registers it, together with the users and business services it needs. Bill
 * calls Form first, so a bill can be saved before anything else has run. NewProcess adds seven
 * steps through Step and chains them one after another, so the engine reaches them only in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Models.WorkflowService;

namespace Example
{
    /// <summary>The host's set-up: the user, the purchase-requisition form and its bills.</summary>
    public static class Setup
    {
        public const string FormId = "PUR_Requisition";
        public const string UserFormId = "SEC_User";
        public const string AuditService = "WF_AUDIT";
        public const string CloseService = "WF_CLOSE";
        /// <summary>
        /// Context uses 100001 as its user id, so the logged-in user is the Originator.
        /// </summary>
        public const long Originator = 100001, Manager = 100002, Finance = 100003, Buyer = 100004, Deputy = 100005;
        /// <summary>
        /// Users gives the manager role to the manager and the buyer, and role 9 to no user.
        /// </summary>
        public const long ManagerRole = 1, EmptyRole = 9;

        public static Context Context()
        {
            return new Context { UserId = 100001, UserName = "administrator", CurrentOrganizationInfo = new OrganizationInfo { ID = 1, Name = "总公司" } };
        }

        /// <summary>The form with its fields, statuses and operations; registered once.</summary>
        public static BusinessInfo Form()
        {
            // The lock keeps two callers from both finding no form and building it twice.
            lock (Platform.Forms)
                return Platform.Forms.TryGetValue(FormId, out var meta) ? meta.BusinessInfo : NewForm();
        }

        private static BusinessInfo NewForm()
        {
            // Must come first: the applicant-leader field below reads FLeaderId from the user form
            // that Users registers.
            Users();
            var info = new BusinessInfo(FormId, "采购申请单") { BillNoFieldKey = "FBillNo" };
            info.AddField(new Field("FBillNo", "BillNo") { Name = "单据编号" });
            var status = info.AddField(new BillStatusField("FDocumentStatus", "DocumentStatus") { Name = "单据状态" });
            status.StatusItems.Add(new StatusItem("A", "创建"));
            status.StatusItems.Add(new StatusItem("B", "已提交"));
            status.StatusItems.Add(new StatusItem("C", "已审核"));
            status.StatusItems.Add(new StatusItem("D", "已关闭"));
            var billType = info.AddField(new BillTypeField("FBillTypeID", "BillTypeId") { Name = "单据类型" });
            // Bill always takes BillTypeInfo[0], so new bills get CGSQ01, the type added first.
            billType.BillTypeInfo.Add(ConvertRules.BillType("CGSQ01", "CGSQ01_SYS", "标准采购申请", true));
            billType.BillTypeInfo.Add(ConvertRules.BillType("CGSQ02", "CGSQ02_SYS", "资产采购申请"));
            info.AddField(new Field("FAmount", "Amount") { Name = "金额" });
            info.AddField(new Field("FNote", "Note") { Name = "备注" });
            var applicant = info.AddField(new BaseDataField("FApplicantId", UserFormId, "ApplicantId") { Name = "申请人" });
            var leader = Platform.Forms[UserFormId].BusinessInfo.GetField("FLeaderId");
            // A property field that follows the applicant's user record to that record's leader.
            info.AddField(new BasePropertyField("FApplicantLeader", applicant, leader, "ApplicantLeader") { Name = "申请人上级" });
            info.AddField(new Field("FNotifyEmail", "NotifyEmail") { Name = "通知邮箱" });
            // The property name drops the leading F, so FApproveNode is stored as ApproveNode; the
            // key itself serves as the name.
            foreach (var key in new[] { "FApproveNode", "FApproveResult", "FApproveOpinion", "FApprover", "FApproveTime" })
                info.AddField(new Field(key, key.Substring(1)) { Name = key });
            var form = info.GetForm();
            // The operations form a status path: Submit A to B, Audit B to C, UnAudit C back to A,
            // Close C to D. A bill at B can therefore be audited but not closed.
            form.FormOperations.Add(new FormOperation { Operation = "Submit", OperationName = "提交", FromStatus = new[] { "A" }, ToStatus = "B" });
            form.FormOperations.Add(new FormOperation { Operation = "Audit", OperationName = "审核", FromStatus = new[] { "B" }, ToStatus = "C" });
            form.FormOperations.Add(new FormOperation { Operation = "UnAudit", OperationName = "反审核", FromStatus = new[] { "C" }, ToStatus = "A" });
            form.FormOperations.Add(new FormOperation { Operation = "Close", OperationName = "关闭", FromStatus = new[] { "C" }, ToStatus = "D" });
            Platform.AddForm(info);
            // Each service is tied to an operation of this form, so invoking it runs that
            // operation's status check.
            Platform.AddBusinessService(AuditService, "审核单据", "Audit");
            Platform.AddBusinessService(CloseService, "关闭单据", "Close");
            BillOperations.OrderForm();
            return info;
        }

        /// <summary>
        /// The users: the originator, a manager and a buyer in the manager role, finance, and the
        /// buyer's deputy, who takes the buyer's tasks but those of his own claims. The users are also records of the user form,
        /// which names each user's leader.
        /// </summary>
        private static void Users()
        {
            var users = new BusinessInfo(UserFormId, "用户");
            users.AddField(new Field("FName", "Name"));
            users.AddField(new BaseDataField("FLeaderId", UserFormId, "LeaderId"));
            Platform.AddForm(users);
            // Post 11 is given to the manager below.
            Platform.Posts[11] = "采购经理";
            Platform.AddUser(Originator, "administrator", "admin@localhost", "13800000001");
            var manager = Platform.AddUser(Manager, "张三", "zhangsan@localhost", "13800000002");
            manager.RoleIds.Add(ManagerRole);
            manager.PostIds.Add(11);
            manager.WindowRemind = true;
            Platform.AddUser(Finance, "李四", "lisi@localhost", "13800000003");
            Platform.AddUser(Buyer, "王五", "wangwu@localhost", "13800000004").RoleIds.Add(ManagerRole);
            Platform.AddUser(Deputy, "赵六", "zhaoliu@localhost", "13800000005");
            // The delegation does not act for the buyer's own claims.
            Approvals.Delegations.Add(new Delegation { ConsignerId = Buyer, ConsigneeId = Deputy, NotAllowEntrustSponsor = true });
            foreach (var user in Platform.Users.Values)
            {
                var record = new DynamicObject(users.GetDynamicObjectType());
                // Ids are stored as strings, the form UserRecord looks them up in.
                record["Id"] = user.Id.ToString();
                record["Name"] = user.Name;
                // Only the deputy gets a leader, the manager's record, so a bill with the default
                // applicant resolves ApplicantLeader to the manager.
                record["LeaderId"] = user.Id == Deputy ? UserRecord(Manager) : null;
                Platform.SaveBill(record);
            }
        }

        public static DynamicObject UserRecord(long id)
        {
            return Platform.LoadBill(UserFormId, id.ToString());
        }

        /// <summary>Saves a new bill and returns its id.</summary>
        public static string Bill(string billNo, decimal amount, string status = "B", long applicant = Deputy)
        {
            var bill = new DynamicObject(Form().GetDynamicObjectType());
            bill["BillNo"] = billNo;
            bill["DocumentStatus"] = status;
            bill["Amount"] = amount;
            bill["ApplicantId"] = UserRecord(applicant);
            bill["BillTypeId"] = Form().GetBillTypeField().BillTypeInfo[0];
            return Platform.SaveBill(bill);
        }

        public static DynamicObject Load(string id)
        {
            return Platform.LoadBill(FormId, id);
        }

        /// <summary>
        /// Script step (sets IsLarge from the amount), an audit of the bill that a queued job runs and
        /// then wakes the step, a push to a purchase order and its submit, a completion step that
        /// invokes the close service, and a terminate step before a step that must not run.
        /// </summary>
        public static SingleBillProcess NewProcess()
        {
            // FormId ties the process to the purchase-requisition form that Form registers.
            var process = new SingleBillProcess { Id = "1001", DisplayName = "采购申请审批", FormId = Setup.FormId, FormKey = "PR" };
            process.Variables.Add(new TextVariable { Name = "IsLarge", DisplayName = "大额" });
            process.Variables.Add(new TextVariable { Name = "Remark", DisplayName = "说明" });
            // Adds the variables the bill-operation steps below write to.
            BillOperations.AddVariables(process);
            var steps = new List<Activity>
            {
                Step(process, 1, "判断金额", new ScriptAction { DisplayName = "脚本", Script = new InArgument<string>(new ConstExpression("IsLarge = 'Y' if FAmount > 1000 else 'N'")) }),
                Step(process, 2, "审核单据", BillOperations.AuditStep(true)),
                Step(process, 3, "下推订单", BillOperations.PushStep()),
                Step(process, 4, "提交订单", BillOperations.SubmitStep()),
                Step(process, 5, "结束服务", new ServiceInvokeAction { DisplayName = "服务调用", ServiceModel = new InArgument<InvokeServiceModel>(new ConstExpression(new InvokeServiceModel { ServiceList = { Setup.CloseService } })) }),
                Step(process, 6, "终止", new TerminationPrcAction { DisplayName = "终止流程" }),
                Step(process, 7, "终止之后", new ScriptAction { DisplayName = "脚本", Script = new InArgument<string>(new ConstExpression("Remark = 'ran after terminate'")) }),
            };
            // Links each step to the next: seven steps give six connections, from step 1 through
            // step 7.
            for (int i = 1; i < steps.Count; i++) process.Connect(steps[i - 1], steps[i]);
            return process;
        }

        /// <summary>
        /// Adds an activity with the given id and name to the process and attaches one action event
        /// to it.
        /// </summary>
        public static Activity Step(Process process, int id, string name, ActionEvent action)
        {
            var activity = process.AddActivity(new Activity { Id = id, DisplayName = name });
            activity.AddActionEvent(action);
            return activity;
        }
    }
}
