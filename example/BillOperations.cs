/*
 * Registers a purchase order form and a requisition-to-order convert rule with the host, builds
 * the audit, push, submit and image actions, and runs processes that use them. PushStep names the
 * form and rule that OrderForm registers, so OrderForm has to run before a push. Run calls
 * Designer, Push, Failure and Image in that order, and each prints bills, variables and logs read
 * from the shared Platform, Approvals, Operations and ImageSystem state. Failure turns on the
 * global WorkflowErrorRetry setting and resets it in a finally block; Image switches the
 * image-system parameter on and then off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;

namespace Example
{
    /// <summary>
    /// The host's part for the bill operations: the purchase order that requisitions are pushed to,
    /// the steps that audit, push and submit, and runs that show them, the failure task, the retry,
    /// the abort and the image interaction.
    /// </summary>
    public static class BillOperations
    {
        /// <summary>
        /// OrderForm registers the order form and the rule under these keys, and PushStep points at
        /// them by default.
        /// </summary>
        public const string OrderFormId = "PUR_Order";
        public const string RuleKey = "PUR_ReqToOrder";

        /// <summary>The purchase order form, its bill types and organisation, the convert rule and the originator's rights.</summary>
        internal static void OrderForm()
        {
            var info = new BusinessInfo(OrderFormId, "采购订单") { BillNoFieldKey = "FBillNo" };
            info.AddField(new Field("FBillNo", "BillNo") { Name = "单据编号" });
            // Status codes: Submit moves a bill from A or Z to B, and Audit moves it from B to C,
            // so an order in status A has to be submitted before it can be audited.
            var status = info.AddField(new BillStatusField("FDocumentStatus", "DocumentStatus") { Name = "单据状态" });
            status.StatusItems.Add(new StatusItem("A", "创建"));
            status.StatusItems.Add(new StatusItem("B", "已提交"));
            status.StatusItems.Add(new StatusItem("C", "已审核"));
            status.StatusItems.Add(new StatusItem("Z", "暂存"));
            var billType = info.AddField(new BillTypeField("FBillTypeID", "BillTypeId") { Name = "单据类型" });
            // CGDD01 and CGDD02 are the target types of the bill-type maps below.
            billType.BillTypeInfo.Add(ConvertRules.BillType("CGDD01", "CGDD01_SYS", "标准采购订单", true));
            billType.BillTypeInfo.Add(ConvertRules.BillType("CGDD02", "CGDD02_SYS", "资产采购订单"));
            // OrgFuncs "103" is the same function string passed to AddOrganization below.
            info.AddField(new OrgField("FPurchaseOrgId", "PurchaseOrgId") { Name = "采购组织", OrgFuncs = "103" });
            // FAmount must be filled in, and the rule's field map fills it from the requisition's
            // amount.
            info.AddField(new Field("FAmount", "Amount") { Name = "金额", MustInput = true });
            info.AddField(new Field("FSrcBillNo", "SrcBillNo") { Name = "源单编号" });
            info.AddField(new Field("FCreatorId", "CreatorId") { Name = "创建人" });
            var form = info.GetForm();
            form.FormOperations.Add(new FormOperation { Operation = "Submit", OperationName = "提交", FromStatus = new[] { "A", "Z" }, ToStatus = "B" });
            form.FormOperations.Add(new FormOperation { Operation = "Audit", OperationName = "审核", FromStatus = new[] { "B" }, ToStatus = "C" });
            Platform.AddForm(info);
            // Registers "PO" as the number prefix for bills of the order form.
            Operations.NumberPrefixes[OrderFormId] = "PO";
            ConvertRules.AddOrganization(1, "100", "总公司", "103");

            // Field maps run from source key to target key: the requisition's FBillNo fills the
            // order's FSrcBillNo, and FAmount is copied as is. A requisition of type CGSQ02
            // becomes an order of type CGDD02.
            var rule = new ConvertRuleElement { Id = "R1001", Key = RuleKey, Name = "采购申请-采购订单", IsDefault = true };
            var fields = new FieldMapPolicyElement();
            fields.FieldMaps["FBillNo"] = "FSrcBillNo";
            fields.FieldMaps["FAmount"] = "FAmount";
            var types = new BillTypeMapPolicyElement();
            types.BillTypeMaps.Add(new BillTypeMapElement { SourceBillTypeId = "CGSQ01", TargetBillTypeId = "CGDD01" });
            types.BillTypeMaps.Add(new BillTypeMapElement { SourceBillTypeId = "CGSQ02", TargetBillTypeId = "CGDD02" });
            rule.Policies.Add(fields);
            rule.Policies.Add(types);
            ConvertRules.Add(Setup.FormId, OrderFormId, rule);
            // SubmitStep sets CheckPermission, so the originator is granted submit and audit on
            // the order form.
            Operations.Grant(Setup.Originator, OrderFormId, Operations.SubmitPermission, Operations.AuditPermission);
        }

        /// <summary>The process variables that the bill operations bind: the bill's key and the pushed bill.</summary>
        public static void AddVariables(Process process)
        {
            // Push reads TargetFormId and TargetKeyValue to load the order it created.
            process.Variables.Add(new TextVariable { Name = "KeyValue", DisplayName = "单据内码" });
            process.Variables.Add(new TextVariable { Name = "TargetFormId", DisplayName = "目标单据" });
            process.Variables.Add(new TextVariable { Name = "TargetKeyValue", DisplayName = "目标单内码" });
            process.Variables.Add(new TextVariable { Name = "TargetFormName", DisplayName = "目标单名称" });
        }

        /// <summary>
        /// The operation defaults to Audit; Failure passes AbortProcInst to end the instance
        /// through the same action.
        /// </summary>
        public static InvokeOperationAction AuditStep(bool async, string operation = "Audit")
        {
            var audit = new InvokeOperationAction();
            audit.InitDefault();
            audit.DisplayName = "审核";
            audit.OperationNumber = new InArgument<string>(new ConstExpression(operation));
            audit.IsAsyncOperation = new InArgument<bool>(new ConstExpression(async));
            return audit;
        }

        public static AutoConvertAction PushStep(string ruleKey = RuleKey)
        {
            var push = new AutoConvertAction();
            push.InitDefault();
            push.SourceFormID = new InArgument<string>(new ConstExpression(Setup.FormId));
            push.TargetFormID = new InArgument<string>(new ConstExpression(OrderFormId));
            push.ConvertRoleKey = new InArgument<string>(new ConstExpression(ruleKey));
            // When the pushed bill fails to save, it is kept as a draft.
            push.IsDraftWhenSaveFailed = new InArgument<bool>(new ConstExpression(true));
            return push;
        }

        public static AutoSubmitAction SubmitStep()
        {
            var submit = new AutoSubmitAction();
            submit.InitDefault();
            submit.CheckPermission = new InArgument<bool>(new ConstExpression(true));
            return submit;
        }

        /// <summary>
        /// The interface number is stored in its string form in a constant for an enum-typed
        /// argument.
        /// </summary>
        public static ImageInteractAction ImageStep(int invokeInterface)
        {
            var image = new ImageInteractAction();
            image.InitDefault();
            image.DisplayName = "影像扫描";
            image.InvokeInterface = new InArgument<Kingdee.BOS.Workflow.Models.EnumStatus.ShareCenter.ASCInvokeInterface>(new ConstExpression(invokeInterface.ToString()));
            image.BillScanKey = new InArgument<string>(new ConstExpression("CGSQ"));
            image.BillScanName = new InArgument<string>(new ConstExpression("采购申请扫描点"));
            // The braced bill fields give the user and amount that the image system receives.
            image.BillUserKey = new InArgument<string>(new ConstExpression("{FApplicantId}"));
            image.BillAmountKey = new InArgument<string>(new ConstExpression("{FAmount}"));
            return image;
        }

        public static void Run(Context ctx)
        {
            Designer(ctx);
            Push(ctx);
            Failure(ctx);
            Image(ctx);
        }

        /// <summary>D1 and D2: defaults, copies and checks of the four actions.</summary>
        private static void Designer(Context ctx)
        {
            Section("Bill operations: designer");
            var push = PushStep();
            // Assign copies the push action into a fresh one, and the copy's rule key is printed
            // to show it came across.
            var copy = new AutoConvertAction();
            copy.Assign(push);
            var submit = SubmitStep();
            Console.WriteLine("push defaults: source " + Bound(push.RealSourceFormID) + "/" + Bound(push.SourceKeyValue) + ", target " + Bound(push.OutTargetFormID) + "/" + Bound(push.TargetKeyValue) + "; copy's rule " + copy.ConvertRoleKey.GetConstValue<string>());
            Console.WriteLine("submit defaults: " + Bound(submit.FormID) + "/" + Bound(submit.KeyValue) + "; invoke defaults: " + Bound(AuditStep(false).FormId) + "/" + Bound(AuditStep(false).FormKey));

            // A push that names a rule and a target form that are not registered; ImportValidate
            // runs on it with a stream built with false.
            var imported = PushStep("PUR_Missing");
            imported.TargetFormID.SetConstValue("PUR_Gone");
            imported.ImportValidate(ctx, new ValidationStream(false));
            // The submit and image steps are built without InitDefault, so Validate on the whole
            // process reports on them next to the imported push.
            var process = new Process { DisplayName = "检查" };
            Setup.Step(process, 1, "下推", imported);
            Setup.Step(process, 2, "提交", new AutoSubmitAction { DisplayName = "提交" });
            Setup.Step(process, 3, "影像", new ImageInteractAction { DisplayName = "影像" });
            var stream = new ValidationStream(true);
            process.Validate(stream);
            foreach (var result in stream.GetOperateResult()) Console.WriteLine(result.Name + ": " + result.Message);
        }

        /// <summary>R11, R13, R14 and R19: the example's process for a new bill, then the bills and logs.</summary>
        private static void Push(Context ctx)
        {
            Section("Bill operations: audit, push and submit");
            string id = Setup.Bill("PR0101", 800m);
            Console.WriteLine("requisition PR0101 status before " + Setup.Load(id)["DocumentStatus"]);
            // Runs Setup.NewProcess on a new requisition; the sleeping activities are listed
            // before WaitAll and the outcome after.
            var instance = WorkflowEngine.Start(ctx, Setup.NewProcess(), Setup.FormId, id);
            Console.WriteLine("after start: " + instance.Result + ", asleep at " + string.Join(",", instance.ActivityInstances.Where(a => a.IsSleeping).Select(a => a.ActivityName)));
            MainWorker.WaitAll();
            Console.WriteLine("instance " + instance.Result + (instance.Error != null ? " - " + instance.Error.Trim() : "") + "; requisition status after " + Setup.Load(id)["DocumentStatus"]);
            // The pushed order is found through the Target variables; bill type and organisation
            // are DynamicObjects whose Name is printed.
            var target = Platform.LoadBill((string)instance.VariableInstances["TargetFormId"].Value, (string)instance.VariableInstances["TargetKeyValue"].Value);
            Console.WriteLine("order " + target["BillNo"] + " from " + target["SrcBillNo"] + ": amount " + target["Amount"] + ", type " + ((DynamicObject)target["BillTypeId"])["Name"]
                + ", organisation " + ((DynamicObject)target["PurchaseOrgId"])["Name"] + ", creator " + target["CreatorId"] + ", status " + target["DocumentStatus"]);
            foreach (var v in instance.VariableInstances.Where(v => v.Name.StartsWith("Target"))) Console.WriteLine("variable " + v.Name + " = " + v.Value);
            Report(instance);
        }

        /// <summary>R11 failures: a manual-handling task, or (retry on) a sleep after the error until the retry succeeds; an abort.</summary>
        private static void Failure(Context ctx)
        {
            Section("Bill operations: failure task, retry and abort");
            // The bill is made in status A, and the first instance shows the task raised for a
            // failed audit and the results it offers.
            var process = new SingleBillProcess { Id = "1101", DisplayName = "审核", FormId = Setup.FormId };
            Setup.Step(process, 1, "审核单据", AuditStep(false));
            var instance = WorkflowEngine.Start(ctx, process, Setup.FormId, Setup.Bill("PR0102", 300m, "A"));
            var task = Approvals.Assigns.Last(a => a.ProcessInstanceId == instance.MapInstanceId);
            var policy = Approvals.PolicyOf(task.AssignId);
            // Each result on the policy is shown with its operation key.
            Console.WriteLine("task '" + task.Receivers[0].Title + "' to " + task.ReceiverNames + ": " + task.Receivers[0].Content.Trim() + " | results " + string.Join(",", policy.ApprovalAction.Select(a => a.Id + "=" + a.OperationKey)));
            Report(instance);

            // The retry setting is global, so the finally block resets it even if a step throws,
            // and later runs are not affected.
            KDConfiguration.Current.WorkflowErrorRetry = true;
            try
            {
                process = new SingleBillProcess { Id = "1102", DisplayName = "审核", FormId = Setup.FormId };
                Setup.Step(process, 1, "审核单据", AuditStep(false));
                string id = Setup.Bill("PR0103", 300m, "A");
                instance = WorkflowEngine.Start(ctx, process, Setup.FormId, id);
                // Prints the instance state, whether step 1 sleeps, how many tasks it raised, and
                // how many operations Operations holds for retry.
                Console.WriteLine("retry on: " + instance.Result + ", asleep " + instance.ActivityInstances[0].IsSleeping + ", tasks " + Approvals.Assigns.Count(a => a.ProcessInstanceId == instance.MapInstanceId) + ", kept for retry " + Operations.Retries.Count);
                // Submitting the requisition changes its status before the host retries, and
                // RetryFailed's result is printed as the number woken.
                Platform.DoOperation(ctx, Setup.Form(), "Submit", new[] { Setup.Load(id) });
                Console.WriteLine("after the bill is submitted and the host retries: woken " + Operations.RetryFailed() + ", " + instance.Result + ", status " + Setup.Load(id)["DocumentStatus"]);
            }
            finally
            {
                KDConfiguration.Current.WorkflowErrorRetry = false;
            }

            process = new SingleBillProcess { Id = "1103", DisplayName = "终止", FormId = Setup.FormId };
            Setup.Step(process, 1, "终止流程", AuditStep(false, "AbortProcInst"));
            // Step 2 exists only so the activity count shows whether the abort stopped the
            // instance before it.
            process.Connect(process.Activities[0], Setup.Step(process, 2, "之后", new ScriptAction { DisplayName = "脚本", Script = new InArgument<string>(new ConstExpression("1")) }));
            instance = WorkflowEngine.Start(ctx, process, Setup.FormId, Setup.Bill("PR0104", 300m));
            Console.WriteLine("abort: " + instance.Result + ", activities run " + instance.ActivityInstances.Count);
            Report(instance);
        }

        /// <summary>R12: the image system on (lock row, record, start scan, sleep, callback), then off.</summary>
        private static void Image(Context ctx)
        {
            Section("Bill operations: image interaction");
            // With the image system on, the step locks the bill, records it in the image system
            // and sleeps until the scan callback.
            Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", true);
            var process = new SingleBillProcess { Id = "1201", DisplayName = "影像", FormId = Setup.FormId };
            Setup.Step(process, 1, "扫描", ImageStep(1));
            process.Connect(process.Activities[0], Setup.Step(process, 2, "之后", new ScriptAction { DisplayName = "脚本", Script = new InArgument<string>(new ConstExpression("1")) }));
            string id = Setup.Bill("PR0105", 650m);
            var instance = WorkflowEngine.Start(ctx, process, Setup.FormId, id);
            // The lock row is looked up by the bill's key with a parameter; Single() throws unless
            // exactly one row exists.
            var lockRow = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FSTATE FROM T_ASC_PROCINSTLOCKER WHERE FOBJECTKEYVALUE = @KEY", null, null, System.Data.CommandType.Text, new SqlParam("KEY", KDDbType.String, id)).Single();
            var record = ImageSystem.Records().Single(r => (string)r["ObjectKeyValue"] == id);
            Console.WriteLine("image on: asleep " + instance.ActivityInstances[0].IsSleeping + ", lock row " + lockRow["FID"] + " state " + lockRow["FSTATE"] + ", record " + record["BillNo"] + " state " + record["State"]);
            // The outbox is locked while it is enumerated because other threads may add to it.
            lock (ImageSystem.Outbox) foreach (var call in ImageSystem.Outbox) Console.WriteLine("image system: " + call);
            // ScanDone is called with the record's bill number; its result is printed as what it
            // woke, followed by the instance state and the record's new state.
            Console.WriteLine("callback woke " + ImageSystem.ScanDone((string)record["BillNo"]) + ": " + instance.Result + ", activities run " + instance.ActivityInstances.Count + ", record state " + ImageSystem.Records().Single(r => (string)r["ObjectKeyValue"] == id)["State"]);

            Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", false);
            // The count is taken first so that only calls added by the run with the image system
            // off are reported.
            int calls = ImageSystem.Outbox.Count;
            instance = WorkflowEngine.Start(ctx, process, Setup.FormId, Setup.Bill("PR0106", 650m));
            Console.WriteLine("image off: " + instance.Result + ", new calls " + (ImageSystem.Outbox.Count - calls));
        }

        private static string Bound(Argument argument)
        {
            // Prints "-" when the argument is bound to no variable, otherwise the variable's name
            // and scope.
            var view = argument.GetVariable();
            return view == null ? "-" : view.VarName + "(" + view.Scope + ")";
        }

        /// <summary>The instance's workflow logs and execute logs.</summary>
        private static void Report(ProcessInstance instance)
        {
            // A log belongs to the instance if it carries the process instance id or the id of any
            // of its activity instances; line breaks are flattened so each log prints on one line.
            lock (Platform.WfLogs)
                foreach (var log in Platform.WfLogs.Where(l => l.ProcInstId == instance.MapInstanceId || instance.ActivityInstances.Any(a => a.StateInstanceId == l.ActInstId)))
                    Console.WriteLine("log " + log.ToString().Replace("\r", "").Replace("\n", " "));
            // Execute logs are keyed by activity instance id.
            lock (Platform.ExecuteLogs)
                foreach (var log in Platform.ExecuteLogs.Where(l => instance.ActivityInstances.Any(a => a.StateInstanceId == l.Key)))
                    Console.WriteLine("execute log " + log.Value);
        }

        private static void Section(string title)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title);
        }
    }
}
