/*
 * Submits business documents automatically as one step of a running workflow process instance.
 * Execute reads a form id and a comma-separated list of keys from its arguments. It switches the
 * context to the user who last completed an approval item in this instance, picks a position for
 * that user with GetPostId, and hands each key to SubmitOne. SubmitOne asks the template service
 * how the document should be submitted. It either starts the matched workflow through ListSubmit,
 * or submits directly and then audits when the submit right carries audit. Every outcome goes
 * through WriteWfLog, and most failures throw WorkflowException, which ends the loop over the
 * remaining keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Lic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Template;
using Kingdee.BOS.Workflow.Providers;
using Kingdee.BOS.Workflow.Runtime;
using ServiceFactory = Kingdee.BOS.Workflow.Contracts.ServiceFactory;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 自动单据提交
    /// </summary>
    [DataEntityType]
    [PropertyForm("WF_D_SubmitConifg")]
    [Serializable]
    [ActionEventType(ActionEventType.ActionOthers, false)]
    public class AutoSubmitAction : ActionEvent
    {
        private string currentStationID;

        /// <summary>
        /// Audit-right warnings collected by SubmitOne when a directly submitted document cannot be
        /// audited; GetExecuteLog joins them with ";" under an error key.
        /// </summary>
        private List<string> _lstMessage = new List<string>();

        /// <summary>
        /// 提交单据
        /// </summary>
        [ComplexProperty]
        public InArgument<string> KeyValue
        {
            // Evaluated in Execute as a comma-separated list of primary keys; empty entries are
            // dropped, so "101,,102" yields the two keys "101" and "102".
            get;
            set;
        }

        /// <summary>
        /// 单据编码
        /// </summary>
        [ComplexProperty]
        public InArgument<string> FormID
        {
            // Form id used once in Execute to load the form metadata, and again in every
            // per-document submit, permission and process lookup.
            get;
            set;
        }

        /// <summary>
        /// 岗位
        /// </summary>
        [ComplexProperty]
        public InArgument<int> StationID { get; set; }

        /// <summary>
        /// 校验权限
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> CheckPermission { get; set; }

        #region 重写方法

        /// <summary>
        /// 指定一个WorkflowElement进行复制操作。
        /// </summary>
        /// <param name="consultElement">用来赋值的参考的WorkflowElement对象。实际类型一定和复制体类型相同。</param>
        /// <remarks>需要注意的是：推荐在复制过程中让当前实例依赖的元数据变为描述信息中给定的新id。
        /// 例如：当前实例依赖一张表单模型，那么，如果描述信息给定了新的表单模型id，那么复制体应该改为依赖该表单模型。</remarks>
        public override void Assign(WorkflowElement consultElement)
        {
            // Base state is copied first; the lines below then take over this action's own
            // arguments from the reference element.
            base.Assign(consultElement);
            // When the reference element is not an AutoSubmitAction, the cast yields null and only
            // the base state is copied.
            AutoSubmitAction actionEvent = consultElement as AutoSubmitAction;
            if (actionEvent != null)
            {
                DisplayName = actionEvent.DisplayName;
                Description = actionEvent.Description;
                KeyValue = actionEvent.KeyValue;
                FormID  = actionEvent.FormID;
                StationID = actionEvent.StationID;
                CheckPermission = actionEvent.CheckPermission;
            }
        }

        /// <summary>
        /// 允许在子类实现该方法以支持自定义的本地化资源。
        /// </summary>
        protected override void InitDisplayName()
        {
            // Loads the localized name for the context's language, with the given text and
            // resource key as the source.
            DisplayName = MultiLangUtil.LoadUseLanguageValue(this.BOSContext, "自动提交", "002534000001831", SubSystemType.WF);
        }

        /// <summary>
        /// 执行自动提交：逐张提交单据，提交人为流程最后的审批人
        /// </summary>
        /// <param name="ctx"></param>
        protected override void Execute(ActionEventContext ctx)
        {
            string formId = this.FormID.GetValue(ctx);
            string keyValue = this.KeyValue.GetValue(ctx);
            Context ctxBos = ctx.BOSContext;
            // Resolves to the latest completed approver, else the process originator, else the
            // current user; see GetLastCompletedExecutorId.
            long executorId = this.GetLastExecutorId(ctx);
            // The context is only replaced when a positive id different from the current user was
            // found. Working on a clone leaves the caller's context untouched, while every later
            // service call, permission check and position lookup runs as the executor.
            if (executorId != ctxBos.UserId && executorId > 0L)
            {
                ctxBos = CloneContext(ctxBos);
                ctxBos.UserId = executorId;
            }
            FormMetadata metaData = ServiceHelper.GetService<IMetaDataService>().Load(ctxBos, formId, true) as FormMetadata;
            BusinessInfo bizInfo = metaData.BusinessInfo;
            // A null key value becomes an empty array, and the loop then does nothing. Entries
            // made only of spaces survive the split and are skipped later by SubmitOne.
            string[] ids = (keyValue ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // A single position is chosen for the whole batch, from the orgs of all the keys
            // together, and then passed to every SubmitOne call.
            int? postId = this.GetPostId(ctx, ctxBos, bizInfo, ids);
            IWorkflowSubmitService submitService = ServiceFactory.GetService<IWorkflowSubmitService>(ctxBos);
            foreach (string id in ids)
            {
                // The submit right tells whether the bill is audited right after it is submitted.
                PermissionResult[] rights = submitService.ValidatePermission(ctxBos, formId, new object[] { id }, "dd4d4cb1f143409da5777ec417cff26b");
                // An empty result counts as plain submit. Only a first result of SubmitWithAudit
                // makes SubmitOne audit the document after a direct submit.
                bool submitAndAudit = !ListUtils.IsEmpty(rights) && rights[0].ResultType == PermissionResultType.SubmitWithAudit;
                // "Audit" is the operation name later given to SetBillStatus when the audit step
                // runs.
                this.SubmitOne(ctx, ctxBos, formId, id, bizInfo, submitAndAudit, "Audit", postId);
            }
        }

        #endregion 重写方法

        #region 辅助方法

        /// <summary>
        /// Makes a copy with ObjectUtils.CreateCopy and then assigns the properties listed below
        /// from the source, so the copy carries the same values for them. It returns null when the
        /// source is null or when the copy is not a Context.
        /// </summary>
        private static Context CloneContext(Context sourceContext)
        {
            if (sourceContext == null)
            {
                return null;
            }
            Context context = ObjectUtils.CreateCopy(sourceContext) as Context;
            if (context == null)
            {
                return null;
            }
            context.ClientInfo = sourceContext.ClientInfo;
            context.CharacterSet = sourceContext.CharacterSet;
            context.IsStartTimeZoneTransfer = sourceContext.IsStartTimeZoneTransfer;
            context.LoginName = sourceContext.LoginName;
            context.EntryRole = sourceContext.EntryRole;
            context.Salt = sourceContext.Salt;
            context.UserPhone = sourceContext.UserPhone;
            context.UserEmail = sourceContext.UserEmail;
            context.UserAuthenticationMethod = sourceContext.UserAuthenticationMethod;
            context.UserLoginType = sourceContext.UserLoginType;
            context.UserX509Certificate = sourceContext.UserX509Certificate;
            context.TransIsolationLevel = sourceContext.TransIsolationLevel;
            context.ConsolePageId = sourceContext.ConsolePageId;
            context.CurrentServerName = sourceContext.CurrentServerName;
            context.ModuleName = sourceContext.ModuleName;
            context.CallerName = sourceContext.CallerName;
            context.CallStack = sourceContext.CallStack;
            context.KDPassportId = sourceContext.KDPassportId;
            context.GateWayIp = sourceContext.GateWayIp;
            context.CreateContextGuid = sourceContext.CreateContextGuid;
            context.NetCtrlMonitorIDForDataCenterM = sourceContext.NetCtrlMonitorIDForDataCenterM;
            return context;
        }

        /// <summary>
        /// Entry point used by Execute; the whole lookup lives in GetLastCompletedExecutorId.
        /// </summary>
        private long GetLastExecutorId(ActionEventContext ctx)
        {
            return GetLastCompletedExecutorId(ctx);
        }

        /// <summary>
        /// Fallback order: the receiver of the most recently completed approval item in this
        /// process instance, then the instance's originator, then the current user. For example,
        /// with no completed item and originator 1001 the result is 1001. It is 0 only when all
        /// three are 0.
        /// </summary>
        private long GetLastCompletedExecutorId(ActionEventContext ctx)
        {
            // Only assignments with status '1' and items with status "1" are considered. Ordering
            // by completion time descending with top 1 keeps the latest finisher.
            string query = @"SELECT top 1 RECEIVERITEM.FRECEIVERID FROM T_WF_APPROVALITEM RECEIVERITEM 
INNER JOIN T_WF_APPROVALASSIGN APPROVALASSIGN ON RECEIVERITEM.FAPPROVALASSIGNID = APPROVALASSIGN.FAPPROVALASSIGNID 
INNER JOIN T_WF_ASSIGN ASSIGN ON ASSIGN.FASSIGNID = APPROVALASSIGN.FASSIGNID AND ASSIGN.FSTATUS = '1' 
WHERE ASSIGN.FPROCINSTID = @FPROCINSTID AND RECEIVERITEM.FSTATUS = @FITEMSTATUS order by RECEIVERITEM.FCOMPLETEDTIME desc ";
            SqlParam[] parameters = new SqlParam[]
            {
                new SqlParam("FPROCINSTID", KDDbType.AnsiString, ctx.ProcessInstanceId),
                new SqlParam("FITEMSTATUS", KDDbType.String, "1")
            };
            // 0 is the "not found" value that the two checks below test for.
            long lastExecutorId = DBUtils.ExecuteScalar<long>(ctx.BOSContext, query, 0L, parameters);
            if (lastExecutorId == 0L)
            {
                lastExecutorId = ctx.ProcessInstance == null ? 0L : ctx.ProcessInstance.OriginatorId;
            }
            if (lastExecutorId == 0L)
            {
                lastExecutorId = ctx.BOSContext.UserId;
            }
            return lastExecutorId;
        }

        /// <summary>
        /// Submits a single document. It rejects documents that already have an unfinished process,
        /// then asks the template service how to submit. An ExistsMultiInstance result goes through
        /// the workflow ListSubmit path. SubmitUseTemplate and SubmitDirect go through the plain
        /// submit service, optionally followed by an audit. Any other result returns without
        /// action.
        /// </summary>
        private void SubmitOne(ActionEventContext ctx, Context ctxBos, string formId, string objectId, BusinessInfo bizInfo, bool submitAndAudit, string auditOperation, int? postId)
        {
            // Blank keys are skipped silently, without a log entry.
            if (string.IsNullOrWhiteSpace(objectId))
            {
                return;
            }
            IProcInstService service = ServiceFactory.GetService<IProcInstService>(ctxBos);
            // A document that already has an unfinished process instance is logged and raises an
            // exception, which also stops the rest of the batch in Execute.
            if (service.CheckUnCompletePrcInstExsit(ctxBos, formId, objectId))
            {
                string message = ResManager.LoadKDString("该单据已经启用了流程，不允许重复提交！", "002534030016939", SubSystemType.WF);
                this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, message);
                throw new WorkflowException(message);
            }
            IWorkflowTemplateService templateService = ServiceFactory.GetService<IWorkflowTemplateService>(ctxBos);
            OperateOption option = OperateOption.Create();
            // Elements not set up through InitDefault may have no CheckPermission argument. A
            // constant argument is created here and kept on the instance.
            if (CheckPermission == null)
            {
                CheckPermission = new InArgument<bool>
                {
                    Expression = new ConstExpression(null)
                };
            }
            // The flag reaches the template lookup as the option variable
            // "AutoSubmitValidatePermission".
            option.SetVariableValue("AutoSubmitValidatePermission", CheckPermission.GetValue(ctx));
            List<FindPrcResult> findPrcResults = templateService.GetPrcListByFormID(formId, new string[]
            {
                objectId
            }, ctxBos, option);
            // An empty lookup throws directly, without writing a workflow log entry, unlike the
            // other failures below.
            if (ListUtils.IsEmpty(findPrcResults))
            {
                throw new WorkflowException(ResManager.LoadKDString("找不到流程模板！", "002529000010618", SubSystemType.SMC));
            }
            // Only the first result is read, because a single key was passed to the lookup.
            FindPrcResult findPrcResult = findPrcResults[0];
            string statusMessage = string.Empty;
            // NoProcess, NoSubmitPermissions and NoVersions are each logged as errors and thrown.
            // The exception text is the full formatted line returned by WriteWfLog.
            if (findPrcResult.Result == Models.EnumStatus.TemplateResultType.NoProcess)
            {
                string message = ResManager.LoadKDString("没有符合条件的流程。", "002012030003565", SubSystemType.SMC);
                message = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, message);
                throw new WorkflowException(message);
            }
            if (findPrcResult.Result == Models.EnumStatus.TemplateResultType.NoSubmitPermissions)
            {
                string message = ResManager.LoadKDString("没有流程发起权限或者提交权限", "002529000009059", SubSystemType.SMC);
                message = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, message);
                throw new WorkflowException(message);
            }
            if (findPrcResult.Result == Models.EnumStatus.TemplateResultType.NoVersions)
            {
                string message = ResManager.LoadKDString("找不到符合条件的流程版本", "002529000009061", SubSystemType.SMC);
                message = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, message);
                throw new WorkflowException(message);
            }
            // The workflow route continues only when ProcessIdList holds at most one process; with
            // several, the error message asks for a manual submit and process choice.
            if (findPrcResult.Result == Models.EnumStatus.TemplateResultType.ExistsMultiInstance)
            {
                if (findPrcResult.ProcessIdList.Count > 1)
                {
                    string message = ResManager.LoadKDString("匹配到多个流程，无法自动启动流程，请手动提交单据并选择需要启动的流程！", "002534030016942", SubSystemType.WF);
                    string msg = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, message);
                    throw new WorkflowException(msg);
                }
                IBOSWorkflowService workflowService = ServiceFactory.GetService<IBOSWorkflowService>(ctxBos);
                // Submits into the workflow with the position chosen in Execute and the full
                // lookup results.
                IOperationResult operationResult = workflowService.ListSubmit(ctxBos, bizInfo, postId, new object[]
                {
                    objectId
                }, findPrcResults, null);
                // The status is read after submitting, so the log shows the state the document
                // ended in, whether the submit failed or succeeded.
                statusMessage = this.GetOperationStatusMessage(ctxBos, bizInfo, objectId);
                if (operationResult == null || !operationResult.IsSuccess)
                {
                    string operationResultLogInfo = ResManager.LoadKDString("工作流提交失败：", "002529000010354", SubSystemType.SMC) + base.GetOperationResultLogInfo(operationResult, ";", true, true, true);
                    // Produces "<failure prefix><result details>。<status sentence>"; the status
                    // sentence is empty when GetOperationStatusMessage found nothing.
                    statusMessage = string.Format("{0}。{1}", operationResultLogInfo, statusMessage);
                    string msg = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, statusMessage);
                    throw new WorkflowException(msg);
                }
                statusMessage = ResManager.LoadKDString("工作流提交成功。", "002529000028648", SubSystemType.SMC) + statusMessage;
                this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Info, statusMessage);
                return;
            }
            else
            {
                // Any result other than SubmitUseTemplate or SubmitDirect returns here, without
                // submitting or logging.
                if (findPrcResult.Result != Models.EnumStatus.TemplateResultType.SubmitUseTemplate && findPrcResult.Result != Models.EnumStatus.TemplateResultType.SubmitDirect)
                {
                    return;
                }
                Form form = bizInfo.GetForm();
                // The template permission check runs only when the flag evaluates to true.
                // ValidateTemplatePermission accepts both the Submit and the SubmitWithAudit
                // result.
                if (CheckPermission != null && CheckPermission.GetValue(ctx) && !this.ValidateTemplatePermission(ctx, ctxBos, formId, objectId))
                {
                    string message = string.Format(ResManager.LoadKDString("您没有“{0}[{1}]”的提交权限！", "002529030037557", SubSystemType.WF), form.Name, form.Id);
                    string msg = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, message);
                    throw new WorkflowException(msg);
                }
                ISubmitService submitService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISubmitService>(ctxBos);
                // Plain submit of the single key, passing an empty string and null for the last
                // two arguments.
                IOperationResult submitResult = submitService.Submit(ctxBos, bizInfo, new object[]
                {
                    objectId
                }, "", null);
                statusMessage = this.GetOperationStatusMessage(ctxBos, bizInfo, objectId);
                if (submitResult == null || !submitResult.IsSuccess)
                {
                    string submitResultLogInfo = base.GetOperationResultLogInfo(submitResult, ";", true, true, true);
                    statusMessage = string.Format("{0}。{1}", submitResultLogInfo, statusMessage);
                    string msg = this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Error, statusMessage);
                    throw new WorkflowException(msg);
                }
                // A successful submit is logged even when an audit follows, so submit-and-audit
                // leaves two log entries.
                this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Info, statusMessage);
                if (submitAndAudit)
                {
                    // The audit runs only if the function-permission check passes for this
                    // specific document, identified by pkId.
                    IPermissionService permissionService = ServiceHelper.GetService<IPermissionService>();
                    BusinessObject business = new BusinessObject
                    {
                        Id = form.Id,
                        pkId = objectId,
                        SubSystemId = form.SubsysId,
                        PermissionControl = form.SupportPermissionControl
                    };
                    PermissionAuthResult permissionAuthResult = permissionService.FuncPermissionAuth(ctxBos, business, "47afe3d45bc84016b416a1206e121d45");
                    if (permissionAuthResult != null && permissionAuthResult.Passed)
                    {
                        List<KeyValuePair<object, object>> items = new List<KeyValuePair<object, object>>
                        {
                            new KeyValuePair<object, object>(objectId, "")
                        };
                        List<object> statusList = new List<object>
                        {
                            "1",
                            ""
                        };
                        // Warnings, confirmation prompts and interaction are all suppressed, so
                        // the audit can complete inside the workflow step without anyone
                        // answering.
                        OperateOption operateOption = OperateOption.Create();
                        OperateOptionUtils.SetIgnoreWarning(operateOption, true);
                        OperateOptionUtils.SetNotShowConfirmInfo(operateOption, true);
                        OperateOptionExt.SetIgnoreInteractionFlag(operateOption, true);
                        IOperationResult auditResult = ServiceHelper.GetService<ISetStatusService>().SetBillStatus(ctxBos, bizInfo, items, statusList, auditOperation, operateOption);
                        statusMessage = this.GetOperationStatusMessage(ctxBos, bizInfo, objectId);
                        // A failed audit is logged at Info level and returns normally. The submit
                        // stays in effect and Execute moves on to the next key.
                        if (auditResult == null || !auditResult.IsSuccess)
                        {
                            string auditResultLogInfo = ResManager.LoadKDString("提交后自动审核失败：", "002529000010355", SubSystemType.SMC) + base.GetOperationResultLogInfo(auditResult, ";", true, true, true);
                            statusMessage = string.Format("{0}。{1}", auditResultLogInfo, statusMessage);
                            this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Info, statusMessage);
                            return;
                        }
                        string auditSuccessInfo = ResManager.LoadKDString("提交后自动审核成功。", "002529000008651", SubSystemType.SMC);
                        auditSuccessInfo = string.Format("{0}{1}", auditSuccessInfo, statusMessage);
                        this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Info, auditSuccessInfo);
                        return;
                    }
                    else
                    {
                        // A missing audit right does not throw. The message is kept in _lstMessage
                        // for GetExecuteLog and also written to the log, together with the
                        // document's status.
                        string message = string.Format(ResManager.LoadKDString("您没有“{0}[{1}]”的审核权限，无法自动审核！", "002529030032380", SubSystemType.SMC), form.Name, form.Id);
                        this._lstMessage.Add(message);
                        statusMessage = this.GetOperationStatusMessage(ctxBos, bizInfo, objectId);
                        message = string.Format("{0}{1}", message, statusMessage);
                        this.WriteWfLog(ctx, ctxBos, bizInfo, LogType.Info, message);
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Wraps msg in a sentence naming the result and the form as "Name(Id)", writes it under
        /// the current process and activity instance ids, and returns it. Callers use the returned
        /// text as the exception message.
        /// </summary>
        private string WriteWfLog(ActionEventContext ctx, Context ctxBos, BusinessInfo bizInfo, LogType logType, string msg)
        {
            Form form = bizInfo.GetForm();
            // Only LogType.Error selects the failure word; every other log type selects the
            // success word.
            string resultText = (logType == LogType.Error) ? ResManager.LoadKDString("失败", "002529030049180", SubSystemType.SMC) : ResManager.LoadKDString("成功", "002529030049181", SubSystemType.SMC);
            string document = string.Format("{0}({1})", form.Name, form.Id);
            // With an empty or blank msg the sentence closes with "。" right after the form.
            // Otherwise "，" joins the form to msg.
            string separator = ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg) ? "。" : "，";
            msg = string.Format(ResManager.LoadKDString("自动单据提交执行{0}，单据为{1}{2}{3}", "002529030049183", SubSystemType.SMC), new object[]
            {
                resultText,
                document,
                separator,
                msg
            });
            Tuple<string, string, string> tupleParam = Tuple.Create<string, string, string>(ctx.ProcessInstanceId, ctx.ActivityInstanceId, "");
            ParamterHelper.WriteWfLog(ctxBos, msg, tupleParam, WorkflowModule.AutoSubmitAction, logType);
            return msg;
        }

        /// <summary>
        /// Returns true only when the first permission result is Submit or SubmitWithAudit; an
        /// empty result gives false. It checks the same permission item that Execute uses.
        /// </summary>
        private bool ValidateTemplatePermission(ActionEventContext ctx, Context ctxBos, string formId, object objectId)
        {
            IWorkflowSubmitService service = ServiceFactory.GetService<IWorkflowSubmitService>(ctxBos);
            PermissionResult[] permissionResults = service.ValidatePermission(ctxBos, formId, new object[]
            {
                objectId
            }, "dd4d4cb1f143409da5777ec417cff26b");
            return !ListUtils.IsEmpty(permissionResults) && (permissionResults[0].ResultType == PermissionResultType.Submit || permissionResults[0].ResultType == PermissionResultType.SubmitWithAudit);
        }

        /// <summary>
        /// Builds the "bill number and status after the operation" sentence for one key. It needs
        /// an entry for the key holding exactly two values. A blank bill number is replaced by the
        /// key: for key "100" and values {"", "S"}, the sentence shows 100 and S. Any other shape
        /// yields "".
        /// </summary>
        private string GetOperationStatusMessage(Context ctxBos, BusinessInfo bizInfo, string objectId)
        {
            string result = "";
            BillDataService billDataService = new BillDataService();
            Dictionary<string, string[]> billNoAndStatusDisplayByPKVaules = billDataService.GetBillNoAndStatusDisplayByPKVaules(ctxBos, bizInfo, new string[]
            {
                objectId
            });
            if (billNoAndStatusDisplayByPKVaules != null && billNoAndStatusDisplayByPKVaules.ContainsKey(objectId) && billNoAndStatusDisplayByPKVaules[objectId] != null && billNoAndStatusDisplayByPKVaules[objectId].Length == 2)
            {
                result = string.Format(ResManager.LoadKDString("单据编码：{0}，执行操作后单据状态：{1}。", "002529000009557", SubSystemType.SMC), string.IsNullOrWhiteSpace(billNoAndStatusDisplayByPKVaules[objectId][0]) ? objectId : billNoAndStatusDisplayByPKVaules[objectId][0], billNoAndStatusDisplayByPKVaules[objectId][1]);
            }
            return result;
        }
        /// <summary>
        /// 获取执行日志
        /// </summary>
        /// <returns></returns>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            //单据编码值
            string formId = this.FormID.GetValue(ctx);

            //单据内码
            string keyValue = this.KeyValue.GetValue(ctx);

            // The completion time comes from the system time service for the context, not from the
            // local clock.
            ITimeService service = Kingdee.BOS.Contracts.ServiceFactory.GetService<ITimeService>(ctx.BOSContext);
            DateTime now = service.GetSystemDateTime(ctx.BOSContext);

            JSONObject json = new JSONObject();
            json.Add(ResManager.LoadKDString("提交单据", "002534030016945", SubSystemType.WF), formId);
            json.Add(ResManager.LoadKDString("提交单据内码", "002534030016948", SubSystemType.WF), keyValue);
            json.Add(ResManager.LoadKDString("完成时间", "002534030016852", SubSystemType.WF), now);
            // The error entry is added only when SubmitOne collected audit-right warnings.
            if (!ListUtils.IsEmpty(_lstMessage))
            {
                string errorKey = ResManager.LoadKDString("错误提示", "002529030032381", SubSystemType.SMC);
                json.Add(errorKey, string.Join(";", _lstMessage));
            }

            return json;
        }

        #endregion 辅助方法

        #region 验证设置

        /// <summary>
        /// 验证创建的元素实例的有效性。
        /// </summary>
        /// <param name="stream">用于存储验证信息的流对象。</param>
        public override void Validate(ValidationStream stream)
        {
            // Base checks run first. Each argument that is missing, or that has no variable behind
            // it according to GetVariable, adds its own message to the stream.
            base.Validate(stream);
            if (KeyValue == null || WorkflowElementExtend.GetVariable(this.KeyValue, null) == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据提交", "002534030016954", SubSystemType.WF), ResManager.LoadKDString("单据提交动作的“单据变量”不能为空!", "002534030016957", SubSystemType.WF));
            }
            if (FormID == null || WorkflowElementExtend.GetVariable(this.FormID, null) == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据提交", "002534030016954", SubSystemType.WF), ResManager.LoadKDString("单据提交动作的“单据编码变量”不能为空!", "002534030016963", SubSystemType.WF));
            }
        }

        #endregion 验证设置

        #region 构造函数

        /// <summary>
        /// 指定初始化默认值。
        /// </summary>
        public override void InitDefault()
        {
            // Base defaults are set first, and the three arguments then replace whatever the base
            // put in place.
            base.InitDefault();
            // By default the step reads the target form and key from the process variables
            // TargetFormId and TargetKeyValue, which the auto convert step writes.
            this.FormID = new InArgument<string>
            {
                Expression = new VariableExpression(VariableScope.Process, "TargetFormId")
            };
            this.KeyValue = new InArgument<string>
            {
                Expression = new VariableExpression(VariableScope.Process, "TargetKeyValue")
            };
            // Same constant argument that SubmitOne creates when CheckPermission is missing.
            this.CheckPermission = new InArgument<bool>
            {
                Expression = new ConstExpression(null)
            };
        }

        #endregion 构造函数

        // 新增候选人岗位：
        private int? GetPostId(ActionEventContext actionCtx, Context ctxBos, BusinessInfo bInfo, string[] ids)
        {
            // Picks the position passed to ListSubmit. It first tries to find a single org for the
            // documents, then uses the user's positions in that org or across all orgs. StationID
            // wins when it is among those positions; otherwise the first post from the participant
            // service is used, and failing that the first position in the list. It returns null
            // when the user has no positions.
            IBaseDataService service = Kingdee.BOS.Contracts.ServiceFactory.GetService<IBaseDataService>(ctxBos);
            // When position data uses the global policy, orgId stays 0 and no org lookup is done.
            string baseDataPolicyType = service.GetBaseDataPolicyType(ctxBos, "HR_ORG_HRPOST");
            long orgId = 0L;
            if (baseDataPolicyType != BOSEnums.Enu_BaseDataPolicyType.Global.ToString("D"))
            {
                Form form = bInfo.GetForm();
                Field orgField = null;
                // Forms of element type 100 use the main org field. Type 400 uses the field named
                // by UseOrgFieldKey when that key is set. Other types leave no org field, and
                // orgId stays 0.
                if (form.ElementType == 100)
                {
                    orgField = bInfo.MainOrgField;
                }
                else if (form.ElementType == 400 && !string.IsNullOrWhiteSpace(form.UseOrgFieldKey))
                {
                    orgField = bInfo.GetField(form.UseOrgFieldKey);
                }
                if (orgField != null)
                {
                    // Queries the org field value of every key in the batch in one call.
                    QueryBuilderParemeter queryBuilderParemeter = QueryUtil.BuilderQueryParam(form.PkFieldName, ids.ToList<string>(), new List<string>
                    {
                        orgField.Key
                    });
                    queryBuilderParemeter.FormId = form.Id;
                    IQueryService queryService = Kingdee.BOS.Contracts.ServiceFactory.GetService<IQueryService>(ctxBos);
                    DynamicObjectCollection orgRows = queryService.GetDynamicObjectCollection(ctxBos, queryBuilderParemeter, null);
                    IEnumerable<IGrouping<object,DynamicObject>> rowsByOrg = from x in orgRows 
                                                                             group x by x[orgField.Key];
                    // With several orgs (or none), orgId stays 0 and positions are taken across all
                    // orgs.
                    if (rowsByOrg.Count<IGrouping<object, DynamicObject>>() == 1)
                    {
                        // A non-numeric org value converts to 0, which has the same effect as
                        // having no org.
                        orgId = ObjectUtils.Object2Int64(rowsByOrg.First<IGrouping<object, DynamicObject>>().Key, 0L);
                    }
                }
            }
            int? result = null;
            IEnumerable<int> postIds = null;
            // With a known org, only the user's positions in that org are taken, keyed by position
            // id.
            if (orgId != 0L)
            {
                postIds = from x in ServiceProvider.Participant.GetUserPostListByOrg(ctxBos, ctxBos.UserId, orgId)
                          select x.Key;
            }
            // Falls back to all of the user's positions when no org was found or the user has none
            // in that org.
            if (postIds == null || postIds.Count<int>() == 0)
            {
                postIds = ServiceProvider.Participant.GetPostsByUserId(ctxBos, ctxBos.UserId);
            }
            if (postIds.Count<int>() > 0)
            {
                // -1 stands for "no StationID". For example, with positions {3, 5}, a StationID of
                // 5 returns 5, while 7 or -1 goes to the first-post lookup.
                int stationId = -1;
                if (this.StationID != null)
                {
                    stationId = this.StationID.GetValue(actionCtx);
                }
                if (postIds.Contains(stationId))
                {
                    result = stationId;
                }
                else
                {
                    IWorkflowParticipantService workflowParticipantService = ServiceFactory.GetWorkflowParticipantService(ctxBos);
                    List<KeyValuePair<int, string>> firstPosts;
                    // The first-post lookup is limited to the org when one was found, matching how
                    // postIds was built.
                    if (orgId != 0L)
                    {
                        firstPosts = workflowParticipantService.GetFirstPost(ctxBos, ctxBos.UserId, orgId).ToList<KeyValuePair<int, string>>();
                    }
                    else
                    {
                        firstPosts = workflowParticipantService.GetFirstPost(ctxBos, ctxBos.UserId).ToList<KeyValuePair<int, string>>();
                    }
                    if (firstPosts.Count > 0)
                    {
                        result = firstPosts[0].Key;
                    }
                    else
                    {
                        // The first position in the list is the last fallback, used when the
                        // participant service reports no first post.
                        result = postIds.First<int>();
                    }
                }
            }
            // A null result means no position, and ListSubmit receives it unchanged.
            return result;
        }
    }
}
