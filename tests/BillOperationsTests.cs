/*
 * Tests for the bill operation actions: invoke operation, image interaction, auto convert (push)
 * and auto submit, plus their validation and Assign copying. Process chains the given actions into
 * a single-bill process in the order given. Run starts it for a bill and waits for the worker, and
 * Logs, ExecuteLog and Target read the shared platform logs and the pushed order afterwards.
 * Register runs once through a Lazy the first time Process is used. It adds a lighter convert rule
 * that becomes the default, and a second form with two process templates chosen by amount. Global
 * settings changed by a test are restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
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
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.WorkflowMember;
using Xunit;

namespace Workflow.Tests
{
    /// <summary>R11-R14 and D1/D2 of the bill operations, run through the engine stand-in.</summary>
    public class BillOperationsTests
    {
        /// <summary>
        /// Key of the rule added by Register. It maps only FBillNo, so an order pushed with it
        /// lacks the required amount.
        /// </summary>
        private const string LiteRule = "PUR_ReqToOrderLite";
        /// <summary>
        /// Form id of the extra form that Register adds with two process templates.
        /// </summary>
        private const string TemplateForm = "T_OPS_Bill";
        /// <summary>
        /// The Lazy makes registration happen once, whichever test builds a process first; the
        /// default Lazy mode also makes concurrent first reads run Register a single time.
        /// </summary>
        private static readonly Lazy<bool> Registered = new Lazy<bool>(Register);

        /// <summary>
        /// A rule that maps no amount (the order's required field), the default in place of the
        /// start's rule, which stays the first; and a form with two templates.
        /// </summary>
        private static bool Register()
        {
            Setup.Form();
            var lite = new ConvertRuleElement { Id = "R1002", Key = LiteRule, Name = "采购申请-采购订单(简)", IsDefault = true };
            var map = new FieldMapPolicyElement();
            map.FieldMaps["FBillNo"] = "FSrcBillNo";
            lite.Policies.Add(map);
            ConvertRules.Add(Setup.FormId, BillOperations.OrderFormId, lite);
            // Index 0 is the rule already registered for this form pair. Clearing its flag leaves
            // the added rule as the only default.
            ServiceFactory.GetService<Kingdee.BOS.Contracts.IConvertService>(Setup.Context()).GetConvertRules(Setup.Context(), Setup.FormId, BillOperations.OrderFormId)[0].IsDefault = false;

            var info = new BusinessInfo(TemplateForm, "测试单") { BillNoFieldKey = "FBillNo" };
            info.AddField(new Field("FBillNo", "BillNo"));
            var status = info.AddField(new BillStatusField("FDocumentStatus", "DocumentStatus"));
            status.StatusItems.Add(new StatusItem("A", "创建"));
            status.StatusItems.Add(new StatusItem("B", "已提交"));
            info.AddField(new Field("FAmount", "Amount"));
            // The only operation on the extra form moves status "A" to "B".
            info.GetForm().FormOperations.Add(new FormOperation { Operation = "Submit", OperationName = "提交", FromStatus = new[] { "A" }, ToStatus = "B" });
            Platform.AddForm(info);
            // The started process waits at an approval, so that it still runs after the submit.
            Func<Process> oneStep = () =>
            {
                var p = new Process { Id = "1901", DisplayName = "测试流程" };
                Setup.Step(p, 1, "审批", Example.Messages.NewApprovalStep(Setup.Manager));
                return p;
            };
            Operations.Grant(Setup.Originator, TemplateForm, Operations.SubmitPermission);
            // With these predicates, 10 matches no template, 2000 matches only "big", and 6000
            // matches both. The submit theory uses these three amounts.
            Operations.AddTemplate(TemplateForm, "big", oneStep, b => Convert.ToDecimal(b["Amount"]) > 1000);
            Operations.AddTemplate(TemplateForm, "huge", oneStep, b => Convert.ToDecimal(b["Amount"]) > 5000);
            return true;
        }

        private static SingleBillProcess Process(params ActionEvent[] actions)
        {
            // Forces registration before any test relies on the rule, the extra form or its
            // templates.
            _ = Registered.Value;
            var process = new SingleBillProcess { Id = "1900", DisplayName = "测试", FormId = Setup.FormId };
            // Adds the process variables that the push step writes, such as the target form and
            // key.
            BillOperations.AddVariables(process);
            for (int i = 0; i < actions.Length; i++)
            {
                actions[i].DisplayName = actions[i].DisplayName ?? "动作";
                // Step ids start at 1. Each step connects to the one before it, so the actions run
                // in the order passed.
                var step = Setup.Step(process, i + 1, "步骤" + (i + 1), actions[i]);
                if (i > 0) process.Connect(process.Activities[i - 1], step);
            }
            return process;
        }

        /// <summary>
        /// The originator defaults to 0 unless a test names one.
        /// </summary>
        private static ProcessInstance Run(Process process, string billId, long originator = 0)
        {
            var instance = WorkflowEngine.Start(Setup.Context(), process, Setup.FormId, billId, originator);
            MainWorker.WaitAll();
            return instance;
        }

        private static List<string> Logs(ProcessInstance instance)
        {
            // Lock because worker threads append to WfLogs. A log belongs to the instance if it
            // carries the process id or the id of any of its activity instances.
            lock (Platform.WfLogs) return Platform.WfLogs.Where(l => l.ProcInstId == instance.MapInstanceId || instance.ActivityInstances.Any(a => a.StateInstanceId == l.ActInstId)).Select(l => l.Description).ToList();
        }

        private static string ExecuteLog(ProcessInstance instance, int step)
        {
            // The step number is 1-based. The last execute log for that step's activity instance
            // wins.
            lock (Platform.ExecuteLogs) return Platform.ExecuteLogs.Last(l => l.Key == instance.ActivityInstances[step - 1].StateInstanceId).Value;
        }

        private static DynamicObject Target(ProcessInstance instance)
        {
            // Loads the order whose key the push step stored in TargetKeyValue.
            return Platform.LoadBill(BillOperations.OrderFormId, (string)instance.VariableInstances["TargetKeyValue"].Value);
        }

        // R11 invoke operation

        [Fact]
        public void OperationChangesTheStatusAndLogsItBeforeAndAfter()
        {
            string id = Setup.Bill("T-R11-1", 10m);

            var instance = Run(Process(BillOperations.AuditStep(false)), id);

            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Equal("C", Setup.Load(id)["DocumentStatus"]);
            Assert.Contains(Logs(instance), l => l.Contains("审核成功") && l.Contains("单据编号：T-R11-1，执行操作前单据状态：已提交，执行操作后单据状态：已审核。"));

            // A user whose language has no status caption reads the status values.
            var english = Setup.Context();
            english.UserLocaleId = 1033;
            string other = Setup.Bill("T-R11-1E", 10m);
            // Starts the process directly with the English context, because Run always uses the
            // default context.
            var instanceInEnglish = WorkflowEngine.Start(english, Process(BillOperations.AuditStep(false)), Setup.FormId, other, 0);
            MainWorker.WaitAll();
            Assert.Contains(Logs(instanceInEnglish), l => l.Contains("单据编号：T-R11-1E，执行操作前单据状态：B，执行操作后单据状态：C。"));
        }

        [Fact]
        public void FailedOperationSendsATaskToTheUserAndTheRole()
        {
            var audit = BillOperations.AuditStep(false);
            // The role's members join the receivers of the failure task.
            audit.ExAssignRole = new InArgument<string>(new ConstExpression(Setup.ManagerRole.ToString()));
            // Status "A" does not allow the audit, so the step fails and a task goes out in its
            // place.
            string id = Setup.Bill("T-R11-2", 10m, "A");

            var instance = Run(Process(audit), id);

            var task = Approvals.Assigns.Single(a => a.ProcessInstanceId == instance.MapInstanceId);
            Assert.True(instance.ActivityInstances[0].IsSleeping);
            Assert.Equal(new[] { Setup.Originator, Setup.Manager, Setup.Buyer }, task.Receivers.Select(r => r.ReceiverId));
            Assert.Equal("采购申请单T-R11-2自动执行审核失败，请处理", task.Receivers[0].Title);
            // The failure task offers two actions: agree runs Audit again, terminate aborts the
            // process instance.
            Assert.Equal(new[] { "Agree:Audit", "Terminate:AbortProcInst" }, Approvals.PolicyOf(task.AssignId).ApprovalAction.Select(a => a.Id + ":" + a.OperationKey));
            Assert.Contains(Logs(instance), l => l.StartsWith("服务执行失败;单据T-R11-2的状态A不允许审核"));
            lock (Messaging.MobileOutbox) Assert.Contains(Messaging.MobileOutbox, p => p.Assign == task && p.BillId == id);
        }

        [Fact]
        public void WithRetryAFailureSleepsWithoutTaskUntilTheRetrySucceeds()
        {
            string id = Setup.Bill("T-R11-3", 10m, "A");
            ProcessInstance instance;
            // The retry setting is global, so it is switched on only for this run and turned off
            // in finally for the other tests.
            KDConfiguration.Current.WorkflowErrorRetry = true;
            try
            {
                instance = Run(Process(BillOperations.AuditStep(false)), id);
            }
            finally
            {
                KDConfiguration.Current.WorkflowErrorRetry = false;
            }
            Assert.True(instance.ActivityInstances[0].IsSleeping);
            Assert.DoesNotContain(Approvals.Assigns.ToList(), a => a.ProcessInstanceId == instance.MapInstanceId);
            Assert.Contains(Logs(instance), l => l.StartsWith("服务执行失败，将转入后台执行"));

            // Submitting moves the bill from "A" to "B", so the retried audit now succeeds.
            Platform.DoOperation(Setup.Context(), Setup.Form(), "Submit", new[] { Setup.Load(id) });
            Operations.RetryFailed();

            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Equal("C", Setup.Load(id)["DocumentStatus"]);
        }

        [Fact]
        public void AbortEndsTheInstanceAndTheUnAuditVariantUnAuditsTheBill()
        {
            // The bill is already audited ("C"). The step's operation aborts the instance and
            // un-audits, so the bill returns to "A" and the script step after it never runs.
            string id = Setup.Bill("T-R11-4", 10m, "C");
            var next = new ScriptAction { DisplayName = "脚本", Script = new InArgument<string>(new ConstExpression("Remark = 'ran'")) };

            var instance = Run(Process(BillOperations.AuditStep(false, "AbortWithUnAuditProcInst"), next), id);

            Assert.Equal(MapResult.Aborted, instance.Result);
            Assert.Single(instance.ActivityInstances);
            Assert.Equal("A", Setup.Load(id)["DocumentStatus"]);
        }

        [Fact]
        public void AnOperationTheFormLacksIsReportedAndTheProcessGoesOn()
        {
            // The form has no "Approve" operation. The step reports this in its execute log and
            // the process still finishes.
            var instance = Run(Process(BillOperations.AuditStep(false, "Approve")), Setup.Bill("T-R11-5", 10m));

            Assert.Equal(MapResult.Finished, instance.Result);
            Assert.Contains("在单据上，未找到操作代码为Approve的操作", ExecuteLog(instance, 1));
        }

        // R12 image interaction

        [Fact]
        public void ImageStepLocksRecordsCallsTheImageSystemAndSleepsForTheCallback()
        {
            string id = Setup.Bill("T-R12-1", 42m);
            // The image system is a global parameter; finally turns it back off for other tests.
            Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", true);
            try
            {
                // Image step 1 locks the bill, calls StartScan and sleeps until the scan callback.
                var instance = Run(Process(BillOperations.ImageStep(1)), id);

                Assert.True(instance.ActivityInstances[0].IsSleeping);
                // Exactly one process lock row exists for this bill.
                Assert.Equal(1, DBUtils.ExecuteScalar<int>(null, "SELECT COUNT(*) FROM T_ASC_PROCINSTLOCKER WHERE FOBJECTKEYVALUE = @K", 0, new SqlParam("K", KDDbType.String, id)));
                var record = ImageSystem.Records().Single(r => (string)r["ObjectKeyValue"] == id);
                var call = ImageSystem.Outbox.ToList().Single(c => c.Args.InContext.ObjectKeyValue == id);
                // The barcode is the record's BillNo, and the expected date is today's date taken
                // when the assertion runs.
                Assert.Equal("StartScan barcode=" + record["BillNo"] + " bill=PUR_Requisition/" + id + " no=T-R12-1 scan=CGSQ user=赵六 date=" + DateTime.Now.ToString("yyyy-MM-dd") + " amount=42 depart=", call.ToString());
                Assert.Equal(instance.ActivityInstances[0].StateInstanceId, call.Args.InContext.ActivityInstanceId);

                // Reporting the scan for that barcode wakes the sleeping step and lets the
                // instance finish.
                Assert.Equal(1, ImageSystem.ScanDone((string)record["BillNo"]));
                Assert.Equal(MapResult.Finished, instance.Result);

                // Rescanning the scanned bill asks the image system again with the same barcode.
                var again = Run(Process(BillOperations.ImageStep(2)), id);
                Assert.True(again.ActivityInstances[0].IsSleeping);
                Assert.Contains(ImageSystem.Outbox.ToList(), c => c.Interface == "ReScan" && c.Args.Barcode == (string)record["BillNo"]);
                // The rescan adds a second activity entry to the same record instead of creating a
                // new record.
                Assert.Equal(2, ((DynamicObjectCollection)ImageSystem.Records().Single(r => (string)r["ObjectKeyValue"] == id)["ActInst"]).Count);
            }
            finally
            {
                Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", false);
            }
        }

        [Fact]
        public void ImageStepAfterItsOperationSeesTheBill()
        {
            string id = Setup.Bill("T-R12-2", 42m, "A");
            var image = BillOperations.ImageStep(1);
            // The Submit operation runs before the image call, so the bill reaches "B" and the
            // call carries its bill number.
            image.OperationNumber = new InArgument<string>(new ConstExpression("Submit"));
            Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", true);
            try
            {
                var instance = Run(Process(image), id);

                Assert.Null(instance.Error);
                Assert.Equal("B", Setup.Load(id)["DocumentStatus"]);
                Assert.Contains(ImageSystem.Outbox.ToList(), c => c.Args.InContext.ObjectKeyValue == id && c.ToString().Contains("no=T-R12-2"));
            }
            finally
            {
                Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", false);
            }
        }

        [Fact]
        public void ImageStepDoesNothingWithTheImageSystemOffAndLockWithoutScanFails()
        {
            string id = Setup.Bill("T-R12-3", 42m);

            // With the parameter off, image step 1 finishes without calling the image system or
            // creating a record.
            var off = Run(Process(BillOperations.ImageStep(1)), id);
            Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", true);
            ProcessInstance locked;
            try
            {
                // Step 3 needs a barcode from an earlier scan. None exists for this bill, so the
                // instance suspends.
                locked = Run(Process(BillOperations.ImageStep(3)), id);
            }
            finally
            {
                Platform.SetParameter("ASC_SysParameter", "FUseImageSystem", false);
            }

            Assert.Equal(MapResult.Finished, off.Result);
            Assert.DoesNotContain(ImageSystem.Outbox.ToList(), c => c.Args.InContext.ObjectKeyValue == id);
            Assert.Equal(MapResult.Suspended, locked.Result);
            Assert.Equal("单据对应的影像号不存在！请确保前置节点已启动单据扫描。", locked.Error);
        }

        // R13 auto convert

        [Fact]
        public void PushBuildsTheOrderByTheRuleAndSetsTheTargetVariables()
        {
            string id = Setup.Bill("T-R13-1", 99m);
            var bill = Setup.Load(id);
            // The source bill gets its second bill type. The order is expected to get type
            // "CGDD02".
            bill["BillTypeId"] = Setup.Form().GetBillTypeField().BillTypeInfo[1];
            Platform.SaveBill(bill);

            var instance = Run(Process(BillOperations.PushStep()), id);

            var order = Target(instance);
            Assert.Equal(BillOperations.OrderFormId, instance.VariableInstances["TargetFormId"].Value);
            Assert.Equal("采购订单", instance.VariableInstances["TargetFormName"].Value);
            // Expected order values in order: source number, amount, bill type id, purchase org
            // id, status and creator.
            Assert.Equal(new object[] { "T-R13-1", 99m, "CGDD02", "1", "A", Setup.Originator }, new[] { order["SrcBillNo"], order["Amount"], ((DynamicObject)order["BillTypeId"])["Id"], ((DynamicObject)order["PurchaseOrgId"])["Id"], order["DocumentStatus"], order["CreatorId"] });
            Assert.Contains(Logs(instance), l => l == "自动单据转换执行成功。");
            // The execute log holds the source number and the target's form, id and number as JSON
            // fields.
            Assert.Contains("\"源单编号\":\"T-R13-1\",\"目标单类型\":\"PUR_Order\",\"目标单内码\":\"" + order["Id"] + "\",\"目标单编号\":\"" + order["BillNo"] + "\"", ExecuteLog(instance, 1));
        }

        [Theory]
        [InlineData("R1002", "Z")]
        [InlineData(LiteRule, "Z")]
        [InlineData("", "Z")]
        public void RuleIsChosenByIdThenKeyElseDefaultElseFirst(string ruleKey, string status)
        {
            var instance = Run(Process(BillOperations.PushStep(ruleKey)), Setup.Bill("T-R13-2" + ruleKey, 5m));

            Assert.Equal(status, Target(instance)["DocumentStatus"]);
        }

        [Fact]
        public void SaveFailureWithoutDraftStopsWithTheFieldsThatAreMissing()
        {
            var push = BillOperations.PushStep(LiteRule);
            // Clearing the draft option makes the failed save suspend the instance. The message
            // lists the amount field that the lite rule leaves empty.
            push.IsDraftWhenSaveFailed = null;

            var instance = Run(Process(push), Setup.Bill("T-R13-3", 5m));

            Assert.Equal(MapResult.Suspended, instance.Result);
            Assert.Equal("自动下推失败！\n\r目标单据保存校验不通过：\n\r字段“金额”是必录项", instance.Error);
            Assert.Contains(Logs(instance), l => l == "自动单据转换执行失败，目标单据保存校验不通过：字段“金额”是必录项");
        }

        [Fact]
        public void MissingRuleAndForeignSourceFormGiveTheirErrors()
        {
            var noRule = BillOperations.PushStep();
            // The target is the user form, for which no convert rule exists.
            noRule.TargetFormID.SetConstValue(Setup.UserFormId);
            var foreign = BillOperations.PushStep();
            // The step's configured source form differs from the bill the process runs on.
            foreign.SourceFormID.SetConstValue(BillOperations.OrderFormId);

            var first = Run(Process(noRule), Setup.Bill("T-R13-4", 5m));
            var second = Run(Process(foreign), Setup.Bill("T-R13-5", 5m));
            var unknown = Run(Process(BillOperations.PushStep("PUR_Unknown")), Setup.Bill("T-R13-6", 5m));

            Assert.Equal("自动下推失败！\n\r自动下推服务，未找到可用的转换规则，无法下推！", first.Error);
            // A key naming no rule gives the same error as having no rule, instead of falling back
            // to the default.
            Assert.Equal(first.Error, unknown.Error);
            Assert.Equal("自动下推失败！\n\r自动下推服务配置的源单与本单不一致，不允许自动下推！", second.Error);
        }

        [Fact]
        public void PushAndSubmitRunAsTheLastApprover()
        {
            var approval = Example.Messages.NewApprovalStep(Setup.Manager);
            Operations.Grant(Setup.Manager, BillOperations.OrderFormId, Operations.SubmitPermission);
            var process = Process(approval, BillOperations.PushStep(), BillOperations.SubmitStep());
            // The approval step needs an ActionResult variable to store its result.
            process.Activities[0].Variables.Add(new TextVariable { Name = "ActionResult" });
            var instance = Run(process, Setup.Bill("T-R13-6", 5m));

            Approvals.Approve(Setup.Context(), Approvals.TasksOf(Setup.Manager).Single(a => a.ProcessInstanceId == instance.MapInstanceId).AssignId, Setup.Manager, "1", "ok");
            MainWorker.WaitAll();

            var order = Target(instance);
            // The push and the submit run as the manager who approved last, not as the originator.
            Assert.Equal(Setup.Manager, order["CreatorId"]);
            Assert.Equal("B", order["DocumentStatus"]);
            // The manager may submit the order but not audit it, so the audit part fails and only
            // writes to step 3's execute log.
            Assert.Contains("您没有“采购订单[PUR_Order]”的审核权限，无法自动审核！", ExecuteLog(instance, 3));
        }

        // R14 auto submit

        [Fact]
        public void SubmitRefusesABillWhoseProcessRuns()
        {
            var submit = BillOperations.SubmitStep();
            // Points the submit at the bill this process is running on, which the submit step
            // refuses.
            submit.FormID = new InArgument<string>(new VariableExpression(VariableScope.Process, "FormId"));
            submit.KeyValue = new InArgument<string>(new VariableExpression(VariableScope.Process, "KeyValue"));

            var instance = Run(Process(submit), Setup.Bill("T-R14-1", 5m, "A"));

            Assert.Equal("该单据已经启用了流程，不允许重复提交！", instance.Error);
            Assert.Contains(Logs(instance), l => l == "自动单据提交执行失败，单据为采购申请单(PUR_Requisition)，该单据已经启用了流程，不允许重复提交！");
            Assert.Equal("A", Setup.Load(instance.KeyValue)["DocumentStatus"]);
        }

        [Fact]
        public void SubmitChecksThePermissionOfTheExecutor()
        {
            // The finance user starts the process. The push succeeds and makes him creator, but he
            // lacks submit permission on the order.
            var instance = Run(Process(BillOperations.PushStep(), BillOperations.SubmitStep()), Setup.Bill("T-R14-2", 5m), Setup.Finance);

            Assert.Equal("自动单据提交执行失败，单据为采购订单(PUR_Order)，您没有“采购订单[PUR_Order]”的提交权限！", instance.Error);
            Assert.Equal(Setup.Finance, Target(instance)["CreatorId"]);
        }

        [Theory]
        [InlineData(10, "A", "自动单据提交执行失败，单据为测试单(T_OPS_Bill)，没有符合条件的流程。")]
        [InlineData(2000, "B", null)]
        [InlineData(6000, "A", "自动单据提交执行失败，单据为测试单(T_OPS_Bill)，匹配到多个流程，无法自动启动流程，请手动提交单据并选择需要启动的流程！")]
        public void SubmitStartsTheOneTemplateThatMatches(decimal amount, string status, string error)
        {
            _ = Registered.Value;
            // The template bill is separate from the requisition the process runs on; the submit
            // step reaches it through constant form and key values.
            var bill = new DynamicObject(Platform.Forms[TemplateForm].BusinessInfo.GetDynamicObjectType());
            bill["BillNo"] = "T-R14-3-" + amount;
            bill["DocumentStatus"] = "A";
            bill["Amount"] = amount;
            string id = Platform.SaveBill(bill);
            var submit = BillOperations.SubmitStep();
            submit.FormID = new InArgument<string>(new ConstExpression(TemplateForm));
            submit.KeyValue = new InArgument<string>(new ConstExpression(id));

            var instance = Run(Process(submit), Setup.Bill("T-R14-3", 5m));

            Assert.Equal(error, instance.Error);
            Assert.Equal(status, Platform.LoadBill(TemplateForm, id)["DocumentStatus"]);
            // An uncompleted process instance exists only in the row where exactly one template
            // matched and the bill reached "B".
            Assert.Equal(status == "B", ServiceFactory.GetService<Kingdee.BOS.Workflow.Contracts.IProcInstService>(Setup.Context()).CheckUnCompletePrcInstExsit(Setup.Context(), TemplateForm, id));
        }

        // D1 and D2

        [Fact]
        public void ValidateReportsWhatIsMissingAndImportValidateClearsWhatTheSystemLacks()
        {
            var push = BillOperations.PushStep("PUR_Gone");
            push.TargetFormID.SetConstValue("PUR_Gone");
            // Clearing the source bill variable makes validation report it as missing.
            push.RealSourceFormID.SetVariable(null);
            var image = BillOperations.ImageStep(1);
            image.BillScanName = null;
            var stream = new ValidationStream(false);

            // ImportValidate clears ConvertRoleKey because no rule with that key exists, as the
            // Assert.Null below checks.
            push.ImportValidate(Setup.Context(), stream);
            push.Validate(stream);
            // A bare submit action with no settings adds two errors.
            new AutoSubmitAction { DisplayName = "提交" }.Validate(stream);
            image.Validate(stream);
            // At validate level 99 the image step with no scan name reports nothing.
            var lenient = new ValidationStream(false) { ValidateLevel = 99 };
            image.Validate(lenient);

            // Error keys appear in the order the validations ran.
            Assert.Equal(new[] { "目标单类型", "转换规则", "源单单据变量", "单据提交", "单据提交", "调用接口" }, stream.Errors.Select(e => e.Key));
            Assert.Null(push.ConvertRoleKey);
            Assert.Empty(lenient.Errors);
        }

        [Fact]
        public void AssignCopiesTheSettingsOfTheSameKindOnly()
        {
            var image = BillOperations.ImageStep(2);
            image.OperationNumber = new InArgument<string>(new ConstExpression("Submit"));
            var imageCopy = new ImageInteractAction();
            var submitCopy = new AutoSubmitAction();

            imageCopy.Assign(image);
            submitCopy.Assign(BillOperations.SubmitStep());

            // Same shows that Assign shares the argument objects rather than cloning them.
            Assert.Same(image.BillAmountKey, imageCopy.BillAmountKey);
            Assert.Same(image.OperationNumber, imageCopy.OperationNumber);
            // The submit copy keeps SubmitStep's KeyValue variable, TargetKeyValue.
            Assert.Equal("TargetKeyValue", submitCopy.KeyValue.GetVariable().VarName);
        }
    }
}
