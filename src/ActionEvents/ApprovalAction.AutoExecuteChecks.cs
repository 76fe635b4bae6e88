/*
 * Decides whether an approval activity may complete on its own, and provides helpers for building
 * its participants and messages: participant lists, suspend messages, message title and content,
 * and boolean map expressions. NeedAutoExecute tests process-definition switches (AutoExecute,
 * AutoExecuteNonneighbour, AutoExecuteSponsor, MultiPeopleAutoExecute, AutoExecuteOperation)
 * against the previous approval record named by assign.PreApprovalAssignId, and hands back the
 * matched handler ids through an out list. NeedAutoExecuteBySponsor applies separate rules for
 * when the process originator is a receiver. Both read ActivityInstance.BackActivityInstanceIds, a
 * comma-separated list of actInstId:actId pairs. GetPreActivityId and IsAutoExcuteByBackActinstId
 * parse that list, and the latter asks the assignment service which receivers handled those steps.
 */
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Member;
using Kingdee.BOS.Workflow.Models.Members;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Extends.Elements;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 审批类的活动执行器
    /// </summary>
    public partial class ApprovalAction : ActionEvent, ISupportInitialize
    {
        #region  逻辑重构
        /// <summary>
        /// 根据方案类型生成参与人列表
        /// </summary>
        internal static List<IMember> GetMembersBySchemeType(ActionParticipant participant)
        {
            // In Combination mode only the first CombinationMember is taken and every other
            // receiver is ignored. In any other mode all CombinationMember entries are dropped and
            // the rest are kept in their original order. Each entry added is the result of
            // ObjectUtils.CreateCopy cast to IMember. If nothing matches, an empty list is
            // returned rather than null.
            List<IMember> receivers = new List<IMember>();
            if (participant.SchemeType == ParticipantSchemeType.Combination)
            {
                IMember combinationMember = participant.Receivers.FirstOrDefault(t => t is CombinationMember);
                if (combinationMember != null)
                {
                    receivers.Add(ObjectUtils.CreateCopy(combinationMember) as IMember);
                }
            }
            else
            {
                foreach (IMember member in participant.Receivers)
                {
                    if (!(member is CombinationMember))
                    {
                        receivers.Add(ObjectUtils.CreateCopy(member) as IMember);
                    }
                }
            }

            return receivers;
        }

        /// <summary>
        /// 根据member中文描述，拼接暂挂消息
        /// </summary>
        /// <param name="member">活动任务执行人</param>
        /// <returns>暂挂消息</returns>
        private static string GetSuspendMsgByMember(IMember member)
        {
            // The type checks run in order and the first match wins. A member that matches none of
            // the listed types gets the participant-combination message at the end.
            if (member is UserMember)
            {
                return ResManager.LoadKDString("用户维度解析不到参与人", "002529030031659", SubSystemType.BOS, new object[0]);
            }

            if (member is RoleMember)
            {
                return ResManager.LoadKDString("角色维度解析不到参与人", "002529030031660", SubSystemType.BOS, new object[0]);
            }

            if (member is StaffMember)
            {
                return ResManager.LoadKDString("任岗员工维度解析不到参与人", "002529030031661", SubSystemType.BOS, new object[0]);
            }

            if (member is PostMemeber)
            {
                return ResManager.LoadKDString("岗位维度解析不到参与人", "002529030031662", SubSystemType.BOS, new object[0]);
            }

            if (member is DepartmentMemeber)
            {
                return ResManager.LoadKDString("部门维度解析不到参与人", "002529030031663", SubSystemType.BOS, new object[0]);
            }

            if (member is ReportLineMemeber)
            {
                return ResManager.LoadKDString("汇报关系维度解析不到参与人", "002529030031664", SubSystemType.BOS, new object[0]);
            }

            if (member is VariableMember)
            {
                return ResManager.LoadKDString("参与人变量维度解析不到参与人", "002529030031665", SubSystemType.BOS, new object[0]);
            }

            if (member is WFRoleMember)
            {
                return ResManager.LoadKDString("工作流角色解析不到参与人", "002529030046611", SubSystemType.BOS, new object[0]);
            }
            if (member is WFRoleGroupMember)
            {
                return ResManager.LoadKDString("工作流角色组解析不到参与人", "002529030046612", SubSystemType.BOS, new object[0]);
            }
            return ResManager.LoadKDString("参与人组合解析不到参与人", "002529030031666", SubSystemType.BOS, new object[0]);
        }

        /// <summary>
        /// 替换消息通知字符串中的动态文本。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ec"></param>
        /// <returns>MessageTitle</returns>
        protected string GetTitle(ActionEventContext ctx, WorkflowDynamicContext ec)
        {
            string title;
            // If parsing the dynamic text throws, the raw configured title is used unparsed, so a
            // bad placeholder does not stop the activity.
            try
            {
                title = new DynamicText(MessageTitle.GetValue(ctx)).Parse(ec);
            }
            catch
            {
                title = MessageTitle.GetValue(ctx);
            }

            // When ExpandEntityFieldJSON yields non-blank text, that text replaces the title.
            // Otherwise ClearEntityFieldJSON is applied to the parsed title before it is cut to
            // length.
            string titleEntityJSON = ExpandEntityFieldJSON(title);
            if (!string.IsNullOrWhiteSpace(titleEntityJSON))
            {
                title = titleEntityJSON;
            }
            else
            {
                title = ClearEntityFieldJSON(title);
            }
            // 强制将标题长度限制为150
            return StringUtils.SubStr(title, ctx.BOSContext, 150, "...");
        }

        /// <summary>
        /// 替换消息通知字符串中的动态文本
        /// </summary>
        /// <param name="ctx">活动执行上下文</param>
        /// <param name="ec"></param>
        /// <returns>MessageContent</returns>
        protected string GetContent(ActionEventContext ctx, WorkflowDynamicContext ec)
        {
            string content;
            // Parsing and entity-field expansion share one try block, so a failure in either step
            // discards both and the raw configured content is returned. Unlike GetTitle, the
            // content is not shortened and ClearEntityFieldJSON is never applied.
            try
            {
                content = new DynamicText(MessageContent.GetValue(ctx)).Parse(ec);
                content = ExpandEntityFieldJSON(content);
            }
            catch
            {
                content = MessageContent.GetValue(ctx);
            }

            return content;
        }

        /// <summary>
        /// 实现指定下一步处理人
        /// </summary>
        /// <param name="userList">指定的下节点参与人</param>
        /// <returns></returns>
        private static IEnumerable<UserMember> GetRecieverBySpecifyNextHandler(IList<UserMember> userList)
        {
            // New UserMember objects are built carrying only Id, Name and PostId, so other
            // properties of the supplied users stay at their defaults. Order follows userList and
            // duplicates are kept.
            List<UserMember> receivers = new List<UserMember>();
            foreach (UserMember user in userList)
            {
                UserMember userMember = new UserMember();
                userMember.Id = user.Id;
                userMember.Name = user.Name;
                userMember.PostId = user.PostId;
                receivers.Add(userMember);
            }
            return receivers;
        }

        /// <summary>
        /// 解析人员模型中的SetMemberWarpper,给模型补充默认值
        /// </summary>
        /// <param name="pec">参与人表达式上下文</param>
        /// <param name="members">参与者</param>
        private static void SetMemberWarpper(ApprovalActionParticipantContext pec, IEnumerable<IMember> members)
        {
            // Members that do not implement ISetMemberWrapper are left untouched. Each of the
            // others receives the participant context and fills in its own defaults.
            foreach (var member in members)
            {
                if (member is ISetMemberWrapper)
                {
                    ((ISetMemberWrapper)member).SetMemberWrapper(pec);
                }
            }
        }

        /// <summary>
        /// 解析人员模型中的SetPreMemberWrapper,补充前一个活动的默认值
        /// </summary>
        /// <param name="pec"></param>
        /// <param name="members"></param>
        /// <param name="userId">用户ID</param>
        /// <param name="postId">岗位ID</param>
        /// <param name="previousActId">当前活动的前一个活动ID</param>
        private static void SetPreMemberWarpper(ApprovalActionParticipantContext pec, IEnumerable<IMember> members, long userId, long postId, int previousActId)
        {
            // Uses the same filtering as SetMemberWarpper, but also passes the previous activity's
            // user, post and activity ids so that wrapper members can resolve relative to the
            // prior step.
            foreach (var member in members)
            {
                if (member is ISetMemberWrapper)
                {
                    ((ISetMemberWrapper)member).SetPreMemberWrapper(pec, userId, postId, previousActId);
                }
            }
        }
        #endregion

        #region 参与人配置 工具函数
        /// <summary>
        /// 计算表达式并确保结果是共享逻辑 bool类型。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="expression"></param>
        /// <returns></returns>
        private static bool EvaluateToBool(ActionEventContext ctx, RuleExpression expression)
        {
            // A missing rule counts as satisfied. Otherwise the compiled expression text goes to
            // the string overload, where a blank string also yields true.
            if (expression == null)
            {
                return true;
            }
            return EvaluateToBool(ctx, expression.CompiledExpression);
        }

        /// <summary>
        /// 计算表达式并确保结果是共享逻辑 bool类型。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="expression"></param>
        /// <returns></returns>
        private static bool EvaluateToBool(ActionEventContext ctx, string expression)
        {
            // A null context is rejected before the blank-expression shortcut, so a null context
            // throws even for an empty expression.
            if (ctx == null)
            {
                throw new ArgumentNullException("EvaluateToBool.ActionEventContext ctx is null");
            }
            if (string.IsNullOrWhiteSpace(expression))
            {
                return true;
            }

            // The text runs as a Map-kind BOSExpression through the context's script engine, and
            // only a bool result is returned as is.
            var r = ctx.ExecuteScript(new BOSExpression(expression, ExpressionKind.Map));

            if (r is bool)
            {
                return (bool)r;
            }

            // A null result and a non-bool result raise WorkflowKernelException with different
            // messages. The second message appends the runtime type name, for example String for a
            // string result.
            if (r == null)
            {
                throw new WorkflowKernelException(ResManager.LoadKDString("MAP表达式计算结果为空", "002534030016672", SubSystemType.WF, new object[0]));
            }
            throw new WorkflowKernelException(ResManager.LoadKDString("MAP表达式计算结果的类型不正确，期望的类型为Bollean，实际类型为：", "002534030016675", SubSystemType.WF, new object[0]) + r.GetType().Name);
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 获取活动节点的上节点的审批表记录号
        /// </summary>
        /// <param name="ctx">活动执行上下文</param>
        /// <returns>返回返回活动审批对象ID</returns>
        private string GetPrePreApprovalAssignId(ActionEventContext ctx)
        {
            // The previous approval record id is looked up by process instance id together with
            // the current activity instance's back-path string.
            IAssignmentRepository assignmentRepository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            return assignmentRepository.GetPreApprovalAssignId(ctx.BOSContext, ctx.ProcessInstanceId, ctx.ActivityInstance.BackActivityInstanceIds);
        }

        /// <summary>
        /// 判断是否需要自动处理, 并获取表单的引用
        /// </summary>
        /// <param name="ctx">工作流上下文</param>
        /// <param name="assign">指派表(达式的结果)</param>
        /// <param name="policy">当前节点的审批表</param>
        /// <param name="prePolicyResult">返回上级节点的审批赋值结果</param>
        /// <param name="intersectReceivers">返回集合表达式计算的结果和审批结果的交集</param>
        /// <param name="autoApprovalItem"></param>
        /// <returns>是否需要自动处理</returns>
        private bool NeedAutoExecute(ActionEventContext ctx, Assign assign, ApprovalAssign policy, ApprovalItem autoApprovalItem, out ApprovalAssign prePolicyResult, out List<long> intersectReceivers)
        {
            // Both outputs start as null, so any return made before the previous approval record
            // is read leaves them null for the caller.
            prePolicyResult = null;
            intersectReceivers = null;

            // 上级活动若没有审批人，则会取上上级活动节点的审批暂存记录，若上上级活动还没有审批人同理，直到获取不到则不需要自动审批
            string preAssignId = assign.PreApprovalAssignId;
            // Without a previous approval record id there is no result to carry over, so auto
            // execution is refused at once.
            if (string.IsNullOrWhiteSpace(preAssignId))
            {
                return false;
            }

            // 1. 必须设置了自动处理规则
            var processDef = ctx.Process.Process;
            // Either switch alone is enough to continue. Each one selects a different matching
            // rule further down.
            if (!processDef.AutoExecute && !processDef.AutoExecuteNonneighbour)
            {
                return false;
            }

            // 审批流获取活动节点Id
            string preActivityId;

            // 发起人配置单选
            if (!processDef.AutoExecuteSponsor)
            {
                // The previous activity id is read only when sponsor auto-execution is off. An
                // empty id, from no back path or a malformed last entry, does not stop the check.
                preActivityId = GetPreActivityId(ctx);

                // 1.2 发起人不允许自动处理, 若上个节点是发起人, 则跳过 
                if (preActivityId == "1")
                {
                    return false;
                }
            }

            // 判断是否会签
            int receierCount = (assign.Receivers == null ? 0 : assign.Receivers.Count);
            // Zero or several receivers count as the multi-person case. For example, 2 receivers
            // continue only if MultiPeopleAutoExecute is set, while exactly 1 receiver always
            // passes this check.
            if (receierCount == 0 || receierCount > 1)
            {
                //当审批方式为串签&&多人处理规则没有选中任何一个则不满足自动执行通过条件
                if (!processDef.MultiPeopleAutoExecute)
                {
                    return false;
                }
            }

            // 3. 必须上级节点有审批结果
            IAssignmentRepository assignmentRepository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            // The previous record must exist and carry a non-empty Result. That Result later
            // selects the matching action on the current policy.
            prePolicyResult = assignmentRepository.GetApprovalAssignById(ctx.BOSContext, preAssignId);
            if (prePolicyResult == null || string.IsNullOrEmpty(prePolicyResult.Result))
            {
                return false;
            }

            // 4. 自动处理的,不再判断原结果集合中参与人是否全包含，有参与人就自动处理 T31-29484
            List<long> currentReceiverIds;
            //解决用户首选项通知执行人 在自动处理后会重复执行 修改为查询时最新的一个审批人
            if (autoApprovalItem != null)
            {
                // With an approval item supplied, only its single receiver is checked. Otherwise
                // every receiver id of the assign is used, and a null Receivers list gives an
                // empty list.
                currentReceiverIds = new List<long> { autoApprovalItem.ReceiverId };
            }
            else
            {
                currentReceiverIds = assign.Receivers?.Select(receivers => receivers.ReceiverId).ToList() ?? new List<long>();
            }

            IAssignmentService assignmentService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IAssignmentService>(ctx.BOSContext);
            // completedReceivers holds the users who finished the previous approval item. The
            // originator is added when sponsor and multi-person auto execution are both on,
            // without creating a duplicate.
            List<long> completedReceivers = assignmentService.GetCompletedReceiversByApprovalItemId(ctx.BOSContext, prePolicyResult.ApprovalAssignId);
            // 发起人自动处理且多人自动处理时，发起人视为已处理
            if (processDef.AutoExecuteSponsor && processDef.MultiPeopleAutoExecute && !completedReceivers.Contains(ctx.ProcessInstance.OriginatorId))
            {
                completedReceivers.Add(ctx.ProcessInstance.OriginatorId);
            }

            // Example: current receivers [10, 20] and completed [20, 30] give intersectReceivers
            // [20] and haveReceiversReceving true.
            bool haveReceiversReceving = currentReceiverIds.Intersect(completedReceivers).Any();
            intersectReceivers = currentReceiverIds.Intersect(completedReceivers).ToList();
            // With only AutoExecute set, at least one current receiver must have handled the
            // directly preceding step.
            if (processDef.AutoExecute && !processDef.AutoExecuteNonneighbour && !haveReceiversReceving)
            {
                return false;
            }
            // With only AutoExecuteNonneighbour set, a receiver who handled the directly preceding
            // step blocks auto execution. The match must instead come from earlier steps on the
            // back path, and the handlers found there replace intersectReceivers.
            if (processDef.AutoExecuteNonneighbour && !processDef.AutoExecute)
            {
                if (haveReceiversReceving)
                {
                    return false;
                }
                List<long> backPathHandlers;
                if (!IsAutoExcuteByBackActinstId(ctx, currentReceiverIds, out backPathHandlers))
                {
                    return false;
                }
                intersectReceivers = backPathHandlers;
            }
            // With both switches on, the back-path check alone decides. Its handlers replace the
            // neighbour intersection even when that intersection was non-empty.
            if (processDef.AutoExecuteNonneighbour && processDef.AutoExecute)
            {
                List<long> backPathHandlers;
                if (!IsAutoExcuteByBackActinstId(ctx, currentReceiverIds, out backPathHandlers))
                {
                    return false;
                }
                intersectReceivers = backPathHandlers;
            }
            // When sponsor auto-execution is on and the originator is among the current receivers,
            // the originator is appended to the handler list unless already present.
            if (processDef.AutoExecuteSponsor && currentReceiverIds.Contains(ctx.ProcessInstance.OriginatorId) && !intersectReceivers.Contains(ctx.ProcessInstance.OriginatorId))
            {
                intersectReceivers.Add(ctx.ProcessInstance.OriginatorId);
            }

            // 分单回退重提交流程，不满足自动处理条件，需要显示审批页面
            if (ctx.MapStateContext != null && ctx.MapStateContext.MapContext != null && ctx.MapStateContext.MapContext.IsDiscardAndRun())
            {
                return false;
            }
            // In an approval flow the previous result must equal the Consent value, and any other
            // result ends the check here.
            if (ctx.Process.Process.ProcessType == "Approvalflow")
            {
                //审核不通过不能通过。。
                if (!(prePolicyResult.Result.Equals(ApprovalAssignResult.Consent.ToString())))
                {
                    return false;
                }
            }

            // 4. 获取上节点审批表中的审批结果， 获取当前节点的审批结果, 
            string assignResultId = prePolicyResult.Result;
            // The previous result id is looked up both among the previous record's own actions and
            // among the current policy's actions. A current action with the same Id is what
            // normally qualifies.
            AssignResult preAssignResult = prePolicyResult.ApprovalAction.FirstOrDefault(r => r.Id == assignResultId);
            AssignResult assignResult = policy.ApprovalAction.FirstOrDefault(p => p.Id.Equals(assignResultId));
            //通过审批分类找预设的类型结果
            if (assignResult == null && preAssignResult != null && preAssignResult.ApprovalType == AssignResultApprovalType.SelectTypeApprove)
            {
                //如果是同意类型，则默认匹配001和consent
                if (assignResultId.Equals("01") || assignResultId.Equals("Consent"))
                {
                    // When ids differ but the previous action is approve-type with id "01" or
                    // "Consent", the first approve-type current action with either id is used. For
                    // example, previous "01" with only "Consent" on the current policy still
                    // matches.
                    assignResult = policy.ApprovalAction.FirstOrDefault(p => p.ApprovalType == AssignResultApprovalType.SelectTypeApprove && (p.Id.Equals("01") || p.Id.Equals("Consent")));
                }
            }
            // 5. 获取到相同的审批结果, 判断当前节点的审批结果是否配置了可以自动处理
            if (assignResult == null)
            {
                return false;
            }

            // 当审批结果中有operationkey且未允许自动执行操作
            if (!processDef.AutoExecuteOperation && !string.IsNullOrWhiteSpace(assignResult.OperationKey))
            {
                // An action bound to an operation key is auto-run only when AutoExecuteOperation
                // allows it.
                return false;
            }
            // 类型审批处理中审批结果设置需要配置单一的自动处理操作
            if (preAssignResult != null && preAssignResult.ApprovalType == AssignResultApprovalType.SelectTypeReject)
            {
                // If the previous action was reject-type, any operation key on any current action
                // blocks auto execution, whatever AutoExecuteOperation says.
                if (policy.ApprovalAction.Any(p => !string.IsNullOrWhiteSpace(p.OperationKey)))
                {
                    return false;
                }
            }

            // 分单回退重提交流程,且存在自动处理的情况，需要提示对单据的修改
            StackTrace st = new StackTrace();
            // The current call stack is scanned, and a frame from any method named DiscardAndRun
            // refuses auto execution. This adds to the earlier MapContext.IsDiscardAndRun test.
            StackFrame[] sf = st.GetFrames();
            if (sf != null)
            {
                if (sf.Any(frm => frm.GetMethod().Name == "DiscardAndRun"))
                {
                    return false;
                }
            }
            // 排除流程的第一步为自动执行的情况，否则流程会自动执行无法进入第二步
            if ((ctx.Process.Process.ProcessType == "Approvalflow" && ctx.ActivityId == 1))
            {
                return false;
            }
            // Reaching here means every condition above passed. prePolicyResult and
            // intersectReceivers now hold the previous record and the handler ids for the caller.
            return true;
        }

        //发起人节点审批进入自动处理
        private bool NeedAutoExecuteBySponsor(ActionEventContext ctx, Assign assign, ApprovalAssign policy, ApprovalItem autoApprovalItem)
        {
            //只有处理人配置里排除表达式和是系统提供选择的方式才可以自动处理，其他手动配置的方式由表单人工确认，而不能自动处理
            if (ctx.MapStateContext != null && ctx.MapStateContext.MapContext != null && ctx.MapStateContext.MapContext.IsDiscardAndRun())
            {
                // The discard-and-run path never auto-executes for the sponsor, whatever the other
                // settings.
                return false;
            }
            string preAssignId = assign.PreApprovalAssignId;
            // Without multi-person auto execution, any previous approval record id disqualifies
            // the sponsor. With it, the previous results are examined instead.
            if (!ctx.Process.Process.MultiPeopleAutoExecute)
            {
                //发起人自动判断条件仍然沿用原来 发起人的自动审批流程，因为是历史数据，不会存在线程情况
                //只要前面有人已经审批，就不自动
                if (!string.IsNullOrWhiteSpace(preAssignId))
                {
                    return false;
                }
            }
            else
            {
                //关键逻辑
                //预处理中转人员，返回退回操作的活动Id 
                IAssignmentService service = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IAssignmentService>(ctx.BOSContext);
                // A last reject activity instance id that is blank or "0" skips the
                // last-approval-type check entirely.
                string LastRejectActInstId = service.GetLastRejectActInstId(ctx.BOSContext, ctx.ProcessInstanceId);
                IAssignmentRepository assignmentRepository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);

                if (!string.IsNullOrWhiteSpace(LastRejectActInstId) && LastRejectActInstId != "0")
                {
                    // 上次审批结果类型

                    AssignResultApprovalType LastApprovalType = service.GetLastApprovalType(ctx.BOSContext, ctx.ProcessInstanceId, ctx.ProcessInstance.OriginatorId);
                    // pre为不同意的话则不能执行自动操作
                    if (LastApprovalType != AssignResultApprovalType.SelectTypeApprove)
                    {
                        return false;
                    }
                }
                //获得最近一步的同意结果，如果不是同意结果则不进行自动通过
                ApprovalAssign prePolicyResult = assignmentRepository.GetApprovalAssignById(ctx.BOSContext, preAssignId);
                // When no record is returned, the result checks are skipped and the later checks
                // decide. A record with an empty Result stops auto execution.
                if (prePolicyResult != null)
                {
                    if (string.IsNullOrEmpty(prePolicyResult.Result))
                    {
                        return false;
                    }
                    if (ctx.Process.Process.ProcessType == "Approvalflow")
                    {
                        //审核模式下发起人节点，必须审核通过才能自动通过
                        if (prePolicyResult != null && !prePolicyResult.Result.Equals(ApprovalAssignResult.Consent.ToString()))
                        {
                            return false;
                        }
                    }
                    // For a Workflow process the previous result must match a current approve-type
                    // action. For an approval flow the Consent check above is what applies.
                    AssignResult assignResult = policy.ApprovalAction.FirstOrDefault(p => p.Id.Equals(prePolicyResult.Result));
                    if (ctx.Process.Process.ProcessType == "Workflow")
                    {
                        //审核模式下发起人节点，必须审核通过才能自动通过,同时审核通过的是显示出来的 SelectTypeApprove = 1
                        if (assignResult == null || (assignResult != null && assignResult.ApprovalType != AssignResultApprovalType.SelectTypeApprove))
                        {
                            return false;
                        }
                    }
                }
            }
            // 操作配置了发起人自动审批，且流程实例的发起人存在于经过表达式计算得到的Receivers中
            if (!ctx.Process.Process.AutoExecuteSponsor)
            {
                // The checks above only rule cases out, and the sponsor switch must also be on.
                return false;
            }

            int receiverCount = (assign.Receivers == null ? 0 : assign.Receivers.Count);
            // Uses the same receiver-count rule as NeedAutoExecute: zero or several receivers need
            // MultiPeopleAutoExecute.
            if (receiverCount == 0 || receiverCount > 1)
            {
                //当审批方式为串签&&多人处理规则没有选中任何一个则不满足自动执行通过条件
                if (!ctx.Process.Process.MultiPeopleAutoExecute)
                {
                    return false;
                }
            }

            List<long> receiverIds;
            if (autoApprovalItem != null)
            {
                receiverIds = new List<long> { autoApprovalItem.ReceiverId };
            }
            else
            {
                // The originator must be one of the candidate receivers. For example, receivers
                // [5, 7] with originator 7 pass this check.
                receiverIds = assign.Receivers.Select(r => r.ReceiverId).ToList();
            }
            if (!receiverIds.Contains(ctx.ProcessInstance.OriginatorId))
            {
                return false;
            }

            // 获取到相同的审批结果, 判断当前节点的审批结果是否配置了可以自动处理操作
            AssignResult defaultAssignResult = policy.ApprovalAction.FirstOrDefault(p => p.Id.Equals(policy.DefaultResult));
            // The action here is chosen by policy.DefaultResult, not by a previous result. A
            // missing default action blocks auto execution, and its operation key follows the same
            // AutoExecuteOperation rule as in NeedAutoExecute.
            if (defaultAssignResult == null)
            {
                return false;
            }
            if (!ctx.Process.Process.AutoExecuteOperation && !string.IsNullOrWhiteSpace(defaultAssignResult.OperationKey))
            {
                return false;
            }
            // 排除流程的第一步为自动执行的情况，否则流程会自动执行无法进入第二步
            if ((ctx.Process.Process.ProcessType == "Approvalflow" && ctx.ActivityId == 1))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 当单据提交时，进行路径方式提交时上一步活动需返回折点的标志ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private string GetPreActivityId(ActionEventContext ctx)
        {
            // An empty back path gives an empty id.
            if (StringUtils.IsEmpty(ctx.ActivityInstance.BackActivityInstanceIds))
            {
                return "";
            }
            // Example: ",101:3,102:1," trims to "101:3,102:1", and the last entry "102:1" yields
            // "1". An entry that does not split into exactly two parts yields "".
            string suffix = ctx.ActivityInstance.BackActivityInstanceIds.Trim(',');
            string temp = suffix.Split(',').Last();
            string[] item = temp.Split(':');
            if (item.Length != 2)
            {
                return "";
            }
            return item[1];
        }

        /// <summary>
        /// 工作流节点执可能出现的入口情况： 如文件是正常到达当前活动状态时则执行
        /// ,如果文件再此以不同的状态连续经过重复多次，
        /// 则以最早达到当前活动状态时上一步的活动实例进行比对 
        /// (可在活动实例表中进行回退流程的操作之后，审批历史的 回退动作审批结果生成审批暂存聚合的时候获得回退操作的ExecuteTime)
        /// </summary>
        /// <param name="ctx">活动执行上下文</param>
        /// <param name="receiverIds"></param>
        /// <param name="assignHandlers"></param> 
        /// <returns></returns>
        private bool IsAutoExcuteByBackActinstId(ActionEventContext ctx, List<long> receiverIds, out List<long> assignHandlers)
        {
            //是否回退后自动审批是系统级参数FAutoExecuteWhenReject
            //判断是否和回退有关
            ISystemParameterService fsysparamterservice = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISystemParameterService>(ctx.BOSContext);
            // When the system parameter FAutoExecuteWhenReject is on, the decision goes to
            // IsAutoExcuteByBackActinstIdAndSupportReject and none of the code below runs.
            bool autoExecuteWhenReject = ObjectUtils.Object2Bool(fsysparamterservice.GetParamter(ctx.BOSContext, 0, 0, "WF_SystemParameter", "FAutoExecuteWhenReject"));
            if (autoExecuteWhenReject)
            {
                return IsAutoExcuteByBackActinstIdAndSupportReject(ctx, receiverIds, out assignHandlers);
            }
            IAssignmentService assignmentService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IAssignmentService>(ctx.BOSContext);
            List<long> matchedHandlers = new List<long>();
            List<string> backActInstIds = new List<string>();
            //   1.--------分割线--------根据回退前历史去获取小于等于加签返回的那个步骤ActinstId
            string[] activityInstIds = ctx.ActivityInstance.BackActivityInstanceIds.Split(',');
            //回退后
            string LastRejectActInstId = assignmentService.GetLastRejectActInstId(ctx.BOSContext, ctx.ProcessInstanceId);
            bool canautoexcute = false;
            // Each well-formed actInstId:actId entry adds its instance id in path order. Without
            // multi-person auto execution, meeting the last rejected instance clears the list
            // gathered so far, so only entries after the latest rejection remain.
            for (int q = 0; q <= activityInstIds.Length - 1; q++)
            {
                string backInstId = activityInstIds[q];
                string[] infos = backInstId.Split(':');
                if (infos.Length == 2)
                {
                    string actInstId = infos[0];
                    backActInstIds.Add(actInstId);
                    if (!string.IsNullOrWhiteSpace(LastRejectActInstId))
                    {
                        if (LastRejectActInstId == actInstId)
                        {
                            if (!ctx.Process.Process.MultiPeopleAutoExecute)
                            {
                                backActInstIds.Clear();
                            }
                        }
                    }
                }
            }
            //回退并自动处理
            if (ctx.Process.Process.MultiPeopleAutoExecute)
            {
                // In multi-person mode the list is rebuilt from the parsed pairs. If the last step
                // on the path is the rejected one, no later steps exist and the list is emptied.
                var backActivityInstIdlist = activityInstIds.Select(p => p.Split(':')).Where(p => p.Length == 2).Select(p => new { actId = p[1], actInstId = p[0] }).ToList();
                if (backActivityInstIdlist.Any() && backActivityInstIdlist.LastOrDefault().actInstId == LastRejectActInstId)
                {
                    backActInstIds.Clear();
                }
                else
                {
                    // Every back step is kept, and the Skip below then drops everything up to and
                    // including the last rejection, so only the steps after it remain.
                    backActInstIds = backActivityInstIdlist.Select(r => r.actInstId).ToList();

                    if (backActInstIds.Contains(LastRejectActInstId))
                    {
                        // Example: path 101,102,103 with last rejection 102 keeps [103].
                        backActInstIds = backActInstIds.Skip(backActInstIds.IndexOf(LastRejectActInstId) + 1).ToList();

                    }
                    if (backActInstIds.Any())
                    {
                        if (ctx.Process.Process.AutoExecuteSponsor)
                        {
                            // The entry with activity id "1" is the step treated as the sponsor,
                            // the same id NeedAutoExecute checks.
                            var first = backActivityInstIdlist.FirstOrDefault(r => r.actId == "1");

                            if (first != null)
                            {
                                if (backActInstIds.Contains(first.actInstId))
                                {
                                    if (receiverIds.Contains(ctx.ProcessInstance.OriginatorId))
                                    {
                                        // If that step lies after the rejection and the originator
                                        // is a receiver, the result is true whatever the service
                                        // says. Handlers the service matches are merged in without
                                        // duplicates.
                                        canautoexcute = true;
                                        assignHandlers = new List<long> { ctx.ProcessInstance.OriginatorId };
                                        if (assignmentService.IsAutoExcuteByBackActinstId(ctx.BOSContext, backActInstIds, receiverIds, out matchedHandlers))
                                        {
                                            assignHandlers.AddRange(matchedHandlers);
                                            assignHandlers = assignHandlers.Distinct().ToList();
                                        }
                                        return canautoexcute;
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Otherwise the assignment service decides on the remaining instance ids. An empty
            // list yields false, and assignHandlers gets the empty list created at the start.
            if (backActInstIds.Any() && assignmentService.IsAutoExcuteByBackActinstId(ctx.BOSContext, backActInstIds, receiverIds, out matchedHandlers))
            {
                canautoexcute = true;
            }
            assignHandlers = matchedHandlers;

            return canautoexcute;
        }
        #endregion
    }
}
