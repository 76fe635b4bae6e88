/*
 * Simulates a workflow message action during a test run and reports who would receive the message.
 * Execute parses the title and content, resolves receivers from participant schemes or the older
 * Receivers argument, and applies delegation records. It also collects email and phone values from
 * variable members. The results are stored in instance fields, so Execute must run before
 * GetExecuteLog, which builds the log JSON, and before WriteActionEventExecuteLog, which stops the
 * run when nothing was resolved and the no-receiver jump is not enabled.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Member;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.WFTest;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RepositoryFactory = Kingdee.BOS.Workflow.Contracts.Repositories.RepositoryFactory;

namespace Kingdee.BOS.Workflow.Extends.WFTest
{

    /// <summary>
    /// One instance carries the wrapped MessageAction and the results of a single simulated
    /// execution between Execute and the two log overrides.
    /// </summary>
    [Serializable]
    [ActionEventType(ActionEventType.Script, true)]
    public class WFTestMessageAction : WFTestActionEvent
    {
        /// <summary>
        /// Source definition of the message; when it is null Execute returns at once and leaves
        /// every result field unset.
        /// </summary>
        private MessageAction _messageAction;
        /// <summary>
        /// 解析后的消息
        /// </summary>
        private string _logMessage = "";
        /// <summary>
        /// Parsed title, cut by StringUtils.SubStr at the 150 limit with "..." appended; also
        /// written to the execution log.
        /// </summary>
        private string _title;
        private string _content;
        /// <summary>
        /// Final receivers after delegation handling and name lookup; read by both log overrides to
        /// decide whether anyone was resolved.
        /// </summary>
        private IList<UserMember> _users;
        /// <summary>
        /// Email values taken from email variable members that passed the address pattern in
        /// GetReceiveUsers.
        /// </summary>
        private List<string> _variableEmailList;
        private List<string> _variablePhoneList;
        /// <summary>
        /// Text of the form "TypeName:(name1,name2);" built by SetMemberWarpper; with several
        /// participant schemes it holds the last scheme processed.
        /// </summary>
        private string _userMemberConfig;

        public WFTestMessageAction()
        {
        }

        public WFTestMessageAction(MessageAction messageAction)
        {
            Assign(messageAction);
            this._messageAction = messageAction;
        }

        /// <summary>
        /// 消息接收者[=Receivers]
        /// </summary>
        [ComplexProperty]
        public InArgument<IEnumerable<ActionParticipant>> Participants
        {
            get;
            set;
        }

        /// <summary>
        /// 接收者
        /// </summary>
        [ComplexProperty]
        [Obsolete("此属性请不要使用")]
        public InArgument<IEnumerable<IMember>> Receivers
        {
            get;
            set;
        }

        /// <summary>
        /// 接收者不存在时跳转标志
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> JumpNoReceiver
        {
            get;
            set;
        }

        protected override void Execute(ActionEventContext ctx)
        {
            if (_messageAction == null)
            {
                return;
            }
            // Cleared so that a message from an earlier run cannot reach the log if this run ends
            // early or throws.
            _logMessage = null;
            WFTestDynamicContext c = new WFTestDynamicContext(ctx);
            _title = GetTitle(ctx, c);
            _content = GetContent(ctx, c);
            // The three arguments are copied from the definition because GetReceiveUsers and the
            // receiver check below read these properties, not the wrapped action.
            Participants = this._messageAction.Participants;
            Receivers = this._messageAction.Receivers;
            JumpNoReceiver = this._messageAction.JumpNoReceiver;
            List<string> emailList = null;
            List<string> phoneList = null;
            // The email and phone lists come back through out parameters because the user list
            // alone cannot show whether a message would reach anyone.
            IList<UserMember> userMemberList = GetReceiveUsers(ctx, out emailList, out phoneList);
            _variableEmailList = emailList;
            _variablePhoneList = phoneList;
            var assignRepository = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            // Delegation records for this template and activity; CreateReceiver uses them to
            // redirect or add receivers.
            DynamicObjectCollection consignInfos = assignRepository.GetConsignInfo(ctx.BOSContext, Convert.ToInt64(ctx.ProcessInstance.TempleteId), ctx.ActivityId);
            // Iterates over a ToList snapshot because removing items from the collection while
            // enumerating it directly would throw.
            foreach (var consignInfo in consignInfos.ToList())
            {
                long consigner = Convert.ToInt64(consignInfo["FCONSIGNER"]);
                // A record is dropped only when both hold: FNOTALLOWENTRUSTSPONSOR is above zero
                // and FCONSIGNER equals the originator. For example, flag 1 with the originator as
                // consigner removes it, while flag 0 keeps it whoever the consigner is.
                bool notallowentrustsponsor = Convert.ToInt64(consignInfo["FNOTALLOWENTRUSTSPONSOR"]) > 0;
                if (notallowentrustsponsor && consigner == ctx.ProcessInstance.OriginatorId)
                {
                    consignInfos.Remove(consignInfo);
                }
            }

            // Turns the resolved users and the remaining delegation records into receiver entries
            // that carry the parsed title and content.
            List<Receiver> receivers = assignRepository.CreateReceiver(ctx, userMemberList, consignInfos, _title, _content);

            // Only receiver ids are copied here; SetUserName fills in the names for the log.
            List<UserMember> receiverUsers = new List<UserMember>();
            receivers.ForEach(x =>
            {
                var receiverUser = new UserMember() { Id = x.ReceiverId.ToString() };
                receiverUsers.Add(receiverUser);
            });

            //模拟环境下使用master数据中心
            IUserRepository iRepository = ServiceHelper.GetService<IUserRepository>();
            userMemberList = iRepository.SetUserName(ctx.BOSContext, receiverUsers);

            this._users = userMemberList;
            // The run counts as stopped only when users, emails and phones are all empty and
            // JumpNoReceiver is null or false. WriteActionEventExecuteLog checks the same
            // condition and throws with this message.
            if (this._users.IsEmpty() && this._variableEmailList.IsEmpty() && this._variablePhoneList.IsEmpty())
            {
                if (JumpNoReceiver == null || !JumpNoReceiver.GetValue(ctx))
                {
                    _logMessage = ResManager.LoadKDString("流程终止。", "00215568000010279", SubSystemType.PT, new object[0]);
                    return;
                }
                else
                {
                    _logMessage = ResManager.LoadKDString("模拟执行通过，流程继续...", "00215568000008458", SubSystemType.PT, new object[0]);
                    return;
                }
            }
            else
            {
                _logMessage = ResManager.LoadKDString("模拟执行通过，流程继续...", "00215568000008458", SubSystemType.PT, new object[0]);
            }
        }

        /// <summary>
        /// Parses the template against the test dynamic context, then removes approval-link
        /// placeholders such as {WF.ApprovalUrl} and {WF.MulLangApprovalUrl(1)} so no link text
        /// reaches the simulated title.
        /// </summary>
        private string GetTitle(ActionEventContext ctx, WorkflowDynamicContext ec)
        {
            string title = new DynamicText(_messageAction.Title.GetValue(ctx)).Parse(ec);

            title = title.Replace("{WF.ApprovalUrl}", "");
            title = System.Text.RegularExpressions.Regex.Replace(title, @"{WF.MulLangApprovalUrl\(\d+\)}", "");
            // The expanded text goes through truncation last, so the 150 limit applies to the
            // final text.
            title = ExpandEntityFieldJSON(title);
            title = StringUtils.SubStr(title, ctx.BOSContext, 150, "...");
            return title;
        }

        /// <summary>
        /// Same pipeline as GetTitle, with a 2000 limit for the body.
        /// </summary>
        private string GetContent(ActionEventContext ctx, WorkflowDynamicContext ec)
        {
            string content = new DynamicText(_messageAction.Content.GetValue(ctx)).Parse(ec);
            content = content.Replace("{WF.ApprovalUrl}", "");
            content = System.Text.RegularExpressions.Regex.Replace(content, @"{WF.MulLangApprovalUrl\(\d+\)}", "");

            content = ExpandEntityFieldJSON(content);
            content = StringUtils.SubStr(content, ctx.BOSContext, 2000, "...");
            return content;
        }

        /// <summary>
        /// Tries three sources in order: a handler list specified for a recovered activity, the
        /// older Receivers argument, then the conditional participant schemes. The out lists are
        /// filled only on the last path.
        /// </summary>
        private IList<UserMember> GetReceiveUsers(ActionEventContext ctx, out List<string> variableEmailList, out List<string> variablePhoneList)
        {
            variableEmailList = new List<string>();
            variablePhoneList = new List<string>();
            List<UserMember> userMemberList = null;
            bool isRecover = false;
            if (ctx.ProcessInstance != null)
            {
                // Recovery applies only when the engine action variable is "Recover" and the
                // recovery started at this very activity instance.
                isRecover = ObjectUtils.Object2String(ctx.ProcessInstance.GetCustomerVariable("EngineAction")) == "Recover" && ObjectUtils.Object2String(ctx.ProcessInstance.GetCustomerVariable("EngineActionStartActInstId")) == ctx.ActivityInstanceId;
            }
            // Clearing SpecifyActivityHandler after use means the specified handlers are taken
            // once; on this path the email and phone lists stay empty.
            if (isRecover && IsSpecifyActivityHandler(ctx, out userMemberList))
            {
                ctx.ProcessInstance.SpecifyActivityHandler = null;
                return userMemberList;
            }

            WFTestApprovalActionParticipantContext pec = new WFTestApprovalActionParticipantContext(ctx);
            //克隆
            Func<object, object> cloneObj = (o) => SerializatonUtil.Deserialize(SerializatonUtil.Serialize(o));
            // Falls back to Receivers when Participants is absent or any participant has null
            // Receivers.
            if (IsParticipantsNull(Participants))
            {
                var tempMembers = Receivers.GetValue(ctx);
                tempMembers = (List<IMember>)cloneObj(tempMembers);

                SetMemberWarpper(pec, tempMembers);
                IUserRepository iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                return iRepository.GetUserList(ctx.BOSContext, tempMembers);
            }

            // Participants whose condition evaluates to false are skipped; a null or blank
            // condition counts as true.
            IEnumerable<ActionParticipant> participants = Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            ActionParticipant[] actparticipants = participants.Where(t => EvaluateToBool(ctx, t.Condition)).ToArray();
            // When no scheme matches, ThrowException raises WFNoMemberException instead of
            // returning an empty list.
            if (actparticipants.Length == 0)
            {
                ThrowException(ctx);
            }
            // Schemes are tried in order and the first one yielding any user, email or phone wins.
            // If none does, an empty list is returned and the out lists hold the last scheme's
            // empty results.
            foreach (var participant in actparticipants)
            {
                var members = GetMembersBySchemeType(participant);
                members = (List<IMember>)cloneObj(members);

                SetMemberWarpper(pec, members);
                // The designer version is pushed onto combination members only for version 1 and
                // above.
                if (ctx.Process.Process.FlowDesignerVersion >= 1)
                {
                    var combinationMembers = members.Where(r => r is CombinationMember && r != null).Select(r => r as CombinationMember).ToList();
                    combinationMembers.ForEach(combinationMember => combinationMember.FlowDesignerVersion = ctx.Process.Process.FlowDesignerVersion);
                }

                IUserRepository iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                userMemberList = iRepository.GetUserList(ctx.BOSContext, members);
                // Collects the raw values of members whose exact runtime type matches, so
                // subclasses of the variable member type are not included.
                Func<Type, List<string>> GetVariableValues = variableMemberType =>
                {
                    var variableList = iRepository.GetMessageVariableValues(ctx.BOSContext, members.Where(r => r.GetType() == variableMemberType)).Distinct().ToList();
                    IEnumerable<string> FormatVariableValues(string key)
                    {
                        try
                        {
                            var dynamicContext = new WFTestDynamicContext(ctx);
                            string parsedText = new DynamicText(key).Parse(dynamicContext);
                            var lines = ExpandEntityFieldJSON(parsedText).Replace(";", ",").Split('\n');
                            return lines.Select(r => r.Trim()).Where(r => !ObjectUtils.IsNullOrEmpty(r)).SelectMany(r =>
                            {
                                var parts = r.Split(',');
                                return parts.Select(p => p.Trim());
                            }).Where(r => !ObjectUtils.IsNullOrEmpty(r)).ToList();
                        }
                        catch (Exception ex)
                        {
                            var msg = ResManager.LoadKDString("解析邮箱、手机号时报错。", "002529030035672", SubSystemType.PT, new object[0]);
                            LoggerWithContext.Error(ctx.BOSContext, "WFTestMessageAction", msg, ex);
                            return new List<string>();
                        }
                    }
                    return variableList.SelectMany(FormatVariableValues).Distinct().ToList();
                };

                Regex emailRegex = new Regex(@"^[a-zA-Z0-9_.-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)+$");
                Regex mobileregex = new Regex(@"^[0-9]+$");
                variableEmailList = GetVariableValues(typeof(EmailVariableMember)).Where(r => emailRegex.IsMatch(r)).ToList();
                variablePhoneList = GetVariableValues(typeof(PhoneVariableMember)).Where(r => mobileregex.IsMatch(r)).ToList();
                // An empty user list still ends the search when email or phone values were found.
                if (userMemberList.Count > 0 || variableEmailList.Any() || variablePhoneList.Any())
                {
                    return userMemberList;
                }
            }
            return new List<UserMember>();
        }

        /// <summary>
        /// 抛出异常信息
        /// </summary>
        /// <param name="ctx"></param>
        private void ThrowException(ActionEventContext ctx)
        {
            var message = ResManager.LoadKDString("没有符合条件的参与人方案。", "002534030016666", SubSystemType.BOS);
            throw new WFNoMemberException(message);
        }

        /// <summary>
        /// Groups non-null members by their type name for the summary text. Members that implement
        /// ISetMemberWrapper get the test participant context, which GetUserList later works with.
        /// </summary>
        private void SetMemberWarpper(WFTestApprovalActionParticipantContext pec, IEnumerable<IMember> members)
        {
            Dictionary<string, List<IMember>> memberGroups = new Dictionary<string, List<IMember>>();
            foreach (IMember member in members)
            {
                if (member == null)
                {
                    continue;
                }
                string memberTypeName = member.MemberTypeName(pec.ActionEventContext.BOSContext);
                List<IMember> membersInGroup = null;
                if (!memberGroups.TryGetValue(memberTypeName, out membersInGroup))
                {
                    membersInGroup = new List<IMember>();
                    memberGroups[memberTypeName] = membersInGroup;
                }
                membersInGroup.Add(member);
                if (member is ISetMemberWrapper)
                {
                    ((ISetMemberWrapper)member).SetMemberWrapper(pec);
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, List<IMember>> memberGroup in memberGroups)
            {
                string memberType = memberGroup.Key;
                List<IMember> memberList = memberGroup.Value;
                // Each group is written as "Type:(n1,n2);", so two groups read "A:(x,y);B:(z);".
                sb.Append(memberType).Append(":(");
                for (int i = 0; i < memberList.Count; i++)
                {
                    IMember m = memberList[i];
                    if (i > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(m.Name);
                }
                sb.Append(");");
            }
            _userMemberConfig = sb.ToString();
        }

        /// <summary>
        /// 防止组合成员权限下的分配方式不是角色，因此上一步CombinationMember进行过滤
        /// </summary>
        /// <param name="participant"></param>
        /// <returns></returns>
        private List<IMember> GetMembersBySchemeType(ActionParticipant participant)
        {
            List<IMember> members = new List<IMember>();
            // The combination scheme keeps only the first combination member. Every other scheme
            // keeps all receivers except combination members.
            if (participant.SchemeType == ParticipantSchemeType.Combination)
            {
                // With no combination member among the receivers, the combination scheme yields an
                // empty list and so no users.
                IMember combineMember = participant.Receivers.FirstOrDefault(t => t is CombinationMember);
                if (combineMember != null)
                {
                    members.Add(combineMember);
                }
            }
            else
            {
                foreach (var item in participant.Receivers)
                {
                    if (!(item is CombinationMember))
                    {
                        members.Add(item);
                    }
                }
            }
            return members;
        }

        /// <summary>
        /// Returns true only when the dictionary exists and holds a non-null list for this activity
        /// id; an empty list still returns true, so recovery then resolves no users.
        /// </summary>
        private bool IsSpecifyActivityHandler(ActionEventContext ctx, out List<UserMember> userList)
        {
            userList = null;
            Dictionary<int, List<UserMember>> specifyActivityHandler = ctx.ProcessInstance.SpecifyActivityHandler;
            if (specifyActivityHandler != null)
            {
                specifyActivityHandler.TryGetValue(ctx.ActivityId, out userList);
            }
            else
            {
                return false;
            }
            if (userList == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the argument is missing or any participant lacks a receiver list, which sends
        /// GetReceiveUsers to the Receivers argument.
        /// </summary>
        private bool IsParticipantsNull(InArgument<IEnumerable<ActionParticipant>> participants)
        {
            //弹出框用不到Participants
            if (participants == null)
            {
                return true;
            }
            IEnumerable<ActionParticipant> participantList = participants.GetConstValue<IEnumerable<ActionParticipant>>();
            if (participantList.Any(t => t.Receivers == null))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A participant with no rule expression always matches.
        /// </summary>
        private bool EvaluateToBool(ActionEventContext ctx, RuleExpression expression)
        {
            if (expression == null)
            {
                return true;
            }
            return this.EvaluateToBool(ctx, expression.CompiledExpression);
        }

        /// <summary>
        /// A blank compiled expression counts as true. Otherwise the script result must be a bool;
        /// a null result or any other type throws WorkflowKernelException, with the actual type
        /// name appended.
        /// </summary>
        private bool EvaluateToBool(ActionEventContext ctx, string expression)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("EvaluateToBool.ActionEventContext ctx is null");
            }
            if (string.IsNullOrWhiteSpace(expression))
            {
                return true;
            }
            object obj = ctx.ExecuteScript(new BOSExpression(expression, ExpressionKind.Script, null, false));
            if (obj is bool)
            {
                return (bool)obj;
            }
            if (obj == null)
            {
                throw new WorkflowKernelException(ResManager.LoadKDString("MAP表达式计算结果为空", "002534030016672", SubSystemType.BOS, new object[0]));
            }
            throw new WorkflowKernelException(ResManager.LoadKDString("MAP表达式计算结果的类型不正确，期望的类型为Bollean，实际类型为：", "002534030016675", SubSystemType.BOS, new object[0]) + obj.GetType().Name);
        }

        /// <summary>
        /// 在表格中保存的接收者列表
        /// </summary>
        /// <returns></returns>
        public List<IMember> GetMembers()
        {
            // Flattens the receivers of every participant without evaluating conditions or
            // applying the scheme filter used in GetReceiveUsers.
            if (Participants == null)
            {
                return new List<IMember>();
            }
            IEnumerable<ActionParticipant> participants = Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            var members = new List<IMember>();
            // A participant whose Receivers is null adds no member.
            foreach (var participant in participants)
            {
                if (participant.Receivers != null)
                    members.AddRange(participant.Receivers);
            }
            return members;
        }

        /// <summary>
        /// Reports the action name, title, member summary, resolved receivers and the outcome
        /// message produced by Execute.
        /// </summary>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            WFTestActionEventLog log = new WFTestActionEventLog();
            log.ActionName = _messageAction.DisplayName.ToString();
            log.Title = _title;
            log.UserMemberConfig = _userMemberConfig;
            StringBuilder messageReceivers = new StringBuilder();
            if (!_users.IsEmpty())
            {
                IUserRepository iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                // Ids are deduplicated before the name lookup, so a user reached both directly and
                // through delegation is named once.
                long[] userIds = this._users.Select(r => Convert.ToInt64(r.Id)).Distinct().ToArray();
                string userNames = iRepository.GetUserNames(ctx.BOSContext, userIds);
                messageReceivers.Append(userNames).Append(";");
            }
            if (!_variableEmailList.IsEmpty())
            {
                messageReceivers.Append(string.Join(",", _variableEmailList)).Append(";");
            }
            if (!_variablePhoneList.IsEmpty())
            {
                messageReceivers.Append(string.Join(",", _variablePhoneList)).Append(";");
            }
            if (messageReceivers.Length > 0)
            {
                // Strips the last ";" left by whichever group was appended last.
                messageReceivers.Remove(messageReceivers.Length - 1, 1);
            }
            else
            {
                // When no user, email or phone was resolved, the localized text for "none" is
                // logged instead of an empty string.
                messageReceivers.Append(ResManager.LoadKDString("无", "002529030022961", SubSystemType.PT, new object[0]));
            }
            log.MessageReceivers = messageReceivers.ToString();

            log.AddCustomerProperty("msgReceivers", ResManager.LoadKDString("解析出的消息接收人", "00215568000009691", SubSystemType.PT, new object[0]), messageReceivers.ToString(), true);

            log.AddCustomerProperty("messageExecuteResult", ResManager.LoadKDString("模拟解析结果", "00215568000008460", SubSystemType.PT, new object[0]), this._logMessage, true);
            return log.ToJSONObject();
        }

        protected override void WriteActionEventExecuteLog(ActionEventContext ctx, JSONObject log)
        {
            // The base log call runs before the throw below, so the log write is attempted even
            // for a stopped run.
            base.WriteActionEventExecuteLog(ctx, log);

            // Repeats the check from Execute and throws with the "process terminated" message,
            // stopping the simulated flow when no receiver exists and jumping is not enabled.
            if (this._users.IsEmpty() && this._variableEmailList.IsEmpty() && this._variablePhoneList.IsEmpty())
            {
                if (JumpNoReceiver == null || !JumpNoReceiver.GetValue(ctx))
                {
                    throw new WorkflowException(_logMessage);
                }
            }
        }

        public override void InitDefault()
        {
            base.InitDefault();
            // Defaults are forwarded to the wrapped definition only when one was supplied through
            // the constructor.
            if (this._messageAction != null)
            {
                this._messageAction.InitDefault();
            }
        }
    }
}
