/*
 * Validates the approval action's settings, stores the chosen approval result's name once the
 * activity wakes, writes approval details back to the bill and logs automatic approvals. Validate
 * checks the configured approval items one by one and keeps those that pass every check in a list.
 * That list is then used to repair or reject the default item and to check the countersign vote
 * rules, before participants and, on request, variables of the enclosing activity and process are
 * checked. PreExecute calls Sleep on the context before the base step, and ExecuteAfterWakeup
 * later reads the result code from the approval variable and stores its display name in the
 * activity session under ASSIGNNAME. AutoExecuteLog is shared state that GetExecuteLog turns into
 * one JSON entry and then empties.
 */
using Kingdee.BOS.Contracts.FS;
using Kingdee.BOS.Contracts.SEC;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Core.Param;
using Kingdee.BOS.Core.Param.Anticipated_Envent;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.CoreServices;
using Kingdee.BOS.Workflow.Delegation;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.EntityModels;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Extends.WFTest;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Model;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Providers;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 审批动作
    /// </summary>
    public partial class ApprovalAction : ActionEvent, ISupportInitialize
    {
        #region privates

        private static Context CloneContext(Context sourceContext)
        {
            // Returns null when there is no source, and also when the copy is not a Context,
            // because the "as" cast yields null instead of throwing.
            if (sourceContext == null)
            {
                return null;
            }
            Context result = ObjectUtils.CreateCopy(sourceContext) as Context;
            if (result == null)
            {
                return null;
            }
            // After the copy, each listed property is assigned again from the source, so the
            // returned context holds the source's values for them whatever CreateCopy produced.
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

        private void SubmitWriteBack(ActionEventContext ctx, Assign assign, ApprovalAssign approvalAssign, ApprovalItem approvalItem)
        {
            // Each target field key is read from its ...WriteKey member only when the matching
            // ...Write member is set; otherwise that kind (approver, opinion, item, time, node
            // name) contributes an empty string.
            var userField = this.ApprovalUsersWrite == null ? string.Empty : this.ApprovalUsersWriteKey.GetValue(ctx);
            var ideaField = this.ApprovalOpinionWrite == null ? string.Empty : this.ApprovalOpinionWriteKey.GetValue(ctx);
            var ideaTypeField = this.ApprovalItemWrite == null ? string.Empty : this.ApprovalItemWriteKey.GetValue(ctx);
            var ideaTimeField = this.ApprovaltimeWrite == null ? string.Empty : this.ApprovaltimeWriteKey.GetValue(ctx);
            var nodeNameField = this.NodeNameWrite == null ? string.Empty : this.NodeNameWriteKey.GetValue(ctx);
            // 无任何设置，则跳过，并不告知后面服务接口调用
            if (
                ObjectUtils.IsNullOrEmptyOrWhiteSpace(userField) &&
                ObjectUtils.IsNullOrEmptyOrWhiteSpace(ideaField) &&
                ObjectUtils.IsNullOrEmptyOrWhiteSpace(ideaTypeField) &&
                ObjectUtils.IsNullOrEmptyOrWhiteSpace(ideaTimeField) &&
                ObjectUtils.IsNullOrEmptyOrWhiteSpace(nodeNameField))
            {
                return;
            }
            // The repository is reached only when at least one key is non-blank, and it is
            // resolved for each call from the BOS context.
            var repo = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            var definition = new WfWriteBackDefine(userField, ideaField, ideaTypeField, ideaTimeField, nodeNameField);
            repo.SubmitWriteBack(ctx.BOSContext, definition, assign, approvalAssign, approvalItem);
        }

        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            // Example: AutoExecuteLog holding "A" and "B" yields one property under the localized
            // auto-approval label with the value "A。B"; an empty or null list yields an empty
            // object.
            JSONObject result = new JSONObject();
            if (!ListUtils.IsEmpty(AutoExecuteLog))
            {
                result.Add(ResManager.LoadKDString("自动审批", "002529030032985", SubSystemType.BOS, new object[0]),
                    string.Join("。", AutoExecuteLog));
                AutoExecuteLog.Clear();// 记录后将原有记录清理，防止重复记录
            }
            return result;
        }
        protected override void ExecuteAfterWakeup(ActionEventContext ctx)
        {
            base.ExecuteAfterWakeup(ctx);
            // The approval variable must be a plain variable expression: its name selects the
            // activity instance's variable that holds the chosen result code.
            var name = (VariableName.Expression as VariableExpression).VariableName;
            var resultCode = "";
            LocaleValue resultName = null;
            var variableValue = ctx.ActivityInstance.VariableInstances[name].Value;
            if (variableValue != null)
            {
                resultCode = Convert.ToString(variableValue);
            }
            if (!string.IsNullOrWhiteSpace(resultCode))
            {
                // The code must equal exactly one configured result id, using an exact,
                // case-sensitive comparison; Single throws when none or several match.
                var actions = new AssignResultCollection(Actions.GetValue(ctx));
                resultName = actions.Single(t => t.Id == resultCode).Name;
            }

            // When the variable is null or blank, an empty name in the user's locale is stored
            // instead, so ASSIGNNAME is set on every path that reaches the end.
            if (resultName == null)
            {
                resultName = new LocaleValue("", ctx.BOSContext.UserLocale.LCID);
            }

            ctx.ActivitySession.Add(ASSIGNNAME, resultName);
        }
 
        protected override void PreExecute(ActionEventContext ctx)
        {
            ctx.Sleep();
            base.PreExecute(ctx);
        }
        
        protected override ActionEvent CreateBlankTestElement()
        {
            return new WFTestApprovalAction(this);
        }
        
        /// <summary>
        /// 是否自动跳过审批，不产生审批任务
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public bool IsAutoJump(ActionEventContext ctx, ApprovalAssign policy)
        {
            // The result starts from JumpNoReceiver (false when unset), and the later steps can
            // only turn it off. It stays true when the policy has no results or its default id
            // matches none. It becomes false when the default result carries a non-blank
            // OperationKey. Example: JumpNoReceiver true with default "A" whose OperationKey is
            // "Audit" gives false; with a blank key it gives true.
            bool result = this.JumpNoReceiver == null ? false : this.JumpNoReceiver.GetValue(ctx);
            if (!result)
            {
                return result;
            }
            if (policy.ApprovalAction == null || policy.ApprovalAction.Count == 0)
            {
                return result;
            }
            AssignResult assignResult = policy.ApprovalAction.FirstOrDefault((AssignResult t) => t.Id.Equals(policy.DefaultResult));
            if (null == assignResult)
            {
                return result;
            }
            if (!string.IsNullOrWhiteSpace(assignResult.OperationKey))
            {
                result = false;
            }
            return result;
        }
        
        /// <summary>
        /// 记录自动审批日志到日志表（t_wf_log）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="assign"></param>
        /// <param name="AutoExecuteLog"></param>
        /// <param name="isAutoExecuteSuccess"></param>
        private void WriteAutoExecuteWFLog(Context ctx, Assign assign, List<string> AutoExecuteLog, bool isAutoExecuteSuccess)
        {
            // The parameter AutoExecuteLog hides the field of the same name, so only the list
            // passed in is read. A null assignment or an empty list writes nothing.
            if (assign == null || ListUtils.IsEmpty(AutoExecuteLog))
            {
                return;
            }
            StringBuilder msgSb = new StringBuilder();
            // Blank entries are skipped and each remaining entry goes on its own line; if every
            // entry is blank, no log row is written.
            AutoExecuteLog.ForEach(delegate (string log)
            {
                if (!log.IsEmpty())
                {
                    msgSb.AppendLine(log);
                }
            });
            if (msgSb.Length == 0)
            {
                return;
            }
            // The success flag picks the log type: approval message on success, logic exception
            // otherwise. Process, activity and assignment ids come from the assignment.
            ServiceProvider.LogService.WriteLog(ctx, new WfLog
            {
                LogType = (isAutoExecuteSuccess ? (LogType.ApprovalMessage) : (LogType.BOSLogicException)),
                Module = WorkflowModule.Approval,
                ProcInstId = (assign == null ? string.Empty : assign.ProcessInstanceId),
                ActInstId = (assign == null ? string.Empty : assign.ActivityInstanceId),
                Description = msgSb.ToString(),
                AssignId = (assign == null ? string.Empty : assign.AssignId),
                AppendProcInfo = true
            }, false);
        }
        #endregion
        #region override method

        public override void Validate(ValidationStream stream)
        {
            // Kept for the participant check further down, which only runs below level 99.
            int validateLevel = (int)stream.ValidateLevel;
            base.Validate(stream);
            var acceptedResults = new List<AssignResult>();
            if (Actions != null)
            {
                // The items come from the constant value only; a null or empty set adds a single
                // "cannot be empty" error and nothing is accepted.
                var actionConstValue = Actions.GetConstValue();
                if (actionConstValue == null || actionConstValue.Count() == 0)
                {
                    stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“审批项”不能为空!", "002534030016681", SubSystemType.WF,  new object[0]));
                }
                else
                {
                    // Maps each accepted item's id to its name so later items can be checked for
                    // duplicate codes and names.
                    Dictionary<string, string> namesById = new Dictionary<string, string>();
                    foreach (var r in actionConstValue)
                    {
                        // Each failing check appends one error and breaks out of the loop, so only
                        // the first bad item is reported and the remaining items never reach
                        // acceptedResults.
                        if (r == null || string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.Name))
                        {
                            stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“审批项”编码和名称不能为空!", "002534030016687", SubSystemType.WF, new object[0]));
                            break;
                        }

                        // The multilingual name must have at least as many entries as the context
                        // has languages in use; only the counts are compared. Example: two
                        // languages in use and a name with one entry fails.
                        if (stream.Context != null && r.Name.Count < stream.Context.UseLanguageIds.Count)
                        {
                            stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“审批项”的名称是多语言字段，请输入完整名称!", "002529000010319", SubSystemType.BOS, new object[0]));
                            break;
                        }

                        // 只有审批流才需要检测类型
                        if (r.ApprovalType == Models.EnumStatus.AssignResultApprovalType.None && stream.ProcessType == WorkflowTypeEnum.Workflow.ToString())
                        {
                            stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("“审批类型”不能为空!", "002529000005047", SubSystemType.BOS,  new object[0]));
                            break;
                        }
                        // Both the code and the display name must be unique across items.
                        // ContainsValue compares LocaleValue instances, so a duplicate name is
                        // caught only as far as that type's equality reaches. Only items that pass
                        // every check reach the dictionary and the acceptedResults list used later
                        // for the default item and vote rules.
                        if (namesById.ContainsKey(r.Id)|| namesById.ContainsValue(r.Name))
                        {
                            stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“审批项”编码或名称重复!", "002534030016693", SubSystemType.WF, new object[0]));
                            break;
                        }
                        // When add-sign is allowed as a constant, an item without an approval type
                        // is accepted only if the parent element's runtime type has exactly the
                        // full name given; the string comparison means a derived type fails.
                        if (this.IsAllowAddsign != null && Extends.WorkflowElementExtend.GetConstValue(this.IsAllowAddsign) && r.ApprovalType == Models.EnumStatus.AssignResultApprovalType.None)
                        {
                            if (this.Parent == null || this.Parent.GetType().ToString() != "Kingdee.BOS.ApprovalFlow.Elements.ApprovalStartActivity")
                            {
                                stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF, new object[0]), ResManager.LoadKDString("流程错误，审批项【审批类型】字段不能为空", "002534000002827", SubSystemType.WF, new object[0]));
                                break;
                            }
                        }

                        acceptedResults.Add(r);
                        namesById.Add(r.Id, r.Name);
                    }
                }
            }
            else
            {
                stream.Append(this, ResManager.LoadKDString("审批项", "002534030016678", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“审批项”不能为空!", "002534030016681", SubSystemType.WF,  new object[0]));
            }
            // The bill, bill-code and approval variables must each be bound to a real variable,
            // not just present as arguments.
            if (this.FormId == null || this.FormId.GetVariable() == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据变量", "002534030016702", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“单据变量”不能为空!", "002534030016705", SubSystemType.WF,  new object[0]));
            }			
            if (this.FormKey == null || this.FormKey.GetVariable() == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据编码变量", "002534030016708", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“单据编码变量”不能为空!", "002534030016711", SubSystemType.WF,  new object[0]));
            }
			
            if (this.VariableName == null || this.VariableName.GetVariable() == null)
            {
                stream.Append(this, ResManager.LoadKDString("审批变量", "002534030016714", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“审批变量”不能为空!", "002534030016717", SubSystemType.WF,  new object[0]));
            }
            // Title and content are checked on their constant text only, and whitespace-only text
            // counts as empty.
            if (this.MessageTitle == null || string.IsNullOrWhiteSpace(this.MessageTitle.GetConstValue()))
            {
                stream.Append(this, ResManager.LoadKDString("审批标题", "002534030016720", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“审批标题”不能为空!", "002534030016723", SubSystemType.WF,  new object[0]));
            }
            // A node name is rejected if any of its language values contains a half-width comma;
            // the next check does the same for semicolons. Example: "Dept,Review" fails.
            if (this.DisplayName !=null && this.DisplayName.Any(r => r.Value.Contains(",")))
            {
                stream.Append(this, ResManager.LoadKDString("名称", "002529030027117", SubSystemType.BOS),ResManager.LoadKDString("节点名称不能包含半角逗号!", "002529030033196", SubSystemType.BOS));
            }

            if (this.DisplayName != null && this.DisplayName.Any(r => r.Value.Contains(";")))
            {
                stream.Append(this, ResManager.LoadKDString("名称", "002529030027117", SubSystemType.BOS), ResManager.LoadKDString("节点名称不能包含半角分号!", "002529030033306", SubSystemType.BOS));
            }
            if (this.MessageContent == null || string.IsNullOrWhiteSpace(this.MessageContent.GetConstValue()))
            {
                stream.Append(this, ResManager.LoadKDString("审批内容", "002534030016726", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“审批内容”不能为空!", "002534030016729", SubSystemType.WF,  new object[0]));
            }
            // A missing or blank default, or one that matches no accepted id (ignoring case), is
            // replaced by a new constant argument set to the first accepted item's id, so Validate
            // changes the element. Example: accepted "Y" and "N" with default "x" gives default
            // "Y".
            if (this.DefaultResult == null || string.IsNullOrWhiteSpace(this.DefaultResult.GetConstValue())
                || acceptedResults.Where(r => r.Id.Equals(this.DefaultResult.GetConstValue(), StringComparison.OrdinalIgnoreCase)).Count() == 0)
            {
                if (acceptedResults.Count > 0)
                {
                    this.DefaultResult = new InArgument<string>();
                    this.DefaultResult.SetConstValue(acceptedResults[0].Id);
                }
                else if (!stream.Errors.Any())
                {
                    stream.Append(this, ResManager.LoadKDString("默认审批项", "002534030016732", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批动作的“默认审批项”不能为空!", "002534030016735", SubSystemType.WF,  new object[0]));
                }
            }
            if (validateLevel < 99)
            {
                // Participants present leads to their own validation; an error is added only when
                // both Participants and Receivers are null, so Receivers alone passes here.
                if (this.Participants != null)
                {
                    this.ValidateParticipant(stream);
                }
                else if (this.Receivers == null)
                {
                    stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF, new object[0]), ResManager.LoadKDString("审批动作的“参与人”没有设置参与人方案!", "002534030016741", SubSystemType.WF, new object[0]));
                }
            }

            // Vote rules are checked against the accepted items only, so an item dropped at a
            // break above cannot act as a countersign default.
            ValiDateVoteRule(stream, acceptedResults);
            if (stream.IncludeSubElements)
            {
                // With sub-elements included, variables are checked against both the parent
                // activity's variables and those of the process that contains it.
                Activity activity = (this.Parent as Activity);
                Process proc = activity.Parent as Process;
                CheckVariables(stream, proc.Variables, activity.Variables);
            }
        }

        private void ValiDateVoteRule(ValidationStream stream, List<AssignResult> assignResultList)
        {
            // Only countersign rules are checked, and a failing check does not stop the loop, so
            // one rule can add several errors. The lock conflict is reported once for each
            // countersign rule.
            if (this.VoteRule != null && this.VoteRule.GetConstValue() != null)
            {
                IEnumerable<VoteRule> constValue = this.VoteRule.GetConstValue();
                foreach (VoteRule rule in constValue)
                {
                    if (rule.IsCountersign)
                    {
                        // Fixed counts must be positive, and fractions must lie in (0, 1].
                        // Example: 0.5 passes, while 0 and 1.2 are rejected.
                        if (rule.DesideType == VoteType.Num && rule.DetermineDeside <= 0)
                        {
                            stream.Append(this, ResManager.LoadKDString("确定票数", "002534030016744", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("投票结果“确定票数”必须为正整数!", "002534030016747", SubSystemType.WF,  new object[0]));
                        }
                        if (rule.DesideType == VoteType.Percent && (rule.PercentDeside <= 0M || rule.PercentDeside > 1))
                        {
                            stream.Append(this, ResManager.LoadKDString("比例票数", "002534030016750", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("投票结果“比例票数”必须大于零且小于等于一!", "002534030016753", SubSystemType.WF,  new object[0]));
                        }
                        if (rule.PassType == VoteType.Num && rule.DeterminePass <= 0)
                        {
                            stream.Append(this, ResManager.LoadKDString("确定人数", "002534030016756", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("投票人数“确定人数”必须为正整数!", "002534030016759", SubSystemType.WF,  new object[0]));
                        }
                        if (rule.PassType == VoteType.Percent && (rule.PercentPass <= 0M || rule.PercentPass > 1))
                        {
                            stream.Append(this, ResManager.LoadKDString("比例人数", "002534030016762", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("投票人数“比例人数”必须大于零且小于等于一!", "002534030016765", SubSystemType.WF,  new object[0]));
                        }
                        // The rule's result must equal an accepted item id exactly; this
                        // comparison is case-sensitive, unlike the default-item check in Validate.
                        if (string.IsNullOrWhiteSpace(rule.DesideResult) || assignResultList.Where(r=>r.Id == rule.DesideResult).Count() == 0)
                        {
                            stream.Append(this, ResManager.LoadKDString("默认审批项", "002534030016732", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("审批策略的“默认审批项”必须是“审批项”其中之一!", "002534030016771", SubSystemType.WF,  new object[0]));
                        }
                        // Countersign and task locking cannot be combined.
                        if (this.IsAllowLock != null && this.IsAllowLock.GetConstValue())
                        {
                            stream.Append(this, ResManager.LoadKDString("锁定任务", "002534030016774", SubSystemType.WF,  new object[0]), ResManager.LoadKDString("“支持会签”和“锁定任务”不允许同时勾选!", "002534030016777", SubSystemType.WF,  new object[0]));
                        }
                    }
                }
            }
        }
        #endregion
    }
}
