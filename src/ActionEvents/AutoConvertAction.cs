/*
 * Automatically pushes one source document into a target document when a workflow reaches this
 * action, saves the result, and publishes the new target ids and target form id to the process.
 * Execute picks the user to act as, then loads the target metadata. DoPush builds push arguments
 * through BuildPushArgs, which checks the configuration, picks a convert rule and resolves a
 * target bill type and main organization. It then calls the convert service, saves the targets
 * with retries on network-control conflicts, optionally drafts entities that failed to save, and
 * throws WorkflowException with a combined message on failure. Validate, InitDefault and
 * ImportValidate handle design-time configuration, and GetExecuteLog builds a log record from the
 * arguments after the action has run.
 */
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Transactions;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 自动单据转换动作
    /// </summary>
    [Serializable, DataEntityType]
    [ActionEventType(ActionEventType.Workflow, false)]
    [PropertyForm("WF_D_ConvertActionConfig")]
    public class AutoConvertAction : ActionEvent
    {
        /// <summary>
        /// 源单类型
        /// </summary>
        [ComplexProperty]
        public InArgument<string> SourceFormID { get; set; }

        /// <summary>
        /// 目标单
        /// </summary>
        [ComplexProperty]
        public InArgument<string> TargetFormID { get; set; }

        /// <summary>
        /// 转换规则
        /// </summary>
        [ComplexProperty]
        public InArgument<string> ConvertRoleKey { get; set; }

        /// <summary>
        /// 源单单据ID
        /// </summary>
        [ComplexProperty]
        public InArgument<string> SourceKeyValue { get; set; }

        /// <summary>
        /// 源单标识
        /// </summary>
        [ComplexProperty]
        public InArgument<string> RealSourceFormID { get; set; }

        /// <summary>
        /// 保存失败时暂存
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsDraftWhenSaveFailed { get; set; }


        #region 输出数据
        /// <summary>
        /// 目标单的结果主键
        /// </summary>
        [ComplexProperty]
        public OutArgument<string> TargetKeyValue { get; set; }

        /// <summary>
        /// 目标单据类型ID
        /// </summary>
        [ComplexProperty]
        public OutArgument<string> OutTargetFormID { get; set; }
        #endregion

        /// <summary>
        /// 事项赋值
        /// </summary>
        /// <param name="consultElement"></param>
        public override void Assign(WorkflowElement consultElement)
        {
            // consultElement must be an AutoConvertAction, because the cast result is dereferenced
            // right away without a null check.
            AutoConvertAction consultAction = consultElement as AutoConvertAction;
            this.DisplayName = consultAction.DisplayName;
            this.Description = consultAction.Description;
            this.SourceFormID = consultAction.SourceFormID;
            this.RealSourceFormID = consultAction.RealSourceFormID;
            this.SourceKeyValue = consultAction.SourceKeyValue;
            this.TargetFormID = consultAction.TargetFormID;
            this.TargetKeyValue = consultAction.TargetKeyValue;
            this.OutTargetFormID = consultAction.OutTargetFormID;
            this.ConvertRoleKey = consultAction.ConvertRoleKey;
            this.IsDraftWhenSaveFailed = consultAction.IsDraftWhenSaveFailed;
            // The base members are copied after this type's own arguments, so base assignment runs
            // last.
            base.Assign(consultElement);
        }

        /// <summary>
        /// 事项显示名称
        /// </summary>
        protected override void InitDisplayName()
        {
            // The name is resolved through the multilingual resource for the context's language,
            // and the literal is the text used with that resource id.
            this.DisplayName = MultiLangUtil.LoadUseLanguageValue(this.BOSContext, "自动下推", "002534000001830", SubSystemType.WF);
        }

        /// <summary>
        /// 执行自动下推
        /// </summary>
        /// <param name="ctx"></param>
        protected override void Execute(ActionEventContext ctx)
        {
            // ctxBos starts as the engine's own context and is replaced only by a clone, so
            // ctx.BOSContext itself is never given another UserId.
            Context ctxBos = ctx.BOSContext;
            //源单最后一次执行人ID
            var executorId = GetLastExecutorId(ctx);
            //最后一次执行人非自动下推事项创建人ID，则克隆ctxBos为lastExecutor
            if (executorId != ctxBos.UserId && executorId > 0)
            {
                // The clone keeps the session, client and caller values of the original context
                // but carries the last approver's UserId, so the push (with ValidatePermission on)
                // and the save run as that user. When GetLastCompletedExecutorId falls back to the
                // current user, the ids are equal and no clone is made.
                ctxBos = CloneContext(ctxBos);
                ctxBos.UserId = executorId;
            }
            // TransactionScopeOption.Suppress runs the metadata load, push and save without the
            // ambient transaction, so their database work is not enlisted in any transaction the
            // caller holds.
            using (KDTransactionScope transacionScope = new KDTransactionScope(TransactionScopeOption.Suppress))
            {
                //加载目标单数据
                BusinessInfo billMetaInfo = this.LoadTargetBusinessInfo(ctx, ctxBos);

                //获取目标单据内码
                string targetBillId = string.Empty;

                //执行下推
                DoPush(ctx, ctxBos, billMetaInfo, ref targetBillId);

                // targetBillId holds the comma-joined ids of every saved target. For example, if a
                // push produces two targets saved as 1001 and 1002, the value is "1001,1002".
                TargetKeyValue.SetValue(ctx, targetBillId);
                OutTargetFormID.SetValue(ctx, billMetaInfo.GetForm().Id);
                // The target form's display name is stored in the process variable TargetFormName
                // with TrySetValue, so later steps can read it.
                ctx.ProcessInstance.VariableInstances.TrySetValue("TargetFormName", billMetaInfo.GetForm().Name.ToString());
                // Complete is reached only when DoPush returned without throwing; any exception
                // leaves the scope without completing it.
                transacionScope.Complete();
            }

            // When the configuration flag is on, the activity is put to sleep and then handed to
            // an asynchronous wakeup, instead of continuing directly after Execute returns. Sleep
            // is called before WakeupAsync.
            if (KDConfiguration.Current.WorkflowAutoActionWakeupAsync)
            {
                ctx.Sleep();
                ctx.WakeupAsync();
            }
        }

        /// <summary>
        /// 克隆上下文
        /// </summary>
        /// <param name="sourceContext"></param>
        /// <returns></returns>
        private static Context CloneContext(Context sourceContext)
        {
            // A null source gives a null result, and a copy that is not a Context also gives null.
            if (sourceContext == null)
            {
                return null;
            }
            Context result = null;
            // After the general copy, the listed login, client, transaction and caller properties
            // are assigned explicitly from the source, so the clone carries these values whatever
            // CreateCopy includes.
            result = ObjectUtils.CreateCopy(sourceContext) as Context;
            if (result == null)
            {
                return null;
            }
            result.ClientInfo = sourceContext.ClientInfo;
            result.CharacterSet = sourceContext.CharacterSet;
            result.IsStartTimeZoneTransfer = sourceContext.IsStartTimeZoneTransfer;
            result.LoginName = sourceContext.LoginName;
            result.EntryRole = sourceContext.EntryRole;
            result.Salt = sourceContext.Salt;
            result.UserPhone = sourceContext.UserPhone;
            result.UserEmail = sourceContext.UserEmail;
            result.UserAuthenticationMethod = sourceContext.UserAuthenticationMethod;
            result.UserLoginType = sourceContext.UserLoginType;
            result.UserX509Certificate = sourceContext.UserX509Certificate;
            result.TransIsolationLevel = sourceContext.TransIsolationLevel;
            result.ConsolePageId = sourceContext.ConsolePageId;
            result.CurrentServerName = sourceContext.CurrentServerName;
            result.ModuleName = sourceContext.ModuleName;
            result.CallerName = sourceContext.CallerName;
            result.CallStack = sourceContext.CallStack;
            result.KDPassportId = sourceContext.KDPassportId;
            result.GateWayIp = sourceContext.GateWayIp;
            result.CreateContextGuid = sourceContext.CreateContextGuid;
            result.NetCtrlMonitorIDForDataCenterM = sourceContext.NetCtrlMonitorIDForDataCenterM;
            return result;
        }

        /// <summary>
        /// 获取源单最后一次执行人ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private long GetLastExecutorId(ActionEventContext ctx)
        {
            // This method only delegates; the fallback order lives in GetLastCompletedExecutorId.
            return GetLastCompletedExecutorId(ctx);
        }

        /// <summary>
        /// 获取当前流程实例最近完成审批的审批人，无则取流程发起人，再无则取当前用户
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private long GetLastCompletedExecutorId(ActionEventContext ctx)
        {
            // The query keeps only assignments with status '1' of this process instance and
            // approval items with status '1'. It orders those items by completion time, newest
            // first, and returns the receiver of the first one, which is the most recent completed
            // approver.
            string sql = @"SELECT top 1 RECEIVERITEM.FRECEIVERID FROM T_WF_APPROVALITEM RECEIVERITEM 
INNER JOIN T_WF_APPROVALASSIGN APPROVALASSIGN ON RECEIVERITEM.FAPPROVALASSIGNID = APPROVALASSIGN.FAPPROVALASSIGNID 
INNER JOIN T_WF_ASSIGN ASSIGN ON ASSIGN.FASSIGNID = APPROVALASSIGN.FASSIGNID AND ASSIGN.FSTATUS = '1' 
WHERE ASSIGN.FPROCINSTID = @FPROCINSTID AND RECEIVERITEM.FSTATUS = @FITEMSTATUS order by RECEIVERITEM.FCOMPLETEDTIME desc ";

            SqlParam[] sqlParams = new SqlParam[] {
                new SqlParam("FPROCINSTID", KDDbType.AnsiString, ctx.ProcessInstanceId),
                new SqlParam("FITEMSTATUS", KDDbType.String, "1")
            };
            // ExecuteScalar is given 0 as its default, so when no matching row exists the result
            // is 0, and that triggers the fallbacks below.
            var executor = DBUtils.ExecuteScalar<long>(ctx.BOSContext, sql, 0, sqlParams);
            if (executor == 0)
            {
                // The second choice is the process originator; a null ProcessInstance yields 0
                // through the null-conditional operator, so the next fallback applies.
                executor = ctx.ProcessInstance?.OriginatorId ?? 0;
            }
            if (executor == 0)
            {
                // The last fallback is the current user. For example, with no completed approvals
                // and originator 0, the result equals ctx.BOSContext.UserId, and Execute keeps the
                // original context.
                executor = ctx.BOSContext.UserId;
            }
            return executor;
        }

        /// <summary>
        /// 执行单据自动下推
        /// </summary>
        /// <param name="ctx">环境上下文</param>
        /// <param name="ctxBos">BOS服务上下文</param>
        /// <param name="targetInfo">目标单据元数据信息</param>
        /// <param name="targetBillId">目标单据ID</param>
        private void DoPush(ActionEventContext ctx, Context ctxBos, BusinessInfo targetInfo, ref string targetBillId)
        {
            // This localized prefix is put in front of every message thrown from DoPush, so each
            // failure reads as an auto-push failure followed by its detail.
            string pushErrMessage = ResManager.LoadKDString("自动下推失败！\n\r", "002529030033878", SubSystemType.BOS);
            string errorMessage = string.Empty;
            // 加载自动下推业务参数
            var args = BuildPushArgs(ctx, ctxBos, targetInfo, ref errorMessage);
            // Every path in BuildPushArgs that returns null also assigns errorMessage, so a null
            // args ends here with that message.
            if (args == null && !string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new WorkflowException(pushErrMessage + errorMessage);
            }

            // 执行转换下推
            ConvertOperationResult pushResult = null;
            // 下推选项
            OperateOption pushOption = OperateOption.Create();
            // The push checks the acting user's permissions, selects the source by bill id, and is
            // tagged with the WFAutoConvert conversion type.
            pushOption.SetVariableValue("ValidatePermission", true);
            pushOption.SetVariableValue("SelectByBillId", true);
            pushOption.SetVariableValue("ConvertType", "WFAutoConvert");

            var convertService = ServiceFactory.GetService<IConvertService>(ctxBos);
            pushResult = convertService.Push(ctxBos, args, pushOption, true);

            // Only the DynamicObject of each converted target is kept, because the save and draft
            // services below take plain data entities.
            DynamicObject[] targetObjs = pushResult.TargetDataEntities.Select(p => p.DataEntity).ToArray();

            // Push validation errors are reported only when no target was produced; the messages
            // are joined with ";\r\n". When there are zero targets and no validation errors, the
            // code continues and saves an empty array.
            if (targetObjs.Length <= 0)
            {
                if (pushResult.ValidationErrors != null && pushResult.ValidationErrors.Count > 0)
                {
                    errorMessage = string.Join(";\r\n", pushResult.ValidationErrors.Select(t => t.Message));
                    throw new WorkflowException(pushErrMessage + errorMessage);
                }
            }

            // 保存目标数据
            List<ConvertAttachmentResultInfo> attachmentResults = null;
            //获取附件ID和新建的附件ID的关系
            pushOption.TryGetVariableValue<List<ConvertAttachmentResultInfo>>("ConvertAttachmentResults", out attachmentResults);
            // 批量保存（忽略警告性错误）
            OperateOption saveOption = OperateOption.Create();
            // Warnings are ignored and interaction is suppressed, so the save does not stop to ask
            // for confirmations that need a user.
            OperateOptionUtils.SetIgnoreWarning(saveOption, true);
            saveOption.SetIgnoreInteractionFlag(true);

            //标记为自动转换
            saveOption.SetVariableValue("ConvertType", "AutoPush");
            // The attachment mapping that the push left in pushOption is forwarded to the save
            // options only when it has entries.
            if (!ListUtils.IsEmpty(attachmentResults))
            {
                saveOption.SetVariableValue("ConvertAttachmentResults", attachmentResults);
            }

            var saveService = ServiceFactory.GetService<ISaveService>(ctxBos);
            IOperationResult saveResult = null;
            // Each attempt works on a fresh copy of the save options, and saveOption takes that
            // copy only when Save returns normally. This means the options later passed to
            // DraftData come from the attempt that finished.
            OperateOption tempoption = saveOption.Copy();
            // Save is tried up to three times. Only KDNetCtrlConflictException causes a retry,
            // with a two-second pause before each retry; any other exception leaves DoPush at
            // once.
            try
            {
                saveResult = saveService.Save(ctxBos, targetInfo, targetObjs, tempoption);
                saveOption = tempoption;
            }
            catch (KDNetCtrlConflictException ex)
            {
                // The Save2 and Save3 log tags mark which retry follows the logged conflict.
                LoggerWithContext.Error(ctxBos, "AutoConvertAction.DoPush.Save2", ex.Message, ex);
                Thread.Sleep(2000);
                tempoption = saveOption.Copy();
                try
                {
                    saveResult = saveService.Save(ctxBos, targetInfo, targetObjs, tempoption);
                    saveOption = tempoption;
                }
                catch (KDNetCtrlConflictException exp)
                {
                    LoggerWithContext.Error(ctxBos, "AutoConvertAction.DoPush.Save3", exp.Message, exp);
                    Thread.Sleep(2000);
                    // The third attempt passes saveOption itself and catches nothing, so a third
                    // conflict propagates out of Execute and the transaction scope is not
                    // completed.
                    saveResult = saveService.Save(ctxBos, targetInfo, targetObjs, saveOption);
                }
            }

            // An unset IsDraftWhenSaveFailed argument means no drafting. DraftData also runs after
            // a successful save, but it returns at once when every target id appears among the
            // saved entities.
            if (this.IsDraftWhenSaveFailed != null && this.IsDraftWhenSaveFailed.GetValue(ctx))
            {
                // DraftData can rewrite IsSuccess, ValidationErrors, OperateResult and
                // SuccessDataEnity on saveResult, so the checks below see the merged
                // save-and-draft outcome. For example, with two targets where one saves and the
                // other drafts successfully, IsSuccess becomes true and both ids end up in
                // targetBillId.
                this.DraftData(ctxBos, saveResult, targetInfo, targetObjs.ToList(), saveOption.Copy());
            }

            if (!saveResult.IsSuccess)
            {
                saveResult.MergeValidateErrors();
                // With no per-entity results to report, a generic save-failed message is used,
                // followed by the interaction's simple message if there is one.
                if (saveResult.OperateResult == null || saveResult.OperateResult.Count == 0)
                {
                    errorMessage = ResManager.LoadKDString("目标单据保存不成功！", "002002030024472", SubSystemType.BOS);
                    errorMessage = AddSimpleMessageToError(saveResult, errorMessage);
                    WriteWfLog(ctx, ctxBos, LogType.Error, errorMessage);
                    throw new WorkflowException(pushErrMessage + errorMessage);
                }
                else
                {
                    // Per-entity messages are joined with ";\r\n". The simple message then gets a
                    // line break in front only when this joined text is not blank, so an empty
                    // join does not start with a break.
                    errorMessage = string.Join(";\r\n", saveResult.OperateResult.Select(t => t.Message));
                    //若有简要消息，在后面拼接简要消息的内容
                    errorMessage = AddSimpleMessageToError(
                        saveResult,
                        errorMessage,
                        !ObjectUtils.IsNullOrEmptyOrWhiteSpace(errorMessage));
                    errorMessage = ResManager.LoadKDString("目标单据保存校验不通过：\n\r", "002002030024473", SubSystemType.BOS) + errorMessage;
                    // "\n\r" is stripped only from the workflow log copy; the thrown message keeps
                    // its line breaks.
                    WriteWfLog(ctx, ctxBos, LogType.Error, errorMessage.Replace("\n\r", ""));
                    throw new WorkflowException(pushErrMessage + errorMessage);
                }
            }
            else
            {
                // A success is logged with an empty detail, which WriteWfLog turns into the
                // success title ending with a full stop.
                WriteWfLog(ctx, ctxBos, LogType.Normal, string.Empty);
            }
            // The first property value of each saved entity is joined with commas to form the
            // output key list; entities added from a draft are included here.
            targetBillId = string.Join(",", saveResult.SuccessDataEnity.Select(m => m[0]));
        }

        /// <summary>
        /// Writes a localized success or failure entry to the workflow log, tagged with the current
        /// process instance and activity instance.
        /// </summary>
        private void WriteWfLog(ActionEventContext ctx, Context ctxBos, LogType logType, string msg)
        {
            var title = logType == LogType.Error ?
                        ResManager.LoadKDString("失败", "002529030049180", SubSystemType.BOS) :
                        ResManager.LoadKDString("成功", "002529030049181", SubSystemType.BOS)
                        ;
            // With an empty detail, the sentence ends after the title with a full stop; otherwise
            // a comma joins the title to the detail. For example, a failure with detail X reads as
            // the fail title, a comma, then X.
            var separator = string.IsNullOrWhiteSpace(msg) ? "。" : "，";
            msg = string.Format(ResManager.LoadKDString("自动单据转换执行{0}{1}{2}", "002529030049182", SubSystemType.BOS), title, separator, msg);
            // The tag tuple ties the entry to this process instance and activity instance, and its
            // third element is left empty.
            var tags = Tuple.Create(ctx.ProcessInstanceId, ctx.ActivityInstanceId, "");

            ParamterHelper.WriteWfLog(ctxBos, msg, tags, WorkflowModule.Workflow, logType);
        }

        /// <summary>
        /// 给报错信息后面拼上简要消息的内容。
        /// </summary>
        /// <param name="saveResult">保存结果</param>
        /// <param name="errorMessage">原报错信息</param>
        /// <param name="isLine">是否要换行（排除字符为空时，才调换行）</param>
        /// <returns>拼接后的报错信息</returns>
        private static string AddSimpleMessageToError(IOperationResult saveResult, string errorMessage, bool isLine = true)
        {
            // A null message is treated as empty, so the result is never null.
            var newErrorMessage = errorMessage ?? string.Empty;

            // Without a result, an interaction context, or a non-blank simple message, the input
            // comes back unchanged.
            if (saveResult is null
                || saveResult.InteractionContext is null
                || ObjectUtils.IsNullOrEmptyOrWhiteSpace(saveResult.InteractionContext.SimpleMessage))
            {
                return newErrorMessage;
            }

            // For example, "A;B" with simple message S and isLine true becomes "A;B\n\rS"; with
            // isLine false it becomes "A;BS".
            if (isLine)
            {
                newErrorMessage += "\n\r";
            }

            newErrorMessage += saveResult.InteractionContext.SimpleMessage;

            return newErrorMessage;
        }

        /// <summary>
        /// 构建自动下推服务参数
        /// </summary>
        /// <param name="ctx">环境上下文</param>
        /// <param name="ctxBos">BOS服务上下文</param>
        /// <param name="targetInfo">目标单据元数据</param>
        /// <param name="errorMessage">错误信息</param>
        /// <returns></returns>
        private PushArgs BuildPushArgs(ActionEventContext ctx, Context ctxBos, BusinessInfo targetInfo, ref string errorMessage)
        {
            //获取对应的转换规则
            ConvertRuleElement rule;
            // When the check fails, it has already set errorMessage, and rule stays null.
            if (!CheckAutoPushParameter(ctx, ctxBos, ref errorMessage, out rule))
            {
                return null;
            }
            // 源单类型
            var sourceformId = this.SourceFormID.GetValue(ctx);
            // 源单内码
            var keyValue = this.SourceKeyValue.GetValue(ctx);

            //源单ListSelectedRow
            ListSelectedRow row = new ListSelectedRow(keyValue.ToString(), null, 0, sourceformId);

            //目标单据单据类型字段
            var targetBillTypeField = targetInfo.GetFieldList().FirstOrDefault(t => t is BillTypeField) as BillTypeField;

            //目标单据单据类型ID
            var targetBillTypeId = GetTargetBillTypeId(ctx, rule, targetBillTypeField, row, sourceformId);

            // 校验目标单据类型
            if (!CheckBillType(targetBillTypeField, targetBillTypeId))
            {
                errorMessage = ResManager.LoadKDString("受源单所选单据类型限制，不允许下推目标单！", "002013030003742", SubSystemType.BOS);
                return null;
            }

            // 获取目标单据主业务组织
            long targetOrgId = 0;
            // When the organization cannot be resolved, the specific message set by
            // TryGetTargetOrgId is replaced by this generic one.
            if (!this.TryGetTargetOrgId(ctx, ctxBos, rule, targetInfo, row, ref targetOrgId, ref errorMessage))
            {
                errorMessage = ResManager.LoadKDString("下游单据主业务组织无法确定，不允许下推目标单！", "002012030021072", SubSystemType.BOS);
                return null;
            }

            // 定义自定义参数
            Dictionary<string, object> customParams = new Dictionary<string, object>();

            // The push carries the single source row, the resolved organization and bill type, and
            // an empty custom-parameter dictionary.
            PushArgs args = new PushArgs(rule, new ListSelectedRow[] { row })
            { TargetOrgId = targetOrgId, TargetBillTypeId = targetBillTypeId, CustomParams = customParams };

            return args;
        }

        /// <summary>
        /// 加载目标单业务对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ctxBos"></param>
        /// <returns></returns>
        private BusinessInfo LoadTargetBusinessInfo(ActionEventContext ctx, Context ctxBos)
        {
            // 目标单据类型
            var targetformId = this.TargetFormID.GetValue(ctx);
            // 目标单数据
            var metaServiceTarget = ServiceHelper.GetService<IMetaDataService>();
            // The target form id must load as FormMetadata, because the cast result is
            // dereferenced on the next line without a check.
            var targetMetaData = metaServiceTarget.Load(ctxBos, targetformId, true) as FormMetadata;
            var targetBusinessInfo = targetMetaData.BusinessInfo;

            return targetBusinessInfo;
        }

        /// <summary>
        /// 检查自动下推服务参数是否齐备
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ctxBos"></param>
        /// <param name="errorMessage"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        private bool CheckAutoPushParameter(ActionEventContext ctx, Context ctxBos, ref string errorMessage, out ConvertRuleElement rule)
        {
            // rule is assigned on every path, so callers can read it even after a false return.
            rule = null;
            // 配置的源单须与本单一致
            var realSourceFormId = RealSourceFormID.GetValue(ctx);
            var configuredSourceFormId = SourceFormID.GetValue(ctx);
            // The process variable's form id must match the configured source form id, ignoring
            // case. This comparison runs before the emptiness check below, so two blank ids pass
            // here and are then rejected as unconfigured.
            if (!realSourceFormId.EqualsIgnoreCase(configuredSourceFormId))
            {
                errorMessage = ResManager.LoadKDString("自动下推服务配置的源单与本单不一致，不允许自动下推！", "002002030024477", SubSystemType.BOS);
                return false;
            }

            // 目标单据类型
            var targetformId = this.TargetFormID.GetValue(ctx);
            var ruleKey = this.ConvertRoleKey.GetValue(ctx);
            var keyValue = this.SourceKeyValue.GetValue(ctx);

            if (string.IsNullOrWhiteSpace(configuredSourceFormId))
            {
                errorMessage = ResManager.LoadKDString("自动下推服务配置不完整，上游单据未配置！", "002002030024475", SubSystemType.BOS);
                return false;
            }

            if (string.IsNullOrWhiteSpace(targetformId))
            {
                errorMessage = ResManager.LoadKDString("自动下推服务配置不完整，下游单据未配置！", "002002030024476", SubSystemType.BOS);
                return false;
            }

            // 获取转换关系
            IConvertService convertService;
            List<ConvertRuleElement> rules;

            convertService = ServiceFactory.GetService<IConvertService>(ctxBos);
            // Only rules defined between the configured source form and the target form are
            // candidates.
            rules = convertService.GetConvertRules(ctxBos, configuredSourceFormId, targetformId);

            // 未指定转换规则时，优先取默认规则，否则取第一个
            if (string.IsNullOrWhiteSpace(ruleKey))
            {
                // With no rule key configured, the rule marked default is chosen; if none is
                // marked, the first returned rule is used, and an empty list leaves rule null.
                rule = rules.FirstOrDefault(t => t.IsDefault);
                if (rule == null && rules.Count > 0)
                {
                    rule = rules[0];
                }
            }
            else
            {
                // 先按ID匹配，再按Key匹配
                rule = rules.FirstOrDefault(t => t.Id.Equals(ruleKey, StringComparison.OrdinalIgnoreCase));
                if (rule == null)
                {
                    rule = rules.FirstOrDefault(t => t.Key.Equals(ruleKey, StringComparison.OrdinalIgnoreCase));
                }
            }

            // 转换关系必须明确，否则无法下推
            if (rule == null)
            {
                errorMessage = ResManager.LoadKDString("自动下推服务，未找到可用的转换规则，无法下推！", "002002030024478", SubSystemType.BOS);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 校验单据类型
        /// </summary>
        /// <param name="billTypeField">单据类型字段</param>
        /// <param name="billTypeId">单据类型ID</param>
        /// <returns></returns>
        private bool CheckBillType(BillTypeField billTypeField, string billTypeId)
        {
            // The check fails only when the target has a bill type field with at least one bill
            // type and no id was resolved; every other case passes.
            if (billTypeField is null)
            {
                return true;
            }

            if (billTypeField.BillTypeInfo.Count == 0)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(billTypeId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取目标单据类型ID
        /// </summary>
        /// <param name="ctx">环境上下文</param>
        /// <param name="rule"></param>
        /// <param name="targetBillTypeField"></param>
        /// <param name="row"></param>
        /// <param name="sourceformId"></param>
        /// <returns></returns>
        private string GetTargetBillTypeId(ActionEventContext ctx, ConvertRuleElement rule, BillTypeField targetBillTypeField, ListSelectedRow row, string sourceformId)
        {
            var billTypeId = "";
            // An empty result from the early returns means no bill type is passed to the push.
            if (rule == null)
            {
                return billTypeId;
            }

            if (targetBillTypeField is null)
            {
                return billTypeId;
            }

            //获取单据转换规则中的单据类型对应策略
            var billTypeMapPolicy = rule.Policies.FirstOrDefault(item => item is BillTypeMapPolicyElement) as BillTypeMapPolicyElement;

            //获取源单当前选择单据类型ID
            var srcBillTypeId = GetSrcBillTypeId(ctx);

            if (billTypeMapPolicy is null)
            {
                // Without a mapping policy, every normal target bill type is a candidate and
                // nothing is excluded.
                billTypeId = GetBillTypeEnumListWithOutPolicy(targetBillTypeField, null);
            }
            else
            {
                billTypeId = GetBillTypeEnumListWithPolicy(rule, targetBillTypeField, billTypeMapPolicy, srcBillTypeId);
            }

            return billTypeId;
        }

        /// <summary>
        /// 获取不包含转换策略的单据类型枚举列表-自动下推暂不支持动态单据类型
        /// </summary>
        /// <param name="billTypeField">单据类型字段</param>
        /// <param name="cannotSelectedTypes">不可用单据类型</param>
        /// <returns>枚举列表</returns>
        private string GetBillTypeEnumListWithOutPolicy(BillTypeField billTypeField, List<string> cannotSelectedTypes)
        {
            // 不可用单据类型为空时初始化
            if (cannotSelectedTypes == null)
            {
                cannotSelectedTypes = new List<string>();
            }

            string resultBillTypeId = string.Empty;

            // 按照单据类型编码排序
            foreach (DynamicObject item in from p in billTypeField.BillTypeInfo
                                           where billTypeField.BillTypeIsNormal(p)
                                           orderby p["Number"] ascending
                                           select p)
            {
                if (item == null)
                {
                    continue;
                }

                string key = item["Id"] as string;
                if (cannotSelectedTypes.Contains(key))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(resultBillTypeId))
                {
                    resultBillTypeId = item["Id"] as string;
                }

                // 标注默认
                bool isDefault = Convert.ToBoolean(item["IsDefault"]);

                if (isDefault)
                {
                    resultBillTypeId = item["Id"] as string;
                    break;
                }
            }

            return resultBillTypeId;
        }

        /// <summary>
        /// Resolves the target bill type allowed by the rule's mapping policy for the source bill
        /// type, using the same rule of first candidate with the first default winning as the
        /// method without a policy.
        /// </summary>
        private string GetBillTypeEnumListWithPolicy(ConvertRuleElement rule, BillTypeField targetBillTypeField, BillTypeMapPolicyElement billTypeMapPolicy, string srcBillTypeId)
        {
            //1. 单据类型控制策略处理
            var resultBillTypeId = string.Empty;

            //可用的单据类型编码
            List<BillTypeMapElement> canPushBillTypeMap = new List<BillTypeMapElement>();

            //是否允许没有定义单据转换关系的单据类型进行下推，默认为不允许
            bool isNoMapAllowPush = false;

            //srcBillTypeId为空时，可使用的单据类型为空
            bool isAllowPush = false;

            //不可用的单据类型，未定义单据类型对应关系
            List<string> cannotSelectedTypes = null;

            // The policy returns the mappings for the source bill type, plus whether unmapped
            // types may be pushed, whether pushing is allowed at all, and the types that cannot be
            // selected.
            canPushBillTypeMap = billTypeMapPolicy.GetCanPushBillTypeMap(srcBillTypeId, out isNoMapAllowPush, out isAllowPush, out cannotSelectedTypes);

            //srcBillTypeId为空，无法获得可使用的单据类型
            if (!isAllowPush)
            {
                return resultBillTypeId;
            }

            // When unmapped types are allowed and no mapping exists, the method falls back to all
            // normal types except the excluded ones.
            if (isNoMapAllowPush && (canPushBillTypeMap.Count == 0))
            {
                resultBillTypeId = GetBillTypeEnumListWithOutPolicy(targetBillTypeField, cannotSelectedTypes);
                return resultBillTypeId;
            }

            //可用的单据类型编码
            var newBillTypes = canPushBillTypeMap.Select(p => p.TargetBillTypeId).ToList();

            // 按照单据类型编码排序
            foreach (DynamicObject item in from p in targetBillTypeField.BillTypeInfo
                                           where targetBillTypeField.BillTypeIsNormal(p)
                                           orderby p["Number"] ascending
                                           select p)
            {
                if (item == null)
                {
                    continue;
                }
                var key = item["Id"] as string;

                // A bill type is kept only if a mapping names it and the policy did not exclude
                // it.
                if (!(newBillTypes.Contains(key) && !cannotSelectedTypes.Contains(key)))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(resultBillTypeId))
                {
                    resultBillTypeId = item["Id"] as string;
                }

                // 标注默认
                bool isDefault = Convert.ToBoolean(item["IsDefault"]);

                if (isDefault)
                {
                    resultBillTypeId = item["Id"] as string;
                    break;
                }
            }

            return resultBillTypeId;
        }

        /// <summary>
        /// 获取源单当前选择单据类型ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private string GetSrcBillTypeId(ActionEventContext ctx)
        {
            // The source bill type is read from the process context under the key of the source
            // form's bill type field; the value is a data object whose Id is returned as a string.
            var srcBillTypeField = ctx.BusinessInfo.GetBillTypeField();
            if (srcBillTypeField is null)
            {
                return string.Empty;
            }

            // When the field is missing or the context holds no value for it, the result is an
            // empty string, which the policy treats as no source bill type.
            if (ctx.TryGetValue(srcBillTypeField.Key, out object billTypeObj))
            {
                return Convert.ToString(((dynamic)billTypeObj).Id);
            }

            return string.Empty;
        }

        /// <summary>
        /// 尝试获取目标组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ctxBos"></param>
        /// <param name="rule"></param>
        /// <param name="targetInfo"></param>
        /// <param name="selectedRow"></param>
        /// <param name="targetOrgId"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool TryGetTargetOrgId(ActionEventContext ctx, Context ctxBos, ConvertRuleElement rule, BusinessInfo targetInfo, ListSelectedRow selectedRow, ref long targetOrgId, ref string errorMessage)
        {
            // targetOrgId is reset first, so a false return always leaves it at 0.
            targetOrgId = 0;
            var  bTargetOrgIdIsEmpty = false;

            // 目标单的组织取值逻辑
            // 目标单据过滤：如果目标单上存在组织字段，则根据目标单上的组织功能职能条件，进行过滤，过滤出符合条件的组织

            var srcOrgId = this.GetSrcMainOrgId(ctx, ctxBos);

            // 非多组织 或 目标单不存在主业务组织
            if (!ctxBos.IsMultiOrg || targetInfo.MainOrgField is null)
            {
                targetOrgId = srcOrgId;

                // 目标单据主业务组织不存在的情况下，如果源单的主业务组织没有取到，则使用当前上下文使用组织
                if (targetOrgId == 0)
                {
                    targetOrgId = (ctxBos.CurrentOrganizationInfo is null) ? 0 : ctxBos.CurrentOrganizationInfo.ID;
                }

                return true;
            }

            // 当前多组织情况，且目标单存在主业务组织
            bTargetOrgIdIsEmpty = true;

            //可用的组织
            var validOrgIds = OrgfunctionFilter(ctx, ctxBos, targetInfo, srcOrgId);

            if (validOrgIds != null && validOrgIds.Count > 0)
            {
                // GetDefaultOrgId also sets bTargetOrgIdIsEmpty, which becomes false when the
                // rule's organization mapping yields a value.
                targetOrgId = GetDefaultOrgId(ctx, ctxBos, rule, selectedRow, validOrgIds, srcOrgId, ref bTargetOrgIdIsEmpty);
            }

            // The method fails only when the mapping gives no organization and no default could be
            // picked. For example, an empty mapping with no valid organizations fails, while a
            // rule that maps the organization succeeds with targetOrgId 0 and leaves the choice to
            // the push.
            if (bTargetOrgIdIsEmpty && targetOrgId == 0)
            {
                errorMessage = ResManager.LoadKDString("请选择目标组织。", "002013030003739", SubSystemType.BOS);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 根据组织功能职能过滤组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ctxBos"></param>
        /// <param name="businessInfo"></param>
        /// <param name="srcOrgId"></param>
        /// <returns></returns>
        private List<long> OrgfunctionFilter(ActionEventContext ctx, Context ctxBos, BusinessInfo businessInfo, long srcOrgId)
        {
            // 目标单存在主业务组织
            var orgField = businessInfo.MainOrgField;
            // In the call from TryGetTargetOrgId the main organization field is already known to
            // be present, so this branch matters only for other callers.
            if (orgField is null)
            {
                // 目标单主业务组织不存在，直接返回源单主业务组织
                return new List<long>() { srcOrgId };
            }

            // With no organization function expression, the only candidate is the source
            // organization, which may be 0.
            if (string.IsNullOrWhiteSpace(orgField.OrgFuncs))
            {
                // 目标单主业务组织功能职能为空，直接返回源单主业务组织
                return new List<long>() { srcOrgId };
            }

            var orgFuncExp = orgField.OrgFuncs;

            // 可用的主业务组织ID
            var orgService = ServiceHelper.GetService<IOrganizationService>();
            // Every organization that has the target field's organization functions is a
            // candidate.
            var orgIds = orgService.GetOrgIdsByFuncId(ctxBos, orgFuncExp);

            return orgIds.ToList();
        }

        /// <summary>
        /// 获取默认组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ctxBos"></param>
        /// <param name="rule"></param>
        /// <param name="selectedRow"></param>
        /// <param name="validOrgIds">可用的组织列表</param>
        /// <param name="srcOrgId"></param>
        /// <param name="needOrg"></param>
        /// <returns></returns>
        private long GetDefaultOrgId(ActionEventContext ctx, Context ctxBos, ConvertRuleElement rule, ListSelectedRow selectedRow, List<long> validOrgIds, long srcOrgId, ref bool needOrg)
        {
            long targetOrgId = 0;

            //源单数据包
            var listSelectedRow = new ListSelectedRowCollection();
            listSelectedRow.Add(selectedRow);

            var convertService = ServiceHelper.GetService<IConvertService>();
            // The convert service reports whether the rule's organization mapping produces no
            // value for the selected source row.
            var isOrgMapValueEmpty = convertService.IsOrgMapValueEmpty(ctxBos, rule, listSelectedRow);

            //组织对应值为空时，优先取可用的源单组织，否则取第一个可用组织
            needOrg = isOrgMapValueEmpty;
            // With an empty mapping, the source organization is preferred when it is non-zero and
            // valid; otherwise the first valid organization is used. For example, valid [10, 20]
            // with source 20 gives 20, and with source 30 gives 10.
            if (isOrgMapValueEmpty && srcOrgId != 0 && validOrgIds.Contains(srcOrgId))
            {
                targetOrgId = srcOrgId;
            }
            else if (isOrgMapValueEmpty && validOrgIds.Count > 0)
            {
                targetOrgId = validOrgIds[0];
            }

            // When the mapping is not empty, the result is 0 and needOrg is false, so the caller
            // still succeeds.
            return targetOrgId;
        }

        /// <summary>
        /// 获取源单主业务组织ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ctxBos"></param>
        /// <returns></returns>
        private long GetSrcMainOrgId(ActionEventContext ctx, Context ctxBos)
        {
            // 源单来源组织
            // 源单存在主业务组织
            var mainOrgField = ctx.BusinessInfo.MainOrgField;
            // A source form without a main organization field gives 0, and the current
            // organization is not consulted in that case.
            if (mainOrgField is null)
            {
                return 0;
            }

            // The source organization is the Id of the data object stored in the process context
            // under the main organization field's key.
            if (ctx.TryGetValue(mainOrgField.Key, out object orgObj))
            {
                return Convert.ToInt64(((dynamic)orgObj).Id);
            }

            // When the context holds no value, the current organization of the acting context is
            // used, and 0 if there is none.
            if (ctxBos.CurrentOrganizationInfo != null)
            {
                return ctxBos.CurrentOrganizationInfo.ID;
            }

            return 0;
        }

        /// <summary>
        /// 数据暂存
        /// </summary>
        /// <param name="ctx">环境上下文</param>
        /// <param name="saveResult"></param>
        /// <param name="targetBusinessInfo">目标单据元数据信息</param>
        /// <param name="lstTargetDataEntitys">目标单据可处理的数据实体</param>
        /// <param name="option"></param>
        private void DraftData(Context ctx, IOperationResult saveResult, BusinessInfo targetBusinessInfo, List<DynamicObject> lstTargetDataEntitys, OperateOption option)
        {
            List<DynamicObject> lstNeedDraftDataEntity = new List<DynamicObject>();
            // When nothing was saved, every target entity is drafted.
            if (ListUtils.IsEmpty(saveResult.SuccessDataEnity))
            {
                lstNeedDraftDataEntity = lstTargetDataEntitys;
            }
            else
            {
                //成功的列表排除
                IEnumerable<string> succPKs = saveResult.SuccessDataEnity.Select(x => x["Id"].ToString());
                // Saved entities are excluded by comparing their Id values as strings. For
                // example, targets 1, 2 and 3 with only 2 saved leave 1 and 3 to draft.
                lstNeedDraftDataEntity = lstTargetDataEntitys.Where(x => !succPKs.Contains(x["Id"].ToString())).ToList();
            }

            if (lstNeedDraftDataEntity.Count == 0)
            {
                return;
            }
            
            var draftService = ServiceHelper.GetService<IDraftService>();
            // The draft runs in the acting context with the copy of the save options.
            var draftResult = draftService.Draft(ctx, targetBusinessInfo, lstNeedDraftDataEntity.ToArray(), option, "");
            // The failed save results are removed so that the draft results replace them;
            // successful save results stay.
            List<OperateResult> failedSaveResults = saveResult.OperateResult.Where(x => (!x.SuccessStatus)).ToList();
            foreach (var item in failedSaveResults)
            {
                saveResult.OperateResult.Remove(item);
            }
            // The overall success flag and validation errors are taken from the draft alone, so a
            // successful draft turns a failed save into success for DoPush.
            saveResult.ValidationErrors = draftResult.ValidationErrors;
            saveResult.IsSuccess = draftResult.IsSuccess;
            if (draftResult.OperateResult != null)
            {
                foreach (var item in draftResult.OperateResult)
                {
                    // A draft result already in the list is not added again.
                    if (!saveResult.OperateResult.Contains(item))
                    {
                        saveResult.OperateResult.Add(item);
                    }
                }
            }

            if (saveResult.SuccessDataEnity == null)
            {
                saveResult.SuccessDataEnity = draftResult.SuccessDataEnity;
            }
            else if (draftResult.SuccessDataEnity != null)
            {
                // The draft's saved entities are unioned with those from the save, so DoPush's id
                // list covers both saved and drafted targets.
                saveResult.SuccessDataEnity = saveResult.SuccessDataEnity.Union(draftResult.SuccessDataEnity);
            }
        }

        /// <summary>
        /// 获取执行日志
        /// </summary>
        /// <param name="ctx">环境上下文</param>
        /// <returns>日志数据包</returns>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            // The values are read back from the arguments; the two target values exist only after
            // Execute has set them.
            string srcFormType = RealSourceFormID.GetValue(ctx); //源单类型
            string srcInterId = SourceKeyValue.GetValue(ctx);  //源单内码
            string tarFormType = OutTargetFormID.GetValue(ctx); //目标单类型
            string tarInterId = TargetKeyValue.GetValue(ctx);  //目标单内码
            // The completion time comes from the system time service, not the local clock.
            var timeService = ServiceFactory.GetService<ITimeService>(ctx.BOSContext);
            DateTime currtime = timeService.GetSystemDateTime(ctx.BOSContext);
            JSONObject logData = new JSONObject();
            logData.Add(ResManager.LoadKDString("源单类型", "002534030016840", SubSystemType.WF), srcFormType);
            logData.Add(ResManager.LoadKDString("源单内码", "002534030016843", SubSystemType.WF), srcInterId);
            // A bill number that cannot be found is logged as an empty string, because GetBillNo
            // returns empty on any failure.
            logData.Add(ResManager.LoadKDString("源单编号", "002529030038127", SubSystemType.BOS), GetBillNo(ctx.BOSContext, srcFormType, srcInterId));
            logData.Add(ResManager.LoadKDString("目标单类型", "002534030016846", SubSystemType.WF), tarFormType);
            logData.Add(ResManager.LoadKDString("目标单内码", "002534030016849", SubSystemType.WF), tarInterId);
            logData.Add(ResManager.LoadKDString("目标单编号", "002529030038128", SubSystemType.BOS), GetBillNo(ctx.BOSContext, tarFormType, tarInterId));
            logData.Add(ResManager.LoadKDString("完成时间", "002534030016852", SubSystemType.WF), currtime);
            return logData;
        }

        /// <summary>
        /// 根据业务对象标识和单据内码获取单据编号
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="formId">标识</param>
        /// <param name="pKValue">内码</param>
        /// <returns>单据编号</returns>
        private string GetBillNo(Context ctx, string formId, string pKValue)
        {
            try
            {
                // Missing form ids or key values give an empty number without loading anything.
                if (string.IsNullOrEmpty(formId) || string.IsNullOrEmpty(pKValue))
                {
                    return string.Empty;
                }
                IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
                FormMetadata meta = metaDataService.Load(ctx, formId, true) as FormMetadata;
                IViewService viewService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IViewService>(ctx);
                // The document is loaded by its key with the form's own data type.
                DynamicObject entity = viewService.LoadSingle(ctx, pKValue, meta.BusinessInfo.GetDynamicObjectType());
                if (entity != null)
                {
                    Field field = meta.BusinessInfo.GetBillNoField();
                    if (field != null)
                    {
                        // A null bill number value becomes an empty string; forms without a bill
                        // number field fall through to an empty result.
                        return (entity[field.PropertyName] ?? "").ToString();
                    }
                }
            }
            catch
            {
            }
            // Any exception in the lookup is swallowed, so building the log never fails because of
            // this method.
            return string.Empty;
        }

        /// <summary>
        /// 参数合法性校验
        /// </summary>
        public override void Validate(ValidationStream stream)
        {
            // The source form, target form and convert rule must each be a non-blank constant, so
            // a blank rule key is reported at design time even though the runtime can pick a
            // default rule.
            if (this.SourceFormID == null)
            {
                stream.Append(this, ResManager.LoadKDString("源单类型", "002534030016840", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“源单类型”不能为空!", "002534030016858", SubSystemType.WF));
            }
            else
            {
                string strFormID = this.SourceFormID.GetConstValue<string>();
                if (string.IsNullOrWhiteSpace(strFormID))
                {
                    stream.Append(this, ResManager.LoadKDString("源单类型", "002534030016840", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“源单类型”不能为空!", "002534030016858", SubSystemType.WF));
                }
            }
            if (this.TargetFormID == null)
            {
                stream.Append(this, ResManager.LoadKDString("目标单类型", "002534030016846", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“目标单类型”不能为空!", "002534030016870", SubSystemType.WF));
            }
            else
            {
                string strTargetFormID = this.TargetFormID.GetConstValue<string>();
                if (string.IsNullOrWhiteSpace(strTargetFormID))
                {
                    stream.Append(this, ResManager.LoadKDString("目标单类型", "002534030016846", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“目标单类型”不能为空!", "002534030016870", SubSystemType.WF));
                }
            }
            if (this.ConvertRoleKey == null)
            {
                stream.Append(this, ResManager.LoadKDString("转换规则", "002534030016879", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“转换规则”不能为空!", "002534030016882", SubSystemType.WF));
            }
            else
            {
                string strConvertRoleKey = this.ConvertRoleKey.GetConstValue<string>();
                if (string.IsNullOrWhiteSpace(strConvertRoleKey))
                {
                    stream.Append(this, ResManager.LoadKDString("转换规则", "002534030016879", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“转换规则”不能为空!", "002534030016882", SubSystemType.WF));
                }
            }
            // The source form, source key and the two output arguments must each be bound to a
            // variable with a name; a constant value does not satisfy these checks.
            if (this.RealSourceFormID == null)
            {
                stream.Append(this, ResManager.LoadKDString("源单单据变量", "002534030016891", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“源单单据变量”不能为空!", "002534030016894", SubSystemType.WF));
            }
            else
            {
                string strRealSourceFormID = this.RealSourceFormID.GetVariable()?.VarName;
                if (strRealSourceFormID == null)
                {
                    stream.Append(this, ResManager.LoadKDString("源单单据变量", "002534030016891", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“源单单据变量”不能为空!", "002534030016894", SubSystemType.WF));
                }
            }
            if (this.SourceKeyValue == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据编码变量", "002534030016708", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“单据编码变量”不能为空!", "002534030016906", SubSystemType.WF));
            }
            else
            {
                string strSourceKeyValue = this.SourceKeyValue.GetVariable()?.VarName;
                if (strSourceKeyValue == null)
                {
                    stream.Append(this, ResManager.LoadKDString("单据编码变量", "002534030016708", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“单据编码变量”不能为空!", "002534030016906", SubSystemType.WF));
                }
            }
            if (this.OutTargetFormID == null)
            {
                stream.Append(this, ResManager.LoadKDString("目标单据变量", "002534030016915", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“目标单据变量”不能为空!", "002534030016918", SubSystemType.WF));
            }
            else
            {
                string strOutTargetFormID = this.OutTargetFormID.GetVariable()?.VarName;
                if (strOutTargetFormID == null)
                {
                    stream.Append(this, ResManager.LoadKDString("目标单据变量", "002534030016915", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“目标单据变量”不能为空!", "002534030016918", SubSystemType.WF));
                }
            }
            if (this.TargetKeyValue == null)
            {
                stream.Append(this, ResManager.LoadKDString("目标单编码变量", "002534030016927", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“目标单编码变量”不能为空!", "002534030016930", SubSystemType.WF));
            }
            else
            {
                string strTargetKeyValue = this.TargetKeyValue.GetVariable()?.VarName;
                if (strTargetKeyValue == null)
                {
                    stream.Append(this, ResManager.LoadKDString("目标单编码变量", "002534030016927", SubSystemType.WF), ResManager.LoadKDString("自动单据转换动作的“目标单编码变量”不能为空!", "002534030016930", SubSystemType.WF));
                }
            }
            // The base checks run after this action's own checks and add to the same stream.
            base.Validate(stream);
        }

        /// <summary>
        /// 默认值
        /// </summary>
        public override void InitDefault()
        {
            base.InitDefault();
            // By default the two inputs read the process variables FormId and KeyValue, and the
            // two outputs write TargetFormId and TargetKeyValue. The source form, target form and
            // rule are left unset, so Validate reports them until they are configured.
            this.RealSourceFormID = new InArgument<string>
            {
                Expression = new VariableExpression(VariableScope.Process, "FormId")
            };
            this.SourceKeyValue = new InArgument<string>
            {
                Expression = new VariableExpression(VariableScope.Process, "KeyValue")
            };
            this.OutTargetFormID = new OutArgument<string>
            {
                Expression = new VariableExpression(VariableScope.Process, "TargetFormId")
            };
            this.TargetKeyValue = new OutArgument<string>
            {
                Expression = new VariableExpression(VariableScope.Process, "TargetKeyValue")
            };
        }

        /// <summary>
        /// 导入参数合法性校验
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="stream"></param>
        public override void ImportValidate(Context ctx, ValidationStream stream)
        {
            base.ImportValidate(ctx, stream);
            // An imported target form id that no longer exists is cleared, so Validate reports the
            // target form as missing.
            var targetFormId = this.TargetFormID.GetConstValue<string>();
            var metaService = ServiceFactory.GetService<IMetaDataService>(ctx);
            var isExist = metaService.IsExistMetaObjectType(ctx, targetFormId);
            if (!isExist)
            {
                this.TargetFormID.SetConstValue("");
            }
            var convertService = ServiceFactory.GetService<IConvertService>(ctx);
            // An imported rule key with no existing rule is cleared and the argument removed, so
            // Validate reports the rule as missing.
            var isConvertRuleExist = convertService.IsConvertRuleExist(ctx, this.ConvertRoleKey.GetConstValue<string>());
            if (!isConvertRuleExist)
            {
                this.ConvertRoleKey.SetConstValue("");
                this.ConvertRoleKey = null;
            }
        }
    }
}
