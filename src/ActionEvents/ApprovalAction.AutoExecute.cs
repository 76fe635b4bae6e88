/*
 * Decides whether an approval node can be approved automatically because its receivers already
 * handled earlier steps of the same path, and then performs that automatic approval.
 * IsAutoExcuteByBackActinstIdAndSupportReject reads the activity instance's back chain and calls
 * LineSimplify to drop the steps undone by rejects or activations. It then asks the assignment
 * service whether the current receivers match the handlers of the steps that remain. AutoExecute
 * checks required fields, writes approved items (one per receiver under countersign rules,
 * otherwise one), optionally runs a bill operation through ExtcuteOperation, finishes the assign
 * and may sleep or wake the process. The methods share AutoExecuteLog and
 * assign.AutoExecutedReceivers.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.BusinessVersion;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.DataEntity.Operations.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FormElement.List.ListColumn;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Core.Operation;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Permission;
using Kingdee.BOS.Permission.DataEntity;
using Kingdee.BOS.Reflection;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Resource.KeyConst;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Common.Metadata;
using Kingdee.BOS.Workflow.Config;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.DesignTime.Config;
using Kingdee.BOS.Workflow.DesignTime.Utils;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow.Interface;
using Kingdee.BOS.Workflow.Extends.Common;
using System.Text;
using Kingdee.BOS.Workflow.Providers;
using Kingdee.BOS.Workflow.Extends;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public partial class ApprovalAction : ActionEvent, ISupportInitialize
    {
        /// <summary>
        /// 判断是否允许跳级自动审批（在前面节点有驳回的情况下）
        /// </summary>>
        /// <param name="receiverIds">当前节点审批人id集合</param>
        /// <returns>判断该节点是否自动执行</returns>
        private bool IsAutoExcuteByBackActinstIdAndSupportReject(ActionEventContext ctx, List<long> receiverIds, out List<long> assignHandlers)
        {
            // The same assignment service supplies the reject records and the final handler match,
            // so both use the same BOS context.
            Kingdee.BOS.Workflow.Contracts.IAssignmentService service = ServiceFactory.GetService<Kingdee.BOS.Workflow.Contracts.IAssignmentService>(ctx.BOSContext);
            List<long> matchedHandlerIds = new List<long>();
            // Each comma-separated entry is expected as "actInstId:actId"; entries that do not
            // split into exactly two parts are dropped below.
            var canBackActinst = ctx.ActivityInstance.BackActivityInstanceIds.Split(',');
            // Each tuple is (activity instance id, flag): LineSimplify treats false as a reject
            // and true as an activation.
            var rejectActInstList = service.GetRejectActInstList(ctx.BOSContext, ctx.ProcessInstanceId); // 6/16新增  例如：{"3222334":true, "22455":false} 如果是true就激活， 如果是false就驳回到2
            // The first tuple is taken as the most recent reject or activation; with no records an
            // empty id is used.
            var lastRejectActInstId = rejectActInstList.Count == 0 ? "" : rejectActInstList.First().Item1; // 6/16新增  最后一次操作的BackActionId
            var canAutoExecute = false;
            // Example: "100:1,205:3" gives [{ActInstId 100, ActId 1}, {ActInstId 205, ActId 3}],
            // kept in chain order.
            var allBackInstanceActs = canBackActinst.Select(p => p.Split(':')).Where(p => p.Length == 2).Select(p => new ActInstInfo()
            {
                ActId = p[1],
                ActInstId = p[0]
            }).ToList();
            // Returns false with an empty handler list when the latest reject or activation record
            // is the last step of the back chain.
            if (allBackInstanceActs.Any() && allBackInstanceActs.Last().ActInstId == lastRejectActInstId) //如果最后一次操作的BackActionId等于上一次的审批环节ID，则不自动执行；因为显示的上一层级能看到数据的
            {
                assignHandlers = matchedHandlerIds;
                return false;
            }
            // Only the activity instances left after rejected or activated segments are removed
            // take part in the handler match.
            var lineActInstIds = LineSimplify(ctx, allBackInstanceActs, rejectActInstList);
            // The originator shortcut needs both process flags and at least one remaining step on
            // the simplified line.
            if (ctx.Process.Process.MultiPeopleAutoExecute && lineActInstIds.Any() && ctx.Process.Process.AutoExecuteSponsor)//本环节的审批人之前在第一个节点审批过，自动执行流程发起人审批
            {
                // The entry with ActId "1" is treated as the start activity; without it the code
                // falls through to the general match below.
                var firstNode = allBackInstanceActs.FirstOrDefault(r => r.ActId == "1");//获取流程首环节，即流程发起活动
                //只有节点发起人和节点审批人包含流程发起人时才自动执行
                if (firstNode != null && lineActInstIds.Contains(firstNode.ActInstId) && receiverIds.Contains(ctx.ProcessInstance.OriginatorId))
                {
                    // The originator is always the first assigned handler in this branch.
                    canAutoExecute = true;
                    assignHandlers = new List<long>() { ctx.ProcessInstance.OriginatorId };

                    //判断所有之前发送节点有相同审批人的节点（自动审批后如果和全部关联，存在会追加审核校验，如果这里面审批人和流程发起人也相同，就会重复追加发起人）
                    if (service.IsAutoExcuteByBackActinstId(ctx.BOSContext, lineActInstIds, receiverIds, out matchedHandlerIds))
                    {
                        // Handlers matched on earlier steps are appended, and Distinct keeps the
                        // originator from appearing twice when they also matched.
                        assignHandlers.AddRange(matchedHandlerIds);
                        assignHandlers = assignHandlers.Distinct().ToList();
                    }
                    // Returns true whether or not the second match succeeded; the handler list
                    // holds at least the originator.
                    return canAutoExecute;
                }
            }
            // General case: auto-execution happens only when the service finds the receivers among
            // the handlers of the remaining steps.
            if (lineActInstIds.Any() && service.IsAutoExcuteByBackActinstId(ctx.BOSContext, lineActInstIds, receiverIds, out matchedHandlerIds))
            {
                canAutoExecute = true;
            }
            // Holds whatever the service reported through its out parameter, or the empty list if
            // the service was never called.
            assignHandlers = matchedHandlerIds;
            return canAutoExecute;


        }
        /// <summary>
        /// Rebuilds the back chain, dropping the segments that a reject or an activation made void,
        /// and returns the surviving instance ids in order. Example with entries (inst:act) 10:1,
        /// 20:2, 30:3, 40:2, 50:4 and a reject record for 30: at 30 the result is [10,20,30]. The
        /// next act is 2, found at index 1, so the result becomes [10]. Then 40 and 50 are added,
        /// giving [10,40,50].
        /// </summary>
        private List<string> LineSimplify(ActionEventContext ctx, List<ActInstInfo> backActs, List<Tuple<string, bool>> rejectActInstList)
        {
            // An empty chain yields an empty list, which makes both callers' Any() checks fail.
            if (backActs.Count == 0)
            {
                return new List<string>();
            }
            List<ActInstInfo> result = new List<ActInstInfo>();
            for (var i = 0; i < backActs.Count; i++)
            {
                var act = backActs[i];
                result.Add(act);
                // Only the first record for an instance id is used; null means the step was never
                // rejected or activated.
                var line = rejectActInstList.FirstOrDefault(o => o.Item1 == act.ActInstId);//活动链中是否有驳回记录操作，有则去掉
                if (line != null)
                {
                    if (!line.Item2)//如果是驳回,启动上一步操作
                    {
                        // A reject on the last entry has no step after it, so only that entry is
                        // removed.
                        if (backActs.Count > i + 1)
                        {
                            var nextAct = backActs[i + 1];
                            var firstSameActIndex = -1;
                            // The loop does not break, so firstSameActIndex ends at the earliest result
                            // entry with the same ActId; everything from there on is removed.
                            for (int j = result.Count - 1; j >= 0; j--)
                            {
                                if (result[j].ActId == nextAct.ActId)
                                {
                                    firstSameActIndex = j;
                                }

                            }
                            if (firstSameActIndex != -1)//如果在之前能找到相同节点，则先删除之前相同节点的数据，再删除本身重复的数据，否则仅删除本身内容
                            {
                                // Removes the earlier occurrence of the rejected-to activity and
                                // everything after it, including the current entry; the next entry
                                // is added again on the following iteration.
                                result.RemoveRange(firstSameActIndex, result.Count - firstSameActIndex);
                            }
                            else
                            {
                                // When the rejected-to activity does not occur earlier, only the
                                // current entry is dropped.
                                result.Remove(result.Last());
                            }
                        }
                        else
                        {
                            result.Remove(result.Last());
                        }
                    }
                    else //如果是激活
                    {
                        result.Remove(result.Last());//删除前面一条再激活会导致节点共联失效，变回单独审批模式
                        if (backActs.Count > i + 1)//如果存在上一环节，则为激活操作，激活操作找到的上一环节是其本身，将i指针后移，跳过本身
                        {
                            // Together with the loop's own increment, this skips the next entry
                            // entirely. Example: with an activation record on 20 in 10, 20, 30,
                            // 40, the result is [10, 40].
                            i = i + 1;
                        }
                    }

                }
            }
            // Only instance ids are returned; the activity ids served only for matching
            // rejected-to nodes.
            return result.Select(o => o.ActInstId).ToList();
        }

        /// <summary>
        /// 自动执行审批操作
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="assign"></param>
        /// <param name="policy"></param>
        /// <param name="autoApprovalItem"></param>
        /// <param name="assignResultId"></param>
        /// <param name="intersectReceivers"></param>
        private bool AutoExecute(ActionEventContext ctx, Assign assign, ApprovalAssign policy, ApprovalItem autoApprovalItem, string assignResultId, List<long> intersectReceivers)
        {
            // Set when the process is put to sleep here; it stops the wake-up at the end of the
            // method.
            var isNeedSleep = false;
            // The approval action chosen for the auto result supplies the opinion, name, type and
            // optional operation key.
            var assignResult = policy.ApprovalAction.FirstOrDefault(p => p.Id.Equals(assignResultId));
            var assignService = ServiceFactory.GetService<Kingdee.BOS.Workflow.Contracts.IAssignmentService>(ctx.BOSContext);
            // These option values give the required-field check the activity, assign and process
            // instance it runs for.
            var option = OperateOption.Create();
            option.SetVariableValue("ActivityId", ctx.ActivityId);
            option.SetVariableValue("AssignId", assign.AssignId);
            option.SetVariableValue("ProcInstId", assign.ProcessInstanceId);
            // Only the first active object of the bill is validated.
            var checkRequiredResult = assignService.ValidateMustInput(ctx.BOSContext, ctx.BusinessInfo, new object[] { ctx.BOSBill.ActiveObject[0] }, option);
            // A required-field failure is written both to the workflow log and to the action event
            // error log, and returns false before any approval item is written.
            if (!ListUtils.IsEmpty(checkRequiredResult))
            {
                ServiceProvider.LogService.WriteLog(ctx.BOSContext, new WfLog()
                {
                    LogType = LogType.Error,
                    Module = WorkflowModule.Approval,
                    ProcInstId = assign.ProcessInstanceId,
                    ActInstId = assign.ActivityInstanceId,
                    Description = ResManager.LoadKDString("必录校验不通过，自动审核失败。", "002529030042145", SubSystemType.WORKFLOW) + string.Join(",", checkRequiredResult.Select(m => m.Message)),
                    AssignId = assign.AssignId,
                    AppendProcInfo = false
                }, true);

                var service = ServiceFactory.GetService<Kingdee.BOS.Workflow.Contracts.IAssignmentService>(ctx.BOSContext);
                service.WriteActionEventErrorLog(ctx.BOSContext, null, ctx.ActivityInstanceId, ResManager.LoadKDString("必录校验不通过，自动审核失败。", "002529030042145", SubSystemType.WORKFLOW) + string.Join(",", checkRequiredResult.Select(m => m.Message)));
                return false;
            }
            // One timestamp is used for open and completion times of every item written in this
            // call.
            DateTime currentDatetime = GetSystemDateTime(ctx.BOSContext);

            #region 合并receiver审批，根据审批意见来分类型做入库处理
            IDBService dbservice = ServiceHelper.GetService<IDBService>();
            IAssignmentRepository repository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            // Initialised here so the countersign loop can call Contains and Add without a null
            // check.
            if (assign.AutoExecutedReceivers == null)
            {
                assign.AutoExecutedReceivers = new List<long>();
            }
            // The opinion falls back to the result name when no default is configured; the
            // auto-approval suffix is appended to it in both paths.
            string defaultValue = assignResult.OpinionDefaultValue;
            if (StringUtils.IsEmpty(defaultValue))
            {
                defaultValue = assignResult.Name.ToString();
            }
            // Non-empty rules mean countersign handling: receivers are approved one by one until
            // the policy reports the condition met.
            if (policy.Rule != null && policy.Rule.Count > 0)
            {
                var countersignMet = false;
                for (var j = 0; j < intersectReceivers.Count; j++)
                {
                    var receiverId = intersectReceivers[j];
                    // A positive configured post id wins; otherwise the first post of the first
                    // receiver is used.
                    var autoExecutePostId = repository.GetAutoExecutePostId(ctx.BOSContext, receiverId, policy.AssignId);
                    // A passed autoApprovalItem is reused and refilled for every receiver, keeping
                    // its own id and receiver; otherwise each receiver gets a new item with a
                    // fresh sequence id.
                    var mulitPeopleApprovalItem = autoApprovalItem ?? new ApprovalItem
                    {
                        ApprovalItemId = dbservice.GetSequenceString(1)[0],
                        ApprovalAssignId = policy.ApprovalAssignId,
                        ReceiverId = receiverId
                    };
                    mulitPeopleApprovalItem.OpenTime = currentDatetime;
                    mulitPeopleApprovalItem.ReadStatus = ReadStatus.Read;
                    mulitPeopleApprovalItem.Status = Kingdee.BOS.Workflow.Models.EnumStatus.ApprovalItemStatus.APPROVED;
                    mulitPeopleApprovalItem.ReceiverPostId = autoExecutePostId > 0 ? autoExecutePostId : assign.Receivers[0].ReceiverPosts[0].ReceiverPostId;
                    mulitPeopleApprovalItem.ActionResult = assignResultId;
                    mulitPeopleApprovalItem.ResultName = assignResult.Name;
                    mulitPeopleApprovalItem.Disposition = $"{defaultValue}{ParamterHelper.GetAutoApprovalContent(ctx.BOSContext)}";
                    mulitPeopleApprovalItem.CompletedTime = currentDatetime;
                    mulitPeopleApprovalItem.Automatic = true;
                    mulitPeopleApprovalItem.AssignId = assign.AssignId;
                    mulitPeopleApprovalItem.ActionResultType = assignResult.ApprovalType;
                    var tempResultid = mulitPeopleApprovalItem.ActionResult;
                    var tempResultDisposition = mulitPeopleApprovalItem.Disposition;
                    // The policy is checked with this item counted as approved; the result and
                    // opinion go in by reference.
                    countersignMet = repository.CheckApprovalPolicy(ctx.BOSContext, mulitPeopleApprovalItem, policy, ref tempResultid, ref tempResultDisposition, true);
                    if (countersignMet)
                    {
                        //存在操作，则需要先执行操作再入库
                        if (!string.IsNullOrEmpty(assignResult.OperationKey))
                        {
                            // The item is stored only if the operation succeeds; on failure
                            // nothing is saved for this receiver.
                            var isSuccess = ExtcuteOperation(ctx, assignResult, receiverId, assign, policy, mulitPeopleApprovalItem);
                            if (isSuccess)
                            {
                                repository.SaveApprovalItem(ctx.BOSContext, mulitPeopleApprovalItem);
                            }
                            else
                            {
                                countersignMet = false;
                                // Both branches record the receiver and stop the loop.
                                if (assign.AutoExecutedReceivers.Contains(receiverId))
                                {
                                    // A failed operation stops the loop with countersignMet false,
                                    // which leads to the sleep branch below.
                                    break;
                                }
                                else
                                {
                                    assign.AutoExecutedReceivers.Add(receiverId);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            repository.SaveApprovalItem(ctx.BOSContext, mulitPeopleApprovalItem);
                        }
                        // Once the countersign condition is met the assign is finished and the loop
                        // stops, so later receivers get no item.
                        repository.Finish(ctx.BOSContext, assign.AssignId);
                        // Closes the approval assign with the chosen result id, name and this
                        // item's opinion.
                        repository.FinishApprovalAssign(ctx.BOSContext, policy.ApprovalAssignId, assignResult.Id, assignResult.Name, mulitPeopleApprovalItem.Disposition);
                        break;
                    }
                    else
                    {
                        // With the condition still unmet, the approval is stored and the receiver
                        // recorded, and the loop moves on to the next receiver.
                        repository.SaveApprovalItem(ctx.BOSContext, mulitPeopleApprovalItem);
                        if (!assign.AutoExecutedReceivers.Contains(receiverId))
                        {
                            assign.AutoExecutedReceivers.Add(receiverId);
                        }
                    }
                }

                // This is also reached with an empty receiver list, since countersignMet starts
                // false.
                if (!countersignMet)//会签条件未满足
                {
                    AutoExecuteLog.Add(ResManager.LoadKDString("自动审批失败：会签未完成", "002529030032986", SubSystemType.WORKFLOW));


                    // The process sleeps and notifications go to the current context user and the
                    // mobile channel; isNeedSleep blocks the wake-up below.
                    ctx.Sleep();
                    isNeedSleep = true;//不需要唤醒
                    SendMessage(ctx, assign, ctx.BOSContext.UserId);
                    SendMobileMessage(ctx, assign, null);
                }
            }
            else
            {
                // Without rules only the first intersecting receiver is approved; the list must
                // hold at least one id.
                var autoExecutePostId = repository.GetAutoExecutePostId(ctx.BOSContext, intersectReceivers[0], policy.AssignId);
                var approvalItem = new ApprovalItem
                {
                    ApprovalItemId = dbservice.GetSequenceString(1)[0],
                    ApprovalAssignId = policy.ApprovalAssignId,
                    OpenTime = currentDatetime,
                    ReadStatus = ReadStatus.Read,
                    Status = Kingdee.BOS.Workflow.Models.EnumStatus.ApprovalItemStatus.APPROVED,
                    ReceiverId = intersectReceivers[0],
                    ReceiverPostId = autoExecutePostId > 0 ? autoExecutePostId : assign.Receivers[0].ReceiverPosts[0].ReceiverPostId,
                    ActionResult = assignResultId,
                    ResultName = assignResult.Name,
                    Disposition = $"{defaultValue}{ParamterHelper.GetAutoApprovalContent(ctx.BOSContext)}",
                    CompletedTime = currentDatetime,
                    Automatic = true,
                    AssignId = assign.AssignId,
                    ActionResultType = assignResult.ApprovalType
                };

                //存在操作，则需要先执行操作再入库
                if (!string.IsNullOrEmpty(assignResult.OperationKey))
                {
                    // If the operation fails, nothing is saved or finished: the process sleeps,
                    // the sender is notified, and true is returned.
                    var isSuccess = ExtcuteOperation(ctx, assignResult, intersectReceivers[0], assign, policy, approvalItem);
                    if (!isSuccess)
                    {
                        ctx.Sleep();
                        isNeedSleep = true;
                        // SenderId is parsed as a long here, so it must hold a numeric user id.
                        SendMessage(ctx, assign, long.Parse(assign.SenderId));
                        SendMobileMessage(ctx, assign, null);
                        return true;
                    }
                }
                // Order matters: the item is saved, the assign finished, the approval assign
                // closed, and then the write-back runs with the saved item.
                repository.SaveApprovalItem(ctx.BOSContext, approvalItem);
                repository.Finish(ctx.BOSContext, assign.AssignId);
                repository.FinishApprovalAssign(ctx.BOSContext, policy.ApprovalAssignId, assignResult.Id, assignResult.Name, approvalItem.Disposition);
                SubmitWriteBack(ctx, assign, policy, approvalItem);
            }

            // Clears the process instance's specified activity handler after the approval is
            // recorded.
            ctx.ProcessInstance.SpecifyActivityHandler = null;
            //审批流模式不设置审批结果变量
            if (ctx.Process.Process.ProcessType != "Approvalflow")
            {
                // The activity-level variable is tried first and the process-level variable only
                // if that fails; any exception becomes a WorkflowException naming the variable.
                try
                {
                    //更新活动实例级变量
                    if (!((ElementInstance)ctx.ActivityInstance).TrySetMember(policy.VariableName, assignResultId))
                    {
                        ((ElementInstance)(ctx.ProcessInstance)).TrySetMember(policy.VariableName, assignResultId);
                    }
                }
                catch
                {
                    throw new WorkflowException(ResManager.LoadKDString("设置变量失败,没找到对应的变量：key = ", "002524030016201", SubSystemType.WORKFLOW) + policy.VariableName);
                }

            }
            // The process is woken only when it was not put to sleep above and an operation or a
            // write-back key is configured; Sleep followed by WakeupAsync resumes it
            // asynchronously.
            if (!isNeedSleep)
            {
                //存在操作或设置了回写键时唤醒流程实例
                if (!string.IsNullOrEmpty(assignResult.OperationKey)
                || new[] { ApprovalItemWriteKey, ApprovalOpinionWriteKey, ApprovaltimeWriteKey, ApprovalUsersWriteKey, NodeNameWriteKey }
                    .Any(writeKey => writeKey != null && !string.IsNullOrWhiteSpace(writeKey.GetValue(ctx)))
                )
                {
                    ctx.Sleep();
                    ctx.WakeupAsync();
                }
            }
            #endregion
            // Returns true even when the countersign condition was not met; only the
            // required-field failure returns false.
            return true;
        }

        /// <summary>
        /// Runs the approval result's bill operation on the current bill as executeUserId and
        /// reports success; outcome messages are appended to AutoExecuteLog and written to the
        /// workflow log.
        /// </summary>
        private bool ExtcuteOperation(ActionEventContext actionEventContext, AssignResult assignResult, long executeUserId,
           Assign assign, ApprovalAssign approvalAssign, ApprovalItem approvalItem)
        {
            // The operation runs under a context whose UserId is the receiver, so it executes as
            // that user.
            var actionEventContextBOSContext = CloneContext(actionEventContext.BOSContext);
            actionEventContextBOSContext.UserId = executeUserId;

            IMetaDataService metaDataService = ServiceFactory.GetService<IMetaDataService>(actionEventContextBOSContext);
            var formId = FormId.GetValue(actionEventContext);
            FormMetadata formMetadata = (FormMetadata)metaDataService.Load(actionEventContextBOSContext, formId, true);
            // The operation key is matched against the form's operations without regard to case.
            var formOperation = formMetadata.BusinessInfo.GetForm().FormOperations.FirstOrDefault(item => StringUtils.EqualsIgnoreCase(item.Operation, assignResult.OperationKey));
            var operationKey = assignResult.OperationKey;
            // An unknown operation key is logged and returns false before the bill is loaded.
            if (formOperation == null)
            {
                AutoExecuteLog.Add(ResManager.LoadKDString("自动审批失败：操作不存在", "002529030032987", SubSystemType.WORKFLOW) + operationKey);
                WriteAutoExecuteWFLog(actionEventContextBOSContext, assign, AutoExecuteLog, false);
                return false;
            }

            IWFInvokeOperationService invokeOperationService = ServiceFactory.GetService<IWFInvokeOperationService>(actionEventContextBOSContext);
            IViewService viewService = ServiceFactory.GetService<IViewService>(actionEventContextBOSContext);
            var formKey = FormKey.GetValue(actionEventContext);
            // The bill is loaded by the form key value, which is later used as the primary key to
            // read the status after the operation.
            var dynamicObj = viewService.LoadSingle(actionEventContextBOSContext, formKey, formMetadata.BusinessInfo.GetDynamicObjectType());

            BillDataService billDataService = new BillDataService();
            Kingdee.BOS.Workflow.Contracts.IAssignmentService assignmentService = ServiceFactory.GetService<Kingdee.BOS.Workflow.Contracts.IAssignmentService>(actionEventContextBOSContext);
            // The status before the operation is kept for the before/after log line.
            string before = billDataService.GetBillStatusDisplay(actionEventContextBOSContext, formMetadata.BusinessInfo, dynamicObj);
            //操作Option
            var operOpt = OperateOption.Create();
            //获取对象集合，直接传入操作存入操作服务中支持将对象传出
            var objectActivityInstances = assignmentService.GetObjectActivityInstances(actionEventContextBOSContext, formId, formKey, assign, approvalAssign, approvalItem);
            operOpt.SetVariableValue("_WfActivityInstance__Auto", objectActivityInstances);
            OperateOptionUtils.SetWFIsAutoExecuteFlag(operOpt, true);

            ISystemParameterService systemParameterService = ServiceHelper.GetService<ISystemParameterService>();
            // The FWritePluginLog system parameter, when present and true, marks the call as a
            // workflow-invoked operation.
            DynamicObject systemParamaters = systemParameterService.Load(actionEventContextBOSContext, 0, 0, "WF_SystemParameter", 0, true);
            var isWriteLog = systemParamaters != null && DynamicObjectUtils.Contains(systemParamaters, "FWritePluginLog")
              && ObjectUtils.Object2Bool(systemParamaters["FWritePluginLog"] ?? false, false);
            if (isWriteLog)
            {
                operOpt.SetVariableValue("_IsWFCallOperation_", true);
            }

            // The operation runs on the single loaded bill object.
            var result = invokeOperationService.InvokeService(actionEventContextBOSContext, operationKey, formMetadata.BusinessInfo, new DynamicObject[] { dynamicObj }, operOpt, true);
            // The status is read again by primary key after the operation, so it reflects what the
            // operation saved.
            var after = billDataService.GetBillStatusDisplayByPKVaule(actionEventContextBOSContext, formMetadata.BusinessInfo, FormKey.GetValue(actionEventContext));
            var logDescription = string.Format(ResManager.LoadKDString("操作前单据状态：{0}，操作后单据状态：{1}", "002529000008325", SubSystemType.WORKFLOW), before, after);
            //将操作日志写入WF_MsgLog详细内容
            assignmentService.WriteActionEventErrorLog(actionEventContextBOSContext, result, actionEventContext.ActivityInstanceId, ResManager.LoadKDString("自动审批失败", "002529030044426", SubSystemType.WORKFLOW));
            // A null result falls through to the final log and returns false.
            if (result == null)
            {
                AutoExecuteLog.Add(ResManager.LoadKDString("自动审批失败：操作执行结果为空", "002529030032988", SubSystemType.WORKFLOW) + operationKey);
            }
            else if (!result.IsSuccess || result.SuccessDataEnity == null || ListUtils.IsEmpty(result.SuccessDataEnity))
            {
                // The failure text joins validation messages (prefixed with their title when
                // present), messages of failed operate results separated by ";", and the
                // interaction message.
                string errorinfo = "";
                //验证规则代码提示
                if (!ListUtils.IsEmpty(result.ValidationErrors))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var item in result.ValidationErrors)
                    {
                        if ((item != null) && !StringUtils.IsEmpty(item.Message))
                        {
                            if (StringUtils.IsEmpty(item.Title))
                                sb.AppendLine(item.Message);
                            else
                                sb.AppendLine(string.Format(ResManager.LoadKDString("关键字：【{0}】。{1}", "002529030048913", SubSystemType.WORKFLOW), item.Title, item.Message));
                        }
                    }

                    if (sb.Length > 0) errorinfo = sb.ToString();
                }
                //操作代码提示
                if (!ListUtils.IsEmpty(result.OperateResult))
                {
                    errorinfo += string.Join(";", result.OperateResult.Where(r => !r.SuccessStatus).Select(r => r.Message));
                }
                if (result.InteractionContext != null)
                {
                    errorinfo += result.InteractionContext.SimpleMessage;
                }
                AutoExecuteLog.Add(ResManager.LoadKDString("自动审批失败：操作执行失败：", "002529030032989", SubSystemType.WORKFLOW) + operationKey + " " + errorinfo);
                AutoExecuteLog.Add(logDescription);
                WriteAutoExecuteWFLog(actionEventContextBOSContext, assign, AutoExecuteLog, false);
                return false;
            }
            else if (result.IsSuccess && result.OperateResult != null && result.OperateResult.Any(r => !r.SuccessStatus))
            {
                // Partial failure still counts as success, since the return value depends only on
                // result.IsSuccess.
                AutoExecuteLog.Add(ResManager.LoadKDString("自动审批完成，部分操作执行失败：", "002529030046903", SubSystemType.WORKFLOW) + string.Join(";", result.OperateResult.Where(r => !r.SuccessStatus).Select(r => r.Message)));
                // 此处不直接返回false，随后根据result.IsSuccess统一判断
            }
            else if (result.IsSuccess)
            {
                AutoExecuteLog.Add(string.Format(ResManager.LoadKDString("自动审批成功。操作编码：{0}", "002529030049461", SubSystemType.WORKFLOW), operationKey));
            }
            // Reached on success or a null result; the log records success only when the result
            // exists and IsSuccess is true, matching the return value.
            AutoExecuteLog.Add(logDescription);
            WriteAutoExecuteWFLog(actionEventContextBOSContext, assign, AutoExecuteLog, result != null && result.IsSuccess);
            return result != null && result.IsSuccess;
        }
    }
}
