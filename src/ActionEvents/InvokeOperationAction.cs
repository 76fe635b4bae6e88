/*
 * Runs a configured business-form operation as a workflow node action and turns its outcome into
 * node state, workflow log lines and, on failure, a manual to-do task. Execute resolves the
 * operation from the form metadata or recognises one of four process-abort codes. It then loads
 * the records named by the key argument and hands them to the invoke service inside a delegate
 * that runs either inline or on a queued background task. The delegate stores the success flag,
 * the success and failure texts and the resolved operation in instance fields, which
 * GetExecuteLog, SendAssign, SetReceivers, GetTitle and CreateApprovalAssign read afterwards. When
 * a non-abort operation fails without error retry, SendAssign builds an assignment with receivers
 * and a result set whose options include the abort codes that Execute recognises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Model;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 节点调用服务(操作)
    /// </summary>
    [Serializable]
    [PropertyForm("WF_D_InvokeOperationAction")]
    [DataEntityType]
    [ActionEventType(ActionEventType.Normal, false)]
    public class InvokeOperationAction : ActionEvent
    {
        /// <summary>
        /// 业务按钮编码或事件参数
        /// </summary>
        [ComplexProperty]
        public InArgument<string> OperationNumber { get; set; }

        /// <summary>
        /// 异步执行
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsAsyncOperation { get; set; }

        /// <summary>
        /// 单据表单ID
        /// </summary>
        [ComplexProperty]
        public InArgument<string> FormId { get; set; }

        /// <summary>
        /// 单据表单主键
        /// </summary>
        [ComplexProperty]
        public InArgument<string> FormKey { get; set; }

        /// <summary>
        /// 结果变量
        /// </summary>
        [ComplexProperty]
        public OutArgument<string> VariableName { get; set; }


        /// <summary>
        /// 操作执行失败，发送代办给上一节点审批人
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> SendAssignToPreUser { get; set; }


        /// <summary>
        /// 额外处理人
        /// </summary>
        [ComplexProperty]
        public InArgument<string> ExAssignUser { get; set; }

        /// <summary>
        /// 额外处理角色
        /// </summary>
        [ComplexProperty]
        public InArgument<string> ExAssignRole { get; set; }

        /// <summary>
        /// 执行失败消息
        /// </summary>
        protected string _failMessage = "";

        /// <summary>
        /// 执行成功消息
        /// </summary>
        protected string _successMessage = "";

        /// <summary>
        /// 服务是否执行成功
        /// </summary>
        protected bool _invokeOperationSuccess = false;

        /// <summary>
        /// 操作对象
        /// </summary>
        private FormOperation _operation;

        /// <summary>
        /// 执行操作
        /// </summary>
        /// <param name="ctx"></param>
        protected override void Execute(ActionEventContext ctx)
        {
            // A null argument returns without touching the success flag or messages, so
            // GetExecuteLog reports the "not configured" entry for this case.
            if (OperationNumber == null)
            {
                return;
            }
            string operationNumber = OperationNumber.GetValue(ctx);

            // A blank code counts as success: the node continues and the log shows a skip message,
            // and no form metadata is loaded.
            if (string.IsNullOrWhiteSpace(operationNumber))
            {
                //未配置待调用的服务，直接跳过...
                _invokeOperationSuccess = true;
                this._successMessage = ResManager.LoadKDString("未配置待调用的服务，直接跳过...", "002534030016966", SubSystemType.WF);
                return;
            }

            var service = ServiceFactory.GetService<IMetaDataService>(ctx.BOSContext);
            // Metadata is loaded with the FormId argument; its BusinessInfo supplies the operation
            // list, the primary-key type, the object type for loading records and the input for
            // the status snapshots below.
            FormMetadata metaData = (FormMetadata)service.Load(ctx.BOSContext, this.FormId.GetValue(ctx), true);
            // Two constants plus two literal codes mark a process-abort request; the literals are
            // the same OperationKey values that CreateApprovalAssign offers on failure tasks.
            // Abort requests skip the form-operation lookup, so their log line shows an empty
            // operation name.
            var isAbortOperation = operationNumber.EqualsIgnoreCase(WFOperationNumber.WFAbortProcInst) || operationNumber.EqualsIgnoreCase(WFOperationNumber.WFAbortProcInstWithUnAudit)
                                   || operationNumber.EqualsIgnoreCase("AbortProcInst") || operationNumber.EqualsIgnoreCase("AbortWithUnAuditProcInst");
            if (!isAbortOperation)
            {
                // The match on the operation code ignores case, and the first matching form
                // operation is used.
                _operation = metaData.BusinessInfo.GetForm().FormOperations.FirstOrDefault(item => item.Operation.EqualsIgnoreCase(operationNumber));
                // Returning here leaves _invokeOperationSuccess false and sends no task; the
                // failure text is what GetExecuteLog will report.
                if (_operation == null)
                {
                    this._failMessage = string.Format(ResManager.LoadKDString("在单据上，未找到操作代码为{0}的操作", "002534030016969", SubSystemType.WF), operationNumber);
                    return;
                }
            }

            //单据主体时执行调用服务，单据体时通过关联操作执行
            Action act = delegate ()
            {

                // Both stay null for abort requests, and the status snapshot calls below receive
                // null then.
                DynamicObject[] updateData = null;
                string[] pkVals = null;
                var invokeOperationService = ServiceFactory.GetService<IWFInvokeOperationService>(ctx.BOSContext);
                //设置流程字段值，后续相关字段赋值， 用于区分工作流调用操作还是用户调用操作
                OperateOption option = OperateOption.Create();

                // Abort requests target the current process instance by id through the option
                // rather than through form records.
                if (isAbortOperation)
                {
                    var procInstIds = new string[] { ctx.ProcessInstanceId };
                    option.SetVariableValue("ProcInstIds", procInstIds);
                }
                else
                {
                    // FormKey may list several keys separated by commas, so "1001,1002" gives two
                    // keys; a null value becomes a single empty key.
                    pkVals = (this.FormKey.GetValue(ctx) ?? string.Empty).Split(',');

                    var pkFieldType = metaData.BusinessInfo.GetForm().PkFieldType;
                    // Integer keys are checked up front so that a bad value fails with a readable
                    // message. For "1001,abc" the second entry fails TryParse and a KDException is
                    // thrown. The same happens for a null or empty FormKey, whose only entry is
                    // "".
                    if (pkFieldType == EnumPkFieldType.INT || pkFieldType == EnumPkFieldType.LONG) //int64单据编号，校验转换
                    {
                        long pkValLong = 0L;
                        for (int idx = 0; idx < pkVals.Length; idx++)
                        {
                            if (!long.TryParse(pkVals[idx], out pkValLong))
                            {
                                var message = string.Format(ResManager.LoadKDString("值“{0}”无法转换为长整形，请检查节点服务上的单据编码变量字段配置是否正确。", "002529030049129", SubSystemType.FORM), pkVals[idx]);
                                throw new KDException("FormatException", message);
                            }
                        }
                    }

                    IViewService viewService = ServiceFactory.GetService<IViewService>(ctx.BOSContext);

                    // Full records are loaded for every key and passed to the invoke service as
                    // the data to operate on.
                    updateData = viewService.Load(ctx.BOSContext, pkVals, metaData.BusinessInfo.GetDynamicObjectType());
                }

                //操作执行前，执行记录操作前单据状态
                var billDataService = new BillDataService();
                // The snapshot is keyed by primary key, with bill number and status text per
                // record, and is compared after the call in GetOperationStatusMessage.
                var dictBeforeBilNoStatus = billDataService.GetBillNoAndStatusDisplay(ctx.BOSContext, metaData.BusinessInfo, updateData);

                //工作流调用标记
                option.SetVariableValue("WF_ActionEventContext", ctx);
                // Passes the configured error-retry switch to the invoked operation; whether a
                // retry was requested is read back from the same option after the call.
                option.SetVariableValue("WF_ErrorRetryEnabled", KDConfiguration.Current.WorkflowErrorRetry);

                var systemParameterService = ServiceHelper.GetService<ISystemParameterService>();
                // A missing workflow parameter or a missing FWritePluginLog field leaves the
                // plugin-log marking off, and the stored value goes through Object2Bool with false
                // as fallback.
                var sysPara = systemParameterService.Load(ctx.BOSContext, 0, 0, "WF_SystemParameter");

                var isWritePluginLog = sysPara != null && sysPara.Contains("FWritePluginLog")
                    && ObjectUtils.Object2Bool(sysPara["FWritePluginLog"] ?? false, false);
                if (isWritePluginLog)
                {
                    option.SetVariableValue("_IsWFCallOperation_", true);
                    if (ctx != null)
                        option.SetVariableValue("_WfActInstId_", ctx.ActivityInstanceId);
                }
                //工作流调用标记

                var operateResult = invokeOperationService.InvokeService(ctx.BOSContext, operationNumber, metaData.BusinessInfo, updateData, option);
                bool errorRetry = false;
                // Stays false unless the invoked operation wrote WF_ErrorRetry into the option.
                option.TryGetVariableValue<bool>("WF_ErrorRetry", ref errorRetry);

                //操作执行后，执行记录操作后单据状态
                var dictAfterBilNoStatus = billDataService.GetBillStatusDisplayByPKVaules(ctx.BOSContext, metaData.BusinessInfo, pkVals);

                //跳过保存，不检查单据是否被修改，直接置为空
                //RuleRow是记录当前单据被修改的情况（在依赖发生时会生成这个对象），在跳过保存时这个对象的值不会置空，导致单据提交保存事先检查单据已被修改
                ctx.BOSBill = null;

                // Success means at least one successfully processed record or an IsSuccess result,
                // so a partial success with some failing records still counts as success; a null
                // result is failure.
                if (operateResult != null)
                {
                    if ((operateResult.SuccessDataEnity != null && operateResult.SuccessDataEnity.Count() > 0) || operateResult.IsSuccess)
                    {
                        this._invokeOperationSuccess = true;
                    }
                    else
                    {
                        this._invokeOperationSuccess = false;
                    }
                }
                else
                {
                    this._invokeOperationSuccess = false;
                }

                // Rebuilds both message fields from this result and replaces any earlier texts,
                // including the async placeholder set in Execute.
                GetOperationResultMessage(operateResult);

                // Color0Fatal stays the type unless a non-abort operation fails, which switches it
                // to Color2Normal; that value also selects the result word and message in the log
                // line below.
                var logType = LogType.Color0Fatal;

                if (!this._invokeOperationSuccess && !isAbortOperation)
                {
                    logType = LogType.Color2Normal;
                    var assignmentService = ServiceFactory.GetService<IAssignmentService>(ctx.BOSContext);
                    //没有错误重试或者错误重试失败则记录日志且发送任务
                    if (!errorRetry)
                    {
                        // Without retry, the failure is logged against the activity instance and a
                        // manual task is created for the configured receivers.
                        assignmentService.WriteActionEventErrorLog(ctx.BOSContext, operateResult, ctx.ActivityInstanceId, ResManager.LoadKDString("服务执行失败", "002529030044425", SubSystemType.FORM));

                        SendAssign(ctx);
                    }
                    else //错误重试不发送任务
                    {
                        assignmentService.WriteActionEventErrorLog(ctx.BOSContext, operateResult, ctx.ActivityInstanceId, ResManager.LoadKDString("服务执行失败，将转入后台执行", "002529000008446", SubSystemType.FORM));

                        // With retry, no task is sent and the activity is put to sleep after the
                        // error instead.
                        ctx.SleepAfterError();
                    }
                }

                // The third log id is left empty.
                var logIds = Tuple.Create<string, string, string>(ctx.ProcessInstanceId, ctx.ActivityInstanceId, "");

                var resultText = logType == LogType.Color2Normal ? ResManager.LoadKDString("失败", "002529030049180", SubSystemType.FORM) : ResManager.LoadKDString("成功", "002529030049181", SubSystemType.FORM);
                var resultMessage = logType == LogType.Color2Normal ? _failMessage : _successMessage; //获取“自动执行操作失败，自动生成人工处理任务”或者是操作完成消息
                // Abort requests have no resolved operation, so their log line carries an empty
                // operation name.
                var operationName = this._operation == null ? "" : (string)this._operation.OperationName;
                var logMesage = string.Format(ResManager.LoadKDString("操作服务执行{0}，{1}({2})操作：{3}", "002529030049184", SubSystemType.FORM), resultText, operationName, operationNumber, resultMessage);
                // Empty when neither snapshot has entries; otherwise one line per record is
                // appended to the log text.
                var StatusMessage = GetOperationStatusMessage(ctx.BOSContext, dictBeforeBilNoStatus, dictAfterBilNoStatus);
                if (!StringUtils.IsEmpty(StatusMessage))
                {
                    logMesage += StatusMessage;
                }

                ParamterHelper.WriteWfLog(ctx.BOSContext, logMesage, logIds, WorkflowModule.Action, logType);
            };

            // A null async argument means synchronous execution.
            if (IsAsyncOperation != null && IsAsyncOperation.GetValue(ctx))
            {
                // These are set before the delegate runs, so an execute log taken now shows the
                // async text as a success; the delegate overwrites both fields when it finishes.
                this._successMessage = ResManager.LoadKDString("异步执行操作", "002529030036347", SubSystemType.FORM);
                this._invokeOperationSuccess = true;

                //异步执行操作后需要唤醒当前环节,否则后续如果要进行人机交互界面会由于当前环节状态仍为Running运行态而报错
                ctx.Sleep();
                // The delegate runs on a queued worker, and the callback runs afterwards and sees
                // the fields the delegate set.
                MainWorker.QuequeTask(ctx.BOSContext, act, (AsynResult asynResult) =>
                {
                    // A failed run with an exception, such as the key-format error, is only logged
                    // here, and the activity is not woken.
                    if (!asynResult.Success && asynResult.Exception != null)
                    {
                        LoggerWithContext.Error(ctx.BOSContext, "InvokeOperationAction", string.Format("InvokeOperationAction Failed:procinstid=>{0}", ctx.ProcessInstanceId), asynResult.Exception);
                        return;
                    }
                    // Only a successful non-abort operation resumes the sleeping activity;
                    // failures rely on the task or retry path inside the delegate.
                    if (this._invokeOperationSuccess && !isAbortOperation)
                    {
                        ctx.WakeupAsync();
                    }
                });
            }
            else
            {
                // In the inline run, exceptions from the delegate propagate out of Execute.
                act.Invoke();

                // The asynchronous wake-up is opt-in through configuration; without it the
                // activity is not put to sleep here.
                if (this._invokeOperationSuccess && !isAbortOperation && KDConfiguration.Current.WorkflowAutoActionWakeupAsync)
                {
                    ctx.Sleep();
                    ctx.WakeupAsync();
                }
            }
        }

        /// <summary>
        /// 获取操作结果消息
        /// </summary>
        /// <param name="result"></param>
        private void GetOperationResultMessage(IOperationResult result)
        {
            StringBuilder failMessageBuilder = new StringBuilder();
            StringBuilder successMessageBuilder = new StringBuilder();

            // A null result leaves both builders empty, so both fields fall back to the default
            // texts at the end.
            if (result != null)
            {
                // An entry with a success status goes to the success text. A failed entry goes to
                // the failure text as "Name;Message", or as the message alone when Name is empty.
                foreach (var operateInfo in result.OperateResult)
                {
                    if (operateInfo.SuccessStatus)
                    {
                        successMessageBuilder.AppendLine(operateInfo.Message);
                    }
                    else
                    {
                        failMessageBuilder.AppendLine(StringUtils.IsEmpty(operateInfo.Name) ? operateInfo.Message : operateInfo.Name + ";" + operateInfo.Message);

                        // When some records succeeded, a failed entry that has a message is copied
                        // to the success text too, so warnings appear in the log of a run counted
                        // as success.
                        if (result.SuccessDataEnity != null && result.SuccessDataEnity.Count() > 0 && !StringUtils.IsEmpty(operateInfo.Message))//有操作成功单据，但有警告信息时
                        {
                            successMessageBuilder.AppendLine(StringUtils.IsEmpty(operateInfo.Name) ? operateInfo.Message : operateInfo.Name + ";" + operateInfo.Message);
                        }
                    }
                }

                // Validation errors with empty messages are skipped, and a titled error is wrapped
                // in the keyword template with its title and message.
                foreach (ValidationErrorInfo errorInfo in result.ValidationErrors)
                {
                    if (errorInfo != null && !StringUtils.IsEmpty(errorInfo.Message))
                    {
                        if (StringUtils.IsEmpty(errorInfo.Title))
                        {
                            failMessageBuilder.AppendLine(errorInfo.Message);
                        }
                        else
                        {
                            failMessageBuilder.AppendLine(string.Format(ResManager.LoadKDString("关键字：【{0}】。{1}", "002529030048913", SubSystemType.FORM), errorInfo.Title, errorInfo.Message));
                        }
                    }
                }

                // For interaction results that carry a context, its simple message is appended as
                // a failure line.
                if (result is AbstractInteractionResult && ((IInteractionResult)result).InteractionContext != null) //交互场景
                {
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(((IInteractionResult)result).InteractionContext.SimpleMessage))
                    {
                        failMessageBuilder.AppendLine(((IInteractionResult)result).InteractionContext.SimpleMessage);
                    }
                }
            }

            this._failMessage = failMessageBuilder.ToString();
            this._successMessage = successMessageBuilder.ToString();

            // A failure with no collected lines uses the generic "automatic run failed, manual
            // task created" text; the success text has its own fallback.
            if (string.IsNullOrWhiteSpace(this._failMessage))
            {
                this._failMessage = ResManager.LoadKDString("自动执行操作失败, 自动生成人工处理任务", "002534030016984", SubSystemType.WF);
            }
            if (string.IsNullOrWhiteSpace(this._successMessage))
            {
                this._successMessage = ResManager.LoadKDString("自动执行操作成功", "002534030016987", SubSystemType.WF);
            }
        }

        /// <summary>
        /// 发送代办
        /// </summary>
        /// <param name="ctx"></param>
        private void SendAssign(ActionEventContext ctx)
        {
            // CreateApprovalAssign reads the name and code of _operation, so no task is built
            // after a success or without a resolved operation.
            if (_invokeOperationSuccess)
            {
                return;
            }
            if (_operation == null)
            {
                return;
            }

            // Order of steps: sleep the activity, build the assignment and its receivers, store it
            // together with its result set, then send the message.
            ctx.Sleep();

            var assign = CreateAssign(ctx);
            // 失败处理人
            SetReceivers(ctx, assign);

            // 失败任务
            var approvalAssign = CreateApprovalAssign(ctx);
            var assignmentRepository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            assignmentRepository.CreateApprovalAssign(ctx.BOSContext, assign, approvalAssign);

            // 发送消息提醒
            var mobileMessageRepository = RepositoryFactory.GetService<IMobileMessageRepository>(ctx.BOSContext);
            // ctx.BOSBill was cleared in the Execute delegate before this runs, so the message is
            // sent without bill data.
            mobileMessageRepository.SendAssignmentMessage(ctx.BOSContext, ctx.BusinessInfo, ctx.BOSBill, assign, null);
        }

        /// <summary>
        /// Builds the assignment header: ids from the running instances, unconsulted status, the
        /// context user as sender, node and action names, the earlier approval task id, and a new
        /// GUID in YZJMsgId.
        /// </summary>
        private Assign CreateAssign(ActionEventContext ctx)
        {
            // The earlier approval task id is looked up from the back activity instances of the
            // current activity.
            var preAssignId = GetPrePreApprovalAssignId(ctx);
            var systemDateTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext);

            var result = new Assign(new DynamicObject(Kingdee.BOS.Workflow.Assignment.Assign.AssignItemType))
            {
                ProcessInstanceId = ctx.ProcessInstanceId,
                ActivityInstanceId = ctx.ActivityInstanceId,
                ActionEventId = this.ActionEventId,
                CreateTime = systemDateTime,
                Status = AssignStatus.UnConsult,
                SenderId = ctx.BOSContext.UserId.ToString(),
                ActivityName = ctx.Activity.Activity.DisplayName,
                AssignName = this.DisplayName,
                PreApprovalAssignId = preAssignId,
                YZJMsgId = System.Guid.NewGuid().ToString()
            };
            return result;
        }

        /// <summary>
        /// Fills title, content and receivers. Receivers come from three sources and fall back to
        /// the context user, so the user lookup always gets at least one member.
        /// </summary>
        private void SetReceivers(ActionEventContext ctx, Assign assign)
        {
            // 失败消息
            var title = GetTitle(ctx);
            // A failure text longer than 2000 is written to the log in full before being cut to
            // 2000 with "..." for the task content.
            if (this._failMessage.Length > 2000)
            {
                LoggerWithContext.Info(ctx.BOSContext, "WF", _failMessage);
            }
            var content = StringUtils.SubStr(this._failMessage, ctx.BOSContext, 2000, "...");

            var receivers = new List<IMember>();
            // 发送代办给上一节点审批人
            if (SendAssignToPreUser == null || SendAssignToPreUser.GetValue(ctx))
            {
                // A null SendAssignToPreUser counts as enabled, and the user added here is the
                // context user.
                receivers.Add(new UserMember() { Id = ctx.BOSContext.UserId.ToString() });   //默认的处理人，当前用户,部分测试环境无用户
            }
            var exAssignUser = ExAssignUser == null ? null : ExAssignUser.GetValue(ctx);
            // 扩展的代办处理用户
            if (!string.IsNullOrWhiteSpace(exAssignUser))
            {
                // Empty entries are dropped, so "1001,,1002" yields two user ids, which are taken
                // as they are.
                var userIds = exAssignUser.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                Array.ForEach(userIds, userId =>
                {
                    receivers.Add(new UserMember() { Id = userId });
                });
            }
            var exAssignRole = ExAssignRole == null ? null : ExAssignRole.GetValue(ctx);
            // 扩展的代办处理角色
            if (!string.IsNullOrWhiteSpace(exAssignRole))
            {
                var roleIdTexts = exAssignRole.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                // Each role id must parse as Int64; a non-numeric entry makes Convert.ToInt64
                // throw before any task is stored.
                var roleIds = roleIdTexts.Select(o => Convert.ToInt64(o)).ToArray();
                foreach (var roleId in roleIds)
                {
                    var role = new Role { Id = roleId };
                    //不再判断配置些角色是否有和单据组织关联，即便存在也进行消息提醒
                    var users = ServiceHelper.GetService<IPermissionService>().GetUserInRole(ctx.BOSContext, role);
                    users.ForEach(user =>
                    {
                        receivers.Add(new UserMember() { Id = user.Id.ToString() });
                    });
                }
            }

            // Fallback for when the previous-user option is off and the extra users and roles
            // yield nobody.
            if (receivers.Count == 0)
            {
                receivers.Add(new UserMember() { Id = ctx.BOSContext.UserId.ToString() });
            }

            //构建处理人信息，姓名信息需要写表
            var userDetails = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext).GetUserList(ctx.BOSContext, receivers);

            // Only users returned by the repository become receivers; their names are joined with
            // commas and cut to 510 with "...".
            assign.ReceiverNames = string.Join(",", userDetails.Select(o => o.Name));
            assign.ReceiverNames = StringUtils.SubStr(assign.ReceiverNames, ctx.BOSContext, 510, "...");

            // Every receiver gets the same title and the same truncated content, and each user id
            // must convert to Int64.
            userDetails.ForEach(user =>
            {
                assign.Receivers.Add(new Receiver
                {
                    ReceiverId = Convert.ToInt64(user.Id),
                    Title = title,
                    Content = content
                });
            });
        }

        /// <summary>
        /// 创建代办处理结果
        /// </summary>
        /// <param name="ctx"></param>
        private ApprovalAssign CreateApprovalAssign(ActionEventContext ctx)
        {
            // The result set takes form id and key from the arguments and the output variable
            // name; forwarding and locking are disabled and batch handling is allowed.
            var result = new ApprovalAssign(new DynamicObject(ApprovalAssign.ApprovalAssignType));

            result.ObjectTypeId = this.FormId?.GetValue(ctx);
            result.KeyValue = this.FormKey?.GetValue(ctx);

            // Only a variable expression yields a name; any other expression type gives an empty
            // name.
            VariableExpression expression = this.VariableName.Expression as VariableExpression;
            result.VariableName = expression == null ? string.Empty : expression.VariableName;

            result.IsAllowForward = false;
            result.IsAllowLock = false;
            result.IsAllowBatchDeal = true;

            var approveActions = new List<AssignResult>();
            // In approval processes the first option reuses the result of the approval task on
            // this activity instance and falls back to Agree; other processes always default to
            // Agree. This first option carries the name and code of the failed operation.
            if (ctx.Process.Process.ProcessType == ProcessType.Approve.ToString())
            {
                var assignRepos = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
                var lastApproveAssign = assignRepos.GetApprovalAssignByAct(ctx.BOSContext, ctx.ProcessInstanceId, ctx.ActivityInstanceId);
                approveActions.Add(new AssignResult
                {
                    Id = lastApproveAssign == null ? ApprovalAssignResult.Agree.ToString() : lastApproveAssign.Result,
                    Name = this._operation.OperationName,
                    OperationKey = this._operation.Operation,
                });
                result.DefaultResult = lastApproveAssign == null ? ApprovalAssignResult.Agree.ToString() : lastApproveAssign.Result;
            }
            else
            {
                approveActions.Add(new AssignResult
                {
                    Id = ApprovalAssignResult.Agree.ToString(),
                    Name = this._operation.OperationName,
                    OperationKey = this._operation.Operation,
                });
                result.DefaultResult = ApprovalAssignResult.Agree.ToString();
            }

            // The terminate option maps to AbortProcInst, which Execute treats as an abort
            // request.
            approveActions.Add(new AssignResult
            {
                Id = ApprovalAssignResult.Terminate.ToString(),
                Name = new LocaleValue(ResManager.LoadKDString("流程终止", "002406030034423", SubSystemType.FORM), ctx.BOSContext.UserLocale.LCID),
                OperationKey = "AbortProcInst",
                bSave = 1
            });
            // Approval processes also get a terminate-and-unaudit option mapped to
            // AbortWithUnAuditProcInst.
            if (ctx.Process.Process.ProcessType == ProcessType.Approve.ToString())
            {
                approveActions.Add(new AssignResult
                {
                    Id = "DissentUnAudit",
                    Name = new LocaleValue(ResManager.LoadKDString("流程终止且反审核", "002406030034424", SubSystemType.FORM), ctx.BOSContext.UserLocale.LCID),
                    OperationKey = "AbortWithUnAuditProcInst",
                    bSave = 1
                });
            }
            result.ApprovalAction = new AssignResultCollection(approveActions);
            // The deal time is the server system time from the time service.
            result.DealTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext);

            return result;
        }

        private string GetPrePreApprovalAssignId(ActionEventContext ctx)
        {
            var assignRepos = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            return assignRepos.GetPreApprovalAssignId(ctx.BOSContext, ctx.ProcessInstanceId, ctx.ActivityInstance.BackActivityInstanceIds);
        }

        /// <summary>
        /// Builds the task title from the form name, a "{key}" placeholder for the bill-number
        /// field and the operation name. For form "Order", field key FBillNo and operation "Audit",
        /// the template reads "Order{FBillNo}…Audit…", and DynamicText then replaces the
        /// placeholder with the field value from the workflow context.
        /// </summary>
        private string GetTitle(ActionEventContext ctx)
        {
            var billNoField = ctx.BusinessInfo.GetBillNoField();
            var formName = ctx.BusinessInfo.GetForm().Name.ToString();
            // Without a resolved operation, the action's display name is used.
            var operationName = this._operation == null ? DisplayName.ToString() : this._operation.OperationName.ToString();

            //单据的编码字段取值(此处取到的只是key)
            var billNoPlaceholder = billNoField == null ? "" : "{" + billNoField.Key + "}";
            //XXX单据（“XXX{字段Key}”）自动执行操作“XXXXX”失败，请处理
            var template = string.Format(ResManager.LoadKDString("{0}{1}自动执行{2}失败，请处理", "002534030016990", SubSystemType.WF), formName, billNoPlaceholder, operationName);

            //转换单据编码字段Key
            var dynamicContext = new WorkflowDynamicContext(ctx);
            var dynamicText = new DynamicText(template);
            // The parsed title is then cut with "..." to the limit of 50 * 3 = 150 passed to
            // SubStr.
            var parsedTitle = dynamicText.Parse(dynamicContext);

            //广播标题消息(50编码中文字符)
            return StringUtils.SubStr(parsedTitle, ctx.BOSContext, 50 * 3, "...");

        }

        /// <summary>
        /// Produces one line per record in the before-snapshot: the bill number (or the primary key
        /// when the number is blank), the status before the operation, and the status from the
        /// after-snapshot under the same key. Errors while building are logged, and the lines built
        /// so far are returned.
        /// </summary>
        private String GetOperationStatusMessage(Context ctx
            , Dictionary<string, String[]> dictBeforeBilNoStatus                    //k:pkval,v对表Form['单据编码','单据状态']
            , Dictionary<string, String> dictAfterBilNoStatus                       //k:pkval,在操作后的单据状态
            )

        {
            // When only the before-snapshot is empty, the loop below is skipped and the result is
            // also empty.
            if (ListUtils.IsEmpty(dictBeforeBilNoStatus) && ListUtils.IsEmpty(dictAfterBilNoStatus)) { return string.Empty; }

            StringBuilder sb = new StringBuilder();
            string billNo = string.Empty;
            string beforeStatus = string.Empty;
            string afterStatus = string.Empty;

            try
            {
                if (!ListUtils.IsEmpty(dictBeforeBilNoStatus))
                {
                    foreach (var kvBeforeBilNoStatus in dictBeforeBilNoStatus)
                    {
                        if (!StringUtils.IsEmpty(kvBeforeBilNoStatus.Key)) //key=单据主键
                        {
                            //单据编码字段如果设置了允许为空，那么在执行审核之前没有过审核，单据编码会出现为空
                            if (dictBeforeBilNoStatus[kvBeforeBilNoStatus.Key] != null && dictBeforeBilNoStatus[kvBeforeBilNoStatus.Key].Length == 2)
                            {
                                //【0】是单据编码，【1】是单据执行操作前的状态
                                billNo = string.IsNullOrWhiteSpace(dictBeforeBilNoStatus[kvBeforeBilNoStatus.Key][0]) ? kvBeforeBilNoStatus.Key : dictBeforeBilNoStatus[kvBeforeBilNoStatus.Key][0];
                                if (!StringUtils.IsEmpty(dictBeforeBilNoStatus[kvBeforeBilNoStatus.Key][1]))
                                {
                                    beforeStatus = dictBeforeBilNoStatus[kvBeforeBilNoStatus.Key][1];
                                }

                            }

                            // The after-status is matched by the same primary key as the before
                            // entry.
                            if (!ListUtils.IsEmpty(dictAfterBilNoStatus) && dictAfterBilNoStatus.ContainsKey(kvBeforeBilNoStatus.Key))
                            {
                                afterStatus = dictAfterBilNoStatus[kvBeforeBilNoStatus.Key];
                            }
                            sb.AppendLine(string.Format(ResManager.LoadKDString("单据编号：{0}，执行操作前单据状态：{1}，执行操作后单据状态：{2}。", "002529000009558", SubSystemType.FORM), billNo, beforeStatus, afterStatus));
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "WF", "GetOperationStatusMessage error", ex);
            }

            return sb.ToString();

        }


        #region 通用方法



        /// <summary>
        /// 执行日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            // Builds the node's execute-log entry from the fields Execute set: a "-1" entry when
            // no operation code is configured, otherwise one entry with the success or failure
            // text, picked by the success flag.
            var result = new JSONObject();

            if (OperationNumber == null)
            {
                result.Add("-1", ResManager.LoadKDString("未配置可执行的服务！", "002534030016972", SubSystemType.WF));
                return result;
            }

            string operationNumbers = this.OperationNumber.GetValue(ctx);

            if (string.IsNullOrWhiteSpace(operationNumbers))
            {
                result.Add("-1", ResManager.LoadKDString("未配置可执行的服务！", "002534030016972", SubSystemType.WF));
            }
            else
            {
                if (this._invokeOperationSuccess)
                {
                    result.Add(ResManager.LoadKDString("服务执行结果", "002534030016978", SubSystemType.WF), this._successMessage);
                }
                else
                {
                    result.Add(ResManager.LoadKDString("服务执行结果", "002534030016978", SubSystemType.WF), this._failMessage);
                }
            }

            return result;
        }


        #endregion

        /// <summary>
        /// 初始化默认参数
        /// </summary>
        public override void InitDefault()
        {
            // The defaults bind form id and key to the execute inputs FormId and KeyValue and the
            // result to the data variable ActionResult, whose name CreateApprovalAssign reads
            // back.
            base.InitDefault();

            FormId = new InArgument<string>()
            {
                Expression = new VariableExpression(VariableScope.ExecuteInput, "FormId")
            };
            FormKey = new InArgument<string>()
            {
                Expression = new VariableExpression(VariableScope.ExecuteInput, "KeyValue")
            };

            VariableName = new OutArgument<string>()
            {
                Expression = new VariableExpression(VariableScope.Data, "ActionResult")
            };
        }



        protected override void InitDisplayName()
        {
            // The display name is loaded in the user's language; GetTitle and CreateAssign use it.
            base.DisplayName = MultiLangUtil.LoadUseLanguageValue(BOSContext, "服务", "002534030023899", SubSystemType.WF);
        }

        /// <summary>
        /// 验证操作信息
        /// </summary>
        /// <param name="stream"></param>
        public override void Validate(ValidationStream stream)
        {
            // No checks are added beyond the base validation.
            base.Validate(stream);
        }

        public override void Assign(WorkflowElement consultElement)
        {
            // consultElement must be an InvokeOperationAction. Every argument property is taken
            // from it before the base assigns its own state.
            InvokeOperationAction action = consultElement as InvokeOperationAction;
            OperationNumber = action.OperationNumber;
            IsAsyncOperation = action.IsAsyncOperation;
            FormId = action.FormId;
            FormKey = action.FormKey;
            VariableName = action.VariableName;
            SendAssignToPreUser = action.SendAssignToPreUser;
            ExAssignUser = action.ExAssignUser;
            ExAssignRole = action.ExAssignRole;
            base.Assign(consultElement);
        }
    }
}
