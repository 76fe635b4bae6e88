/*
 * Simulates an approval step during a workflow test run. For the current activity it tries each
 * preset approval outcome in turn: it writes the outcome into the action's result variable, works
 * out who would receive the task, and checks the activity's last test rule to decide whether that
 * outcome lets the run continue. Receivers come from handlers specified on the process instance
 * for this activity, or else from the action's participant schemes or plain receiver list, and
 * post ids are recorded along the way. The title, receivers, member summary, post data and chosen
 * outcome are kept in instance fields that GetExecuteLog turns into a JSON log entry, so
 * SetAssignResult and SetReceivers must run before the log is built. A failure to find receivers
 * is held in a flag and only raised as an exception after the base class has written the log.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Data;
using Kingdee.BOS.Workflow.Models.Enums;
using Kingdee.BOS.Workflow.Models.Events;
using Kingdee.BOS.Workflow.Models.Member;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Models.Middleware;
using Kingdee.BOS.Workflow.Models.Situation;
using Kingdee.BOS.Workflow.Models.States;
using Kingdee.BOS.Workflow.Models.Validation;
using Kingdee.BOS.Workflow.Models.Validation.CSharp;
using Kingdee.BOS.Workflow.StateMachine;
using Kingdee.BOS.Workflow.WFTest;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.WorkflowMember.Task;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using AttributeTargets = System.AttributeTargets;
using Context = Kingdee.BOS.Context;
using Convert = System.Convert;
using IDataReader = System.Data.IDataReader;

namespace Kingdee.BOS.Workflow.Extends.WFTest
{
    /// <summary>
    /// Marked as a pre-process action event. Because the class is serializable, every field below
    /// is part of its serialized form, including the receiver state that Execute fills in.
    /// </summary>
    [Serializable]
    [ActionEventTypeAttribute(ActionEventType.PreProcess, true)]
    public class WFTestApprovalAction : WFTestActionEvent
    {
        public const string ASSIGNNAME = "AssignResultName";

        #region 属性和变量

        /// <summary>
        /// 审批动作
        /// </summary>
        private ApprovalAction _approvalAction = null;

        /// <summary>
        /// 审批动作
        /// </summary>
        [ComplexProperty]
        public ApprovalAction ApprovalAction
        {
            get
            {
                return _approvalAction;
            }
            set
            {
                // The value goes through Assign before it is stored, in the same order the
                // constructor uses, so both ways of setting the action behave alike.
                this.Assign(value);
                _approvalAction = value;
            }
        }

        /// <summary>
        /// 接收者列表
        /// </summary>
        private List<UserMember> _receivers = new List<UserMember>();

        /// <summary>
        /// 接收者岗位
        /// </summary>
        private List<long> _postIds = new List<long>();

        /// <summary>
        /// 接收者名称列表
        /// </summary>
        private string _receiverNames = string.Empty;

        /// <summary>
        /// 接收者岗位Id列表
        /// </summary>
        private Dictionary<int, string> _receiverPosts = new Dictionary<int, string>();

        /// <summary>
        /// 接收者岗位名称列表
        /// </summary>
        private string _receiverPostNames = string.Empty;

        /// <summary>
        /// 通知标题
        /// </summary>
        private string _title = string.Empty;

        /// <summary>
        /// 审批结果Id
        /// </summary>
        private string _assignResult = string.Empty;

        /// <summary>
        /// 审批结果名称
        /// </summary>
        private string _assignResultName = string.Empty;

        /// <summary>
        /// 用户成员配置
        /// </summary>
        private string _userMemberConfig = string.Empty;

        /// <summary>
        /// 因为无参与人而引发的错误信息
        /// </summary>
        private string _errorMessage = ResManager.LoadKDString("未找到参与人，请检查用户、角色、员工、岗位、部门、汇报关系中是否存在有效的用户", "002529030017125", SubSystemType.WF);

        /// <summary>
        /// 构造函数
        /// </summary>
        public WFTestApprovalAction()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="approvalAction"></param>
        public WFTestApprovalAction(ApprovalAction approvalAction)
        {
            // Same order as the ApprovalAction setter: Assign first, then store the action.
            this.Assign(approvalAction);
            _approvalAction = approvalAction;
        }

        /// <summary>
        /// 是否有错误
        /// </summary>
        private bool _receiversError;

        #endregion 属性和变量

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="ctx"></param>
        protected override void Execute(ActionEventContext ctx)
        {
            // Only a test-run context that carries preset approval items can drive this
            // simulation. In any other context the action does nothing.
            if (!(ctx.MapContext is WFTestProcessContext wTestContext) || wTestContext.PreApprovalItems is null)
            {
                return;
            }

            // Only the first preset entry whose ActivityId equals the current activity is used. An
            // activity without one is skipped without error.
            var approvalItem = wTestContext.PreApprovalItems.FirstOrDefault(m => m.ActivityId == ctx.ActivityId);
            if (approvalItem == null)
            {
                return;
            }

            // Guards against loops in the tested design. Once this activity instance has more than
            // 1000 earlier back-activity instances recorded, the test run stops with an error.
            if (ctx.ActivityInstance is { BackActivityInstanceIds.Length: > 1000 })
            {
                throw new Exception(ResManager.LoadKDString("流程测试失败，可能存在死循环", "002529030042921", SubSystemType.WF));
            }

            // This is overwritten on every pass. After the loop it holds only what the final
            // outcome's SetReceivers call returned, so an exception from an earlier outcome is
            // dropped.
            Exception genException = null;
            foreach (var item in approvalItem.ApprovalItems)
            {
                // Each key/value pair of the preset becomes a pre-approval item. The key is the
                // outcome id written into the workflow, and the value is the display name used in
                // the log.
                var preApprovalItem = new WFTestPreApprovalItem
                {
                    ActivityId = ctx.ActivityId,
                    ApprovalItem = item.Key,
                    ApprovalItemName = item.Value
                };

                // 设置审批结果
                this.SetAssignResult(ctx, preApprovalItem);
                // 设置审批人
                genException = SetReceivers(ctx);
                #region GetReceivers 设置接收者

                // An outcome is not accepted when its receiver lookup failed (a returned exception
                // or the error flag) or when the activity lists no action events. The loop then
                // moves on to the next outcome.
                if (genException != null || _receiversError || ctx.Activity?.Activity?.ActionEvents == null)
                {
                    continue;
                }

                // Only the last WFTestRuleAction among the activity's events is consulted. If
                // there is none, or its compiled expression is null or blank, the first outcome
                // that got this far is accepted as it is.
                if (ctx.Activity.Activity.ActionEvents.LastOrDefault(m => m is WFTestRuleAction)
                    is not WFTestRuleAction { RuleCondition.CompiledExpression: not null } ruleAction ||
                    string.IsNullOrWhiteSpace(ruleAction.RuleCondition.CompiledExpression))
                {
                    // Records the accepted outcome as "activityId=outcome" and stops trying
                    // further outcomes. For example, activity "A1" with outcome "Agree" gives
                    // "A1=Agree".
                    ctx.TrySetValue("ApprovalResult", $"{ctx.ActivityId}={preApprovalItem.ApprovalItem}");

                    return;
                }

                // 验证规则，判断是否继续运行
                var activityResult = ctx.ActivityInstance.Result;
                // The current result is saved and the instance is marked as executed before the
                // rule runs, so the log built next sees the executed state. Both changes are
                // undone below if the rule is not met.
                ctx.ActivityInstance.Result = MapStateResult.Execute;

                // The log is built from the state that SetAssignResult and SetReceivers just
                // filled. It is placed into the context, together with the state instance id,
                // before the rule is evaluated.
                var logJson = GetExecuteLog(ctx).ToJSONString();
                ctx.TrySetValue("ActivityInstanceId", ctx.ActivityInstance.StateInstanceId);
                ctx.TrySetValue("ExecuteLog", logJson);
                // A rule whose evaluation throws counts as not met; see EvaluateRuleCondition.
                bool isRuleMet = EvaluateRuleCondition(ctx, ruleAction.RuleCondition);
                if (isRuleMet)
                {
                    ctx.TrySetValue("ApprovalResult", $"{ctx.ActivityId}={preApprovalItem.ApprovalItem}");
                    return;
                }

                // The rule was not met, so the saved result is restored and both context values
                // are cleared. The next outcome then starts from the same state.
                ctx.ActivityInstance.Result = activityResult;
                ctx.TrySetValue("ActivityInstanceId", null);
                ctx.TrySetValue("ExecuteLog", null);

                #endregion GetReceivers 设置接收者
            }

            // This point is reached only when no outcome was accepted. A non-null exception from
            // the last SetReceivers call is raised here; otherwise the action ends without setting
            // ApprovalResult.
            if (genException != null)
            {
                throw genException;
            }
        }

        /// <summary>
        /// Adds nothing to the base behaviour after wakeup.
        /// </summary>
        protected override void ExecuteAfterWakeup(ActionEventContext ctx)
        {
            base.ExecuteAfterWakeup(ctx);
        }

        /// <summary>
        /// Adds nothing to the base behaviour before execution.
        /// </summary>
        protected override void PreExecute(ActionEventContext ctx)
        {
            base.PreExecute(ctx);
        }

        /// <summary>
        /// 获取缓存的执行日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            // Fills a log entry from the fields set by SetAssignResult and SetReceivers. If it is
            // called before them, it reports whatever those fields held earlier.
            var actionLog = new WFTestActionEventLog();
            actionLog.ActionName = ApprovalAction.DisplayName.ToString();
            // 审批主题
            actionLog.Title = this._title;
            actionLog.UserMemberConfig = this._userMemberConfig;
            actionLog.ReceiverNames = _receiverNames;
            //判断是否有参与人
            if (this._receivers.Count == 0)
            {
                // With no receivers, every executor field is set to id 0 and the localized "none"
                // text. This overrides the receiver names that SetReceivers built.
                actionLog.ExecutorId = 0;
                actionLog.ExecutorName = ResManager.LoadKDString("无", "002529030022961", SubSystemType.WF);
                actionLog.ReceiverNames = ResManager.LoadKDString("无", "002529030022961", SubSystemType.WF);
                actionLog.ExecutorPostId = 0;
                actionLog.ExecutorPostName = ResManager.LoadKDString("无", "002529030022961", SubSystemType.WF);
            }
            else
            {
                // Prefers the first receiver that carries a post. If none does, the first receiver
                // in the list becomes the executor.
                var receiver = _receivers.FirstOrDefault(t => t.PostId != 0);
                if (receiver == null)
                {
                    receiver = _receivers[0];
                }

                actionLog.ExecutorId = Convert.ToInt64(receiver.Id);
                actionLog.ExecutorName = receiver.Name;
                // 待办加入所有人
                foreach (var user in _receivers)
                {
                    // Every receiver with a nonzero id goes into the to-do list once. A user who
                    // appears twice, for example under two posts, keeps the name from the first
                    // occurrence.
                    long userId = Convert.ToInt64(user.Id);
                    if (userId != 0 && !actionLog.Receivers.Keys.Contains(userId))
                    {
                        actionLog.Receivers.Add(userId, user.Name);
                    }
                }

                // 获取岗位
                // 指定了岗位，并且只有单个岗位
                if (receiver.PostId > 0)
                {
                    // A receiver that already names a post is logged under that post only, and no
                    // post name is looked up.
                    actionLog.ExecutorPostId = receiver.PostId;
                    actionLog.ExecutorPostName = String.Empty;
                }
                else
                {
                    // Otherwise the executor's posts are looked up. They are narrowed to the post
                    // ids recorded during receiver lookup, but only when that narrowing leaves at
                    // least one post.
                    var userPostList = this.GetExecutorPostList(ctx.BOSContext, actionLog.ExecutorId);
                    if (userPostList.Count() == 0)
                    {
                        actionLog.ExecutorPostId = 0;
                        actionLog.ExecutorPostName = ResManager.LoadKDString("无", "002529030022961", SubSystemType.WF);
                    }
                    else
                    {
                        var sb = new StringBuilder();
                        int i = 0;
                        foreach (var post in userPostList)
                        {
                            // The first post returned becomes the executor post. All distinct
                            // posts are collected, and the name list keeps a trailing comma: posts
                            // 5 "Buyer" and 7 "Clerk" give ExecutorPostId 5 and "Buyer,Clerk,".
                            if (i == 0)
                            {
                                actionLog.ExecutorPostId = post.Key;
                                actionLog.ExecutorPostName = post.Value;
                            }
                            if (!actionLog.ExecutorPosts.Keys.Contains(post.Key))
                            {
                                actionLog.ExecutorPosts.Add(post.Key, post.Value);
                                sb.Append(post.Value).Append(",");
                            }
                            i++;
                        }
                        actionLog.ExecutorPostNames = sb.ToString();
                    }
                }
            }

            // 审批类型
            actionLog.AssignResult = this._assignResult;
            // The outcome id and its "Name('Id')" label come from SetAssignResult.
            actionLog.AssignResultName = this._assignResultName;
            return actionLog.ToJSONObject();
        }

        protected override void WriteActionEventExecuteLog(ActionEventContext ctx, JSONObject log)
        {
            // The base class writes the log first, so a failed receiver lookup still leaves a log
            // entry before the stored error message is raised.
            base.WriteActionEventExecuteLog(ctx, log);
            // 出现错误时，抛出异常
            if (_receiversError)
            {
                // _errorMessage holds the message of the WorkflowException caught in SetReceivers,
                // or else the default no-participant text.
                throw new WorkflowException(_errorMessage);
            }
        }

        public override List<WFTestPreApprovalItem> GetApprovalItemList(Process testProcess)
        {
            var dataList = new List<WFTestPreApprovalItem>();

            //如果流程类型是审批流，直接返回一个伪的同意的审批项
            if (testProcess.ProcessType.Equals("Approvalflow"))
            {
                // For an approval-flow process the list is one fixed entry: the Pending status as
                // the id, with the localized "approve" label. The action's configured outcomes are
                // ignored in that case.
                dataList.Add(new WFTestPreApprovalItem()
                {
                    ApprovalItem = Models.EnumStatus.ApprovalAssignResult.Pending.ToString(),
                    ApprovalItemName = ResManager.LoadKDString("审批同意", "002529030017122", SubSystemType.WF),
                });
                return dataList;
            }

            // Otherwise there is one entry per configured AssignResult, in stored order. Missing
            // Actions, or a null constant value, gives an empty list.
            if (ApprovalAction.Actions != null)
            {
                var actions = ApprovalAction.Actions.GetConstValue<IEnumerable<AssignResult>>();
                if (actions != null)
                {
                    foreach (var assignResult in actions)
                    {
                        var approvalItem = new WFTestPreApprovalItem()
                        {
                            ApprovalItem = assignResult.Id,
                            ApprovalItemName = assignResult.Name.ToString(),
                        };
                        dataList.Add(approvalItem);
                    }
                }
            }

            return dataList;
        }

        #region 私有方法

        /// <summary>
        /// 设置审批结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="item"></param>
        private void SetAssignResult(ActionEventContext ctx, WFTestPreApprovalItem item)
        {
            // A null item changes nothing, so the variable and the log fields keep their previous
            // values.
            if (item == null)
            {
                return;
            }

            // The outcome id is written to the workflow variable named by the action's
            // VariableName expression, which is read here as a VariableExpression.
            var variableExpression = (this.ApprovalAction.VariableName.Expression as VariableExpression);
            var assignResultPath = variableExpression.VariableName;
            ctx.TrySetValue(assignResultPath, item.ApprovalItem);
            // The label is used only in the log. For example, name "Approved" and id "A" give
            // "Approved('A')".
            _assignResult = item.ApprovalItem;

            // 因为审批结果名称只用于记录日志（不会传入流程引擎），所以这里没必要使用 ResManager
            _assignResultName = $"{item.ApprovalItemName}('{item.ApprovalItem}')";
        }

        /// <summary>
        /// 验证规则
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ruleCondition"></param>
        /// <returns></returns>
        private bool EvaluateRuleCondition(ActionEventContext ctx, RuleExpression ruleCondition)
        {
            // 无规则（Null），不验证
            if (ruleCondition == null || String.IsNullOrWhiteSpace(ruleCondition.CompiledExpression))
            {
                return true;
            }

            // The compiled text is evaluated as a boolean in a test dynamic context that also
            // exposes a "WF" text wrapper. Any exception during evaluation makes the rule count as
            // not met.
            var expression = new BOSExpression(ruleCondition.CompiledExpression, ExpressionKind.NorConvert);
            try
            {
                var ec = new WFTestDynamicContext(ctx);
                // 适配服务代码中使用的上下文变量
                ec.Set("WF", new WFTestWrapperForText(ctx));
                if (expression == null || ctx.MapStateContext.EvaluateToBool(expression, ec))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// 设置接收者
        /// </summary>
        /// <param name="ctx">行为事件上下文</param>
        /// <returns>如果成功，返回null，否则返回异常对象</returns>
        private Exception SetReceivers(ActionEventContext ctx)
        {
            // The title is computed first and does not depend on whether the receiver lookup
            // succeeds.
            var ec = new WFTestDynamicContext(ctx);
            // 通知标题
            _title = GetTitle(ctx, ec);

            // Inside the try, _receiverNames is first set through the repository's out parameter.
            // It is then replaced by the distinct, comma-joined names of the resolved users.
            try
            {
                // 接收者
                _receivers = GetReciever(ctx, out _receiverNames);
                // 待办加入所有人
                _receiverNames = String.Join(",", _receivers.Select(t => t.Name).Distinct().ToArray());
                // An empty receiver list is accepted for a shared-service action, and for an
                // action whose assignment auto-jumps (which also marks the instance as executed).
                // Any other empty result yields a WorkflowException that is returned, not thrown,
                // so Execute can try the remaining outcomes first.
                if (_receivers.Count == 0)
                {
                    // 取支持汇报的人
                    if (_approvalAction is ShareServiceAction)
                    {
                        return null;
                    }
                    var assign = _approvalAction.CreateApprovalAssign(ctx);
                    bool isAutoJump = _approvalAction.IsAutoJump(ctx, assign);
                    if (isAutoJump)
                    {
                        ctx.ActivityInstance.Result = MapStateResult.Execute;
                        return null;
                    }
                    // 没有找到符合条件的成员（抛出异常）
                    return new WorkflowException(ResManager.LoadKDString("未找到参与人，请检查用户、角色、员工、岗位、部门、汇报关系中是否存在有效的用户", "002525030016540", SubSystemType.WF));
                }
                return null;
            }
            catch (WorkflowException ex)
            {
                // A caught WorkflowException is not returned. Its message and the error flag are
                // kept so WriteActionEventExecuteLog raises it after the log is written. The
                // receiver list is reset to empty so the log shows "none".
                _errorMessage = ex.Message;

                // 异常时，仍然使用空集合
                _receivers = new List<UserMember>();
                _receiversError = true;
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception goes back to Execute, which skips this outcome and may raise
                // the exception after the loop.
                return ex;
            }
        }

        /// <summary>
        /// [根据参与人]时的标题
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        private string GetTitle(ActionEventContext ctx, WorkflowDynamicContext ec)
        {
            // The message title template is read from the action and parsed against the dynamic
            // context. Entity field JSON is then expanded to names before the length check.
            var messageTitle = _approvalAction.MessageTitle.GetValue(ctx);
            var dynamicMessageTitle = new DynamicText(messageTitle);
            string title = dynamicMessageTitle.Parse(ec);

            // 转换基础资料为名称
            title = base.ExpandEntityFieldJSON(title);

            // 只取前100位字符
            if (title.Length > 100)
            {
                // The title is capped at 100 characters in all: a 150-character title keeps 97
                // characters plus "...".
                title = title.Substring(0, 97) + "...";
            }

            return title;
        }

        /// <summary>
        /// 通知内容
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        private string GetContent(ActionEventContext ctx, WorkflowDynamicContext ec)
        {
            // Built the same way as the title, from the action's message content template.
            var messageContent = _approvalAction.MessageContent.GetValue(ctx);
            var dynamicMessageContent = new DynamicText(messageContent);
            string content = dynamicMessageContent.Parse(ec);

            // 转换基础资料为名称
            content = base.ExpandEntityFieldJSON(content);

            // 只取前255位字符
            if (content.Length > 255)
            {
                // Same rule with a 255 limit: the first 252 characters plus "...".
                content = content.Substring(0, 252) + "...";
            }
            return content;
        }

        /// <summary>
        /// 获取当前动作事件的接收者
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="receiverNames"></param>
        /// <returns></returns>
        private List<UserMember> GetReciever(ActionEventContext ctx, out string receiverNames)
        {
            List<UserMember> userList = null;
            // Handlers specified on the process instance for this activity take precedence over
            // the participant schemes.
            var specifyActivityHandler = ctx.ProcessInstance.SpecifyActivityHandler;
            if (specifyActivityHandler != null)
            {
                if (specifyActivityHandler.TryGetValue(ctx.ActivityId, out userList))
                {
                    // The specified users are copied into fresh UserMember objects holding only
                    // id, name and post id before the repository resolves them. Post ids are not
                    // recorded on this path.
                    var members = GetRecieverBySpecifyNextHandler(userList);
                    var repository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                    return repository.GetUserList(ctx.BOSContext, members, out receiverNames);
                }
            }
            return GetRecieverByParticipant(ctx, out receiverNames);
        }

        /// <summary>
        /// 通过指定的接收人，获取真实的接收人
        /// </summary>
        /// <param name="userList">指定的接收人</param>
        /// <returns>接收人集合</returns>
        private static IEnumerable<IMember> GetRecieverBySpecifyNextHandler(IList<UserMember> userList)
        {
            List<IMember> members = new List<IMember>();
            foreach (var item in userList)
            {
                var newUser = new UserMember { Id = item.Id, Name = item.Name, PostId = item.PostId };
                members.Add(newUser);
            }
            return members;
        }

        /// <summary>
        /// 通过参与人方案获取的接收者
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="receiverNames"></param>
        /// <returns></returns>
        private List<UserMember> GetRecieverByParticipant(ActionEventContext ctx, out string receiverNames)
        {
            // The plain receiver list is used when there are no participant schemes, or when any
            // scheme lacks receivers. In that case no scheme conditions are evaluated.
            if (IsParticipantsNull(_approvalAction.Participants))
            {
                var members = _approvalAction.Receivers.GetValue(ctx);
                // 记录岗位信息
                SetParticipantPostIds(ctx.BOSContext, members);
                ///设置接收人ID包装器
                SetRecieverIdWarpper(ctx, members);
                var repository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                return repository.GetUserList(ctx.BOSContext, members, out receiverNames);
            }

            var participants = _approvalAction.Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            ActionParticipant[] participantList = null;

            // 增加一个异常处理，添加了异常信息提示
            try
            {
                // Conditions are evaluated for every scheme up front. An error in any of them,
                // including a non-boolean result, is rethrown as WFNoMemberException with the same
                // message.
                participantList = participants.Where(t => EvaluateToBool(ctx, t.Condition)).ToArray();
            }
            catch (Exception ex)
            {
                throw new WFNoMemberException(ex.Message);
            }

            // If no scheme matches, ThrowException raises WFNoMemberException.
            if (ListUtils.IsEmpty(participantList))
            {
                this.ThrowException(ctx);
            }
            // Matching schemes are tried in order, and the first whose members resolve to at least
            // one user wins. Post ids and the member summary are recorded for every scheme tried,
            // including schemes that yield nobody.
            foreach (var item in participantList)
            {
                var members = ApprovalAction.GetMembersBySchemeType(item);
                this.SetRecieverIdWarpper(ctx, members);
                // 记录岗位信息
                this.SetParticipantPostIds(ctx.BOSContext, members);

                var repository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                // 设置参与人信息
                members.Where(r => r is CombinationMember && r != null).Select(r => r as CombinationMember).ToList().ForEach(combinationMember =>
                {
                    // Combination members are flagged for the V2 designer before the repository
                    // resolves them.
                    combinationMember.FlowDesignerVersion = (int)FlowDesignerVersion.V2;
                });
                var userList = repository.GetUserList(ctx.BOSContext, members, out receiverNames);
                if (userList.Count > 0)
                {
                    return userList;
                }
            }
            // Every matching scheme resolved to nobody, so the result is empty names and an empty
            // list, which SetReceivers then treats as no receivers.
            receiverNames = "";
            return new List<UserMember>();
        }

        /// <summary>
        /// 抛出异常信息
        /// </summary>
        /// <param name="ctx"></param>
        private void ThrowException(ActionEventContext ctx)
        {
            // Raised when no participant scheme's condition holds. GetRecieverByParticipant relies
            // on this call not returning.
            var message = ResManager.LoadKDString("没有符合条件的参与人方案。", "002534030016666", SubSystemType.BOS);
            throw new WFNoMemberException(message);
        }

        /// <summary>
        /// 设置接收者ID包装器
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="members"></param>
        private void SetRecieverIdWarpper(ActionEventContext ctx, IEnumerable<IMember> members)
        {
            // Groups members by type name and builds the member summary shown in the log. For
            // example, type T1 with members a and b, and type T2 with member c, give
            // "T1:(a,b);T2:(c);".
            var ec = new WFTestApprovalActionParticipantContext(ctx);
            var membersByType = new Dictionary<string, List<IMember>>();

            foreach (var item in members)
            {
                var name = item.MemberTypeName(ctx.BOSContext);
                List<IMember> list;
                if (!membersByType.TryGetValue(name, out list))
                {
                    list = new List<IMember>();
                    membersByType[name] = list;
                }
                list.Add(item);

                // Members that accept a wrapper are given the participant context while they are
                // grouped.
                if (item is ISetMemberWrapper wrapper)
                {
                    wrapper.SetMemberWrapper(ec);
                }
            }

            var sb = new StringBuilder();
            foreach (var item in membersByType)
            {
                var type = item.Key;
                var list = item.Value;
                sb.Append(type).Append(":(");
                for (int i = 0; i < list.Count; i++)
                {
                    var member = list[i];
                    if (i > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(member.Name);
                }
                sb.Append(");");
            }
            // The summary is replaced on each call, so only the last scheme tried is reflected in
            // the log.
            this._userMemberConfig = sb.ToString();
        }

        /// <summary>
        /// 判断参与人是否为空
        /// </summary>
        /// <param name="participants"></param>
        /// <returns></returns>
        private bool IsParticipantsNull(InArgument<IEnumerable<ActionParticipant>> participants)
        {
            // A null argument counts as no schemes.
            if (participants == null)
                return true;
            var enParticipant = participants.GetConstValue<IEnumerable<ActionParticipant>>();
            // Returns true only when some scheme has null Receivers, so an empty scheme list
            // counts as not null.
            return enParticipant.Any(t => t.Receivers == null);
        }

        /// <summary>
        /// 根据规则判定一个动作是否执行
        /// </summary>
        /// <param name="ctx">行为事件上下文</param>
        /// <param name="expression">表达式</param>
        /// <returns></returns>
        private static bool EvaluateToBool(ActionEventContext ctx, RuleExpression expression)
        {
            // A missing rule means the scheme applies.
            if (expression == null)
                return true;
            return EvaluateToBool(ctx, expression.CompiledExpression);
        }

        /// <summary>
        /// 根据规则判定一个动作是否执行
        /// </summary>
        /// <param name="ctx">行为事件上下文</param>
        /// <param name="expression">表达式</param>
        /// <returns></returns>
        private static bool EvaluateToBool(ActionEventContext ctx, string expression)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("EvaluateToBool.ActionEventContext ctx is null");
            }
            // Blank expression text also counts as true.
            if (string.IsNullOrWhiteSpace(expression))
            {
                return true;
            }

            var script = new BOSExpression(expression, ExpressionKind.NorConvert);
            var result = ctx.ExecuteScript(script);
            // The script must return a bool. A null result throws, and any other type throws a
            // WorkflowKernelException whose message ends with that type's name.
            if (result is bool)
            {
                return (bool)result;
            }
            if (result == null)
            {
                throw new WorkflowKernelException(ResManager.LoadKDString("表达式计算结果为空", "002529030017128", SubSystemType.WF));
            }
            throw new WorkflowKernelException(ResManager.LoadKDString("表达式计算结果的类型不正确，期望的类型为Bollean，实际类型为：", "002529030017131", SubSystemType.WF) + result.GetType().Name);
        }

        /// <summary>
        /// 获取岗位ID
        /// </summary>
        /// <param name="members"></param>
        private void SetParticipantPostIds(Context ctx, IEnumerable<IMember> members)
        {
            //获取所有岗位ID
            _postIds.AddRange(members.Where(t => t is PostMemeber).Select(o => Convert.ToInt64(o.Id)));

            //获取员工对应的岗位
            var staffIds = members.Where(t => t is StaffMember).Select(o => Convert.ToInt64(o.Id)).ToList();
            // Post members add their own ids directly, and staff members are mapped to their posts
            // through the participant service in one call. Ids are appended to _postIds, which is
            // not cleared here, so it grows across calls and may hold duplicates.
            if (staffIds.Count > 0)
            {
                var participantService = ServiceFactory.GetWorkflowParticipantService(ctx);
                _postIds.AddRange(participantService.GetPostByStaff(ctx, staffIds));
            }
        }

        /// <summary>
        /// 获取指定工号的岗位信息列表（若当前身份设置了岗位，返回的列表只有一个元素，即当前岗位）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="executorId"></param>
        /// <returns></returns>
        private IEnumerable<KeyValuePair<int, string>> GetExecutorPostList(Context ctx, long executorId)
        {
            var participantService = ServiceFactory.GetWorkflowParticipantService(ctx);
            var postList = participantService.GetUserPostList(ctx, executorId);

            // With no recorded post ids, the executor's full post list is used.
            if (_postIds.Count == 0) return postList;

            // Keeps the executor's posts whose id appears in _postIds. A duplicate id in _postIds
            // yields the same post twice, which GetExecuteLog then skips. If nothing matches, the
            // full list is returned.
            var list = postList.Join(this._postIds, p => (long)p.Key, v => v, (p, v) => p).ToList();

            if (list.Count > 0) return list;
            return postList;
        }

        #endregion 私有方法

        public override void InitDefault()
        {
            // Base defaults are applied first, then the wrapped approval action's own defaults.
            base.InitDefault();
            _approvalAction.InitDefault();
        }
    }
}
