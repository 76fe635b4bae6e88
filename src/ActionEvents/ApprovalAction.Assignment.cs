/*
 * Builds the approval to-do (Assign) for an approval action and decides who receives it.
 * GetReceiveUsers resolves receivers from handlers specified on the process instance, from the
 * default Receivers, or from the first condition-matching participant scheme that yields users.
 * BuildAssign calls CreateAssign for the header and then fills receivers, names and truncated
 * title and content. BuildReadyApprovalItems prepares staggered items for serial approval,
 * SaveAssign persists the assign, and CreateBroadCast sends desktop reminders. The suspendedMsg
 * field is cleared and filled by GetReceiveUsers and read through SuspendedMsg by
 * ValidateReceiver, so the suspension text always reflects the latest GetReceiveUsers call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.MainConsole;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public partial class ApprovalAction : ActionEvent, ISupportInitialize
    {
        /// <summary>
        /// 创建审批分配
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private Assign BuildAssign(ActionEventContext ctx,
            IList<UserMember> userList,
            DynamicObjectCollection consignRuleList)
        {
            // The header (sender, activity, create time, message id) is built first; the values
            // below only add receivers and names to it.
            var assign = CreateAssign(ctx);
            string title = "title";
            string content = "content";

            var assignmentRepo = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            // The repository builds one Receiver per resolved receiver using consignRuleList, so
            // the receiver ids can include users absent from userList; those are looked up below.
            List<Receiver> receiverList = assignmentRepo.CreateReceiver(ctx, userList, consignRuleList, title, content);

            List<UserMember> tempUsers = userList.ToList();
            var receiveUserIds = receiverList.Select(i => i.ReceiverId.ToString());
            // Receiver ids are compared as strings against UserMember.Id, so only ids with no
            // matching user in userList are fetched from the member service.
            var otherUserIds = receiveUserIds.Where(r => !userList.Any(u => (u.Id == r))).ToList();
            if (otherUserIds.Count > 0)
            {
                var memberService = ServiceHelper.GetService<IMemberService>();
                tempUsers.AddRange(memberService.GetUserMemebers(ctx.BOSContext, otherUserIds));
            }
            // Keeps receiver order; an id with no matching user yields null here, and those nulls
            // are skipped when collecting names.
            IEnumerable<UserMember> receiveUsers = receiveUserIds.Select(c => tempUsers.FirstOrDefault(u => u.Id == c));
            IEnumerable<string> receiveUsersName = receiveUsers.Where(i => i != null).Select(i => i.Name);
            // When a receiver has no user entry or an empty name, all names are fetched from the
            // user repository by receiver id, and its trailing comma is trimmed.
            if (receiveUsers.Any(r => string.IsNullOrEmpty(r?.Name)))
            {
                var userRepo = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                // Receiver ids are parsed back to long for the repository, which returns a
                // comma-joined name list.
                assign.ReceiverNames = userRepo.GetUserNames(ctx.BOSContext, receiveUserIds.Select(r => long.Parse(r)).ToList()).TrimEnd(',');
            }
            else
            {
                assign.ReceiverNames = string.Join(",", receiveUsersName);
            }
            // The stored receiver names are cut to 510 with a "..." suffix when longer.
            assign.ReceiverNames = StringUtils.SubStr(assign.ReceiverNames, ctx.BOSContext, 510, "...");
            // Built only from users found in memory, so this can list fewer names than
            // ReceiverNames when the repository fallback above was used.
            string currentApprover = string.Join(",", receiveUsersName);
            ctx.ActivitySession.Add("CurrentApprover", currentApprover);

            var workflowContext = new WorkflowDynamicContext(ctx);
            title = GetTitle(ctx, workflowContext);
            assign.ContentClob = GetContent(ctx, workflowContext);
            // ContentClob keeps the full text, while each receiver gets a copy cut to 2000 with
            // "...".
            content = StringUtils.SubStr(assign.ContentClob, ctx.BOSContext, 2000, "...");

            #region V4.0
            // The title and content produced at 47 are replaced here by the values from the
            // workflow dynamic context before each receiver is added to the assign.
            foreach (var item in receiverList)
            {
                item.Title = title;
                item.Content = content;
                assign.Receivers.Add(item);
            }
            #endregion
            return assign;
        }

        /// <summary>
        /// 创建待办消息
        /// </summary>
        /// <param name="ctx"></param>
        private Assign CreateAssign(ActionEventContext ctx)
        {
            var assign = new Assign(new DynamicObject(Kingdee.BOS.Workflow.Assignment.Assign.AssignItemType));

            // Links the to-do to the running process and activity instances and to this action
            // event.
            assign.ProcessInstanceId = ctx.ProcessInstanceId;
            assign.ActivityInstanceId = ctx.ActivityInstanceId;
            assign.ActionEventId = ActionEventId;
            assign.CreateTime = GetSystemDateTime(ctx.BOSContext);
            assign.Status = Models.EnumStatus.AssignStatus.Normal;

            // 待办关联的审批任务的超时处理方式
            if (CanTimeoutDeal != null)
            {
                CanTimeoutDeal.GetConstValue();
            }

            if (TimeOutDealWith != null)
            {
                TimeOutDealWith.GetConstValue();
            }

            // Sender defaults to the current user; the steps below may replace it.
            assign.SenderId = ctx.BOSContext.UserId.ToString();

            var assignmentRepo = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            string preApprovalAssignId = GetPrePreApprovalAssignId(ctx);
            // The sender becomes the receiver of the previous approval assignment when one exists
            // (id > 0).
            long receiverId = assignmentRepo.GetReceiverIDByApprovalAssignID(ctx.BOSContext, preApprovalAssignId,true);
            if (receiverId > 0)
            {
                assign.SenderId = receiverId.ToString();
            }
            else
            {
                // With no previous receiver, the process originator is used, or the current user
                // stays when there is no process instance.
                assign.SenderId = ctx.ProcessInstance != null ? ctx.ProcessInstance.OriginatorId.ToString() : assign.SenderId;
            }

            assign.ActivityId = ctx.ActivityId;
            assign.ActivityName = ctx.Activity.Activity.DisplayName;
            assign.AssignName = DisplayName;
            assign.PreApprovalAssignId = preApprovalAssignId;


            #region V4.0
            // Each assign gets a fresh GUID as its message id.
            assign.YZJMsgId = Guid.NewGuid().ToString();
            #endregion
            return assign;
        }

        /// <summary>
        /// Sends desktop reminders for a saved assign to its receivers, except the ids in
        /// autoReceivers; it returns early when nobody is left.
        /// </summary>
        private void CreateBroadCast(ActionEventContext ctx, Assign item, List<long> autoReceivers)
        {
            List<long> receiverList = new List<long>();
            //1 获取处理人集合
            List<long> receivers = item.Receivers.Select(o => o.ReceiverId).ToList();
            // A null autoReceivers keeps every receiver.
            if (autoReceivers != null)
            {
                receivers.RemoveAll(o => autoReceivers.Contains(o));
            }

            if (ListUtils.IsEmpty(receivers))
            {
                return;
            }
            var messageRepository = RepositoryFactory.GetService<IMessageRepository>(ctx.BOSContext);
            //2 获取需要发送桌面提醒的处理人
            foreach (var receiver in receivers)
            {
                //获取发送状态
                bool state = messageRepository.GetIsAssignReceWindowRemind(ctx.BOSContext, receiver);
                // Only receivers whose desktop-reminder setting is on, as the message repository
                // reports it, are notified.
                if (state)
                {
                    receiverList.Add(receiver);
                }
            }

            if (ListUtils.IsEmpty(receiverList))
            {
                return;
            }

            //3 调用服务插入桌面提醒的数据
            LocaleValue msgTitle = new LocaleValue(ResManager.LoadKDString("您有新的待办消息", "002525000006300", SubSystemType.BOS));//标题
            // The reminder text is the first receiver's title, which BuildAssign sets to the same
            // value for every receiver.
            LocaleValue msgContent = new LocaleValue(item.Receivers[0].Title);//内容

            string msgLevel = "2";//重要性（消息优先级）
            // The reminder expires six minutes after the server's current time.
            DateTime msgExpireTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext).AddMinutes(6);//过期时间
            string msgEntry = item.AssignId;//入口参数
            bool bSendWin = true;//是否推送到windows桌面
            List<int> userIds = new List<int>();
            // Convert.ToInt32 throws OverflowException for an id beyond the int range.
            receiverList.ForEach(x => userIds.Add(Convert.ToInt32(x)));
            var broadcastService = ServiceHelper.GetService<IBroadcastMsgService>();

            // The assign id is passed as the entry parameter so that the reminder points back to
            // this to-do.
            broadcastService.BroadCastInsert(ctx.BOSContext, (string)msgTitle, (string)msgContent, msgLevel, msgExpireTime, userIds, msgEntry, bSendWin);
        }

        /// <summary>
        /// 保存待办及分配
        /// </summary>
        /// <param name="assign"></param>
        protected virtual void SaveAssign(ActionEventContext ctx, ApprovalAssign approvalAssign, Assign assign)
        {
            var assignmentRepo = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);

            // Zero means no reject-return activity is set, so the last one is looked up from the
            // repository before the approval assignment is created.
            if (approvalAssign.RejectReturnAct == 0)
            {
                approvalAssign.RejectReturnAct = assignmentRepo.GetLastRejectReturnActId(ctx.BOSContext, assign, approvalAssign);
            }
            assignmentRepo.CreateApprovalAssign(ctx.BOSContext, assign, approvalAssign);
        }

        /// <summary>
        /// Builds per-receiver approval items only for serial approval with at least two receivers;
        /// for any other case, including a null policy or assign or an empty rule list, it returns
        /// an empty list.
        /// </summary>
        private List<ApprovalItem> BuildReadyApprovalItems(ActionEventContext ctx, Assign assign, ApprovalAssign policy)
        {
            List<ApprovalItem> items = new List<ApprovalItem>();
            if (policy == null || assign == null)
            {
                return items;
            }

            if (policy.Rule == null || policy.Rule.Count == 0)
            {
                return items;
            }

            if (assign.Receivers == null || assign.Receivers.Count <= 1)
            {
                return items;
            }

            var rule = policy.Rule[0];
            // Only the first rule decides serial mode.
            var isSerialModel = rule.IsSerialModel;
            if (!isSerialModel)
            {
                return items;
            }
            // OpenTime is staggered by index seconds; for three receivers it is CreateTime+1s, +2s
            // and +3s, which keeps the receivers in order.
            int index = 1;
            foreach (var receiver in assign.Receivers)
            {
                var approvalItem = new ApprovalItem(new DynamicObject(ApprovalItem.ApprovalItemType))
                {
                    ApprovalAssignId = policy.ApprovalAssignId,
                    OpenTime = assign.CreateTime.AddSeconds(index),
                    ReadStatus = ReadStatus.Unread,
                    Status = Models.EnumStatus.ApprovalItemStatus.Planned,
                    ReceiverId = receiver.ReceiverId,
                };
                items.Add(approvalItem);
                index++;
            }
            // Only the first receiver starts as Initial; the others stay Planned.
            items[0].Status = Models.EnumStatus.ApprovalItemStatus.Initial;
            return items;
        }

        /// <summary>
        /// Reports whether the process instance carries handlers specified for the current
        /// activity; an empty list still counts as specified.
        /// </summary>
        private static bool IsSpecifyActivityHandler(ActionEventContext ctx, out List<UserMember> userList)
        {
            userList = null;

            Dictionary<int, List<UserMember>> specifyActivityHandler = ctx.ProcessInstance.SpecifyActivityHandler;
            if (specifyActivityHandler != null)
            {
                // TryGetValue leaves userList null when the activity has no entry, which leads to
                // false below.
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
        /// 这个方法是给校验函数提供支持的，为什么现有的方法不行呢 因为现有的方法是在前置处理的
        /// 而其他节点的情况不具备进行前置处理
        /// </summary>
        /// <returns></returns>
        public List<Models.ApprovalAssignment.ActualParticipants> GetPreReceiveUsers(ActionEventContext ctx, int postId = 0, int previousActId = 0, long assignReceiverId = 0)
        {
            var allUsers = new List<Models.ApprovalAssignment.ActualParticipants>();
            var userRepo = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
            ApprovalActionParticipantContext actionParticipantCtx = new ApprovalActionParticipantContext(ctx, true);
            // Zero or a negative value means no receiver was given, so the current user is used.
            long receiverId = assignReceiverId;
            if (receiverId <= 0)
            {
                receiverId = ctx.BOSContext.UserId;
            }

            // With no participant schemes, each default receiver becomes its own entry, even when
            // it resolves to no users.
            if (IsParticipantsNull(Participants))
            {
                IEnumerable<IMember> receivers = Receivers.GetValue(ctx);
                SetPreMemberWarpper(actionParticipantCtx, receivers, receiverId, postId, previousActId);
                foreach (var item in receivers)
                {
                    Models.ApprovalAssignment.ActualParticipants member = new Models.ApprovalAssignment.ActualParticipants();
                    // Scheme id "0" and name "default" mark entries that come from Receivers
                    // rather than from a scheme.
                    member.SchemeId = "0";
                    member.SchemeName = "default";
                    member.ParticipantsDefinition = item;
                    member.ActualUserMember = userRepo.GetUserListNoUpdateUserName(ctx.BOSContext, new List<IMember>() { item });
                    allUsers.Add(member);
                }
            }
            // With no Participants, user names are filled once over all collected users and the
            // default entries are returned.
            if (Participants == null)
            {


                if (allUsers.Count > 0)
                {
                    var users = new List<UserMember>();
                    foreach (var member in allUsers)
                    {
                        users.AddRange(member.ActualUserMember);
                    }
                    userRepo.SetUserName(ctx.BOSContext, users);
                }
                return allUsers;
            }
            IEnumerable<ActionParticipant> schemes = Participants.GetConstValue();
            // Only schemes whose condition evaluates to true take part, in their declared order.
            ActionParticipant[] availableSchemes = schemes.Where((ActionParticipant t) => EvaluateToBool(ctx, t.Condition)).ToArray();

            foreach (var optionalScheme in availableSchemes)
            {
                // Get the actual members
                List<IMember> members = GetMembersBySchemeType(optionalScheme);
                // For designer version 1 or later, each combination member carries the process's
                // designer version.
                if (ctx.Process.Process.FlowDesignerVersion >= 1)
                {
                    members.Where(r => r is CombinationMember && r != null).Select(r => r as CombinationMember).ToList().ForEach(combinationMember =>
                    {
                        combinationMember.FlowDesignerVersion = ctx.Process.Process.FlowDesignerVersion;
                    });
                }
                // Set the optional declared member type
                SetPreMemberWarpper(actionParticipantCtx, members, receiverId, postId, previousActId);

                // resolve the members to actual users.
                foreach (var item in members)
                {
                    // Each member is resolved on its own so that every entry keeps the definition
                    // that produced its users; members with no users are left out.
                    List<IMember> receivers = new List<IMember>();
                    receivers.Add(item);
                    List<UserMember> actualMembers = userRepo.GetUserListNoUpdateUserName(ctx.BOSContext, receivers);
                    if (actualMembers.Count > 0)
                    {
                        Models.ApprovalAssignment.ActualParticipants member = new Models.ApprovalAssignment.ActualParticipants();
                        member.SchemeId = optionalScheme.Id;
                        member.SchemeName = (string)optionalScheme.Name;
                        member.ParticipantsDefinition = item;
                        member.ActualUserMember = actualMembers;
                        allUsers.Add(member);
                    }
                }
                // The loop stops after the first scheme once the list holds entries, so later
                // schemes are used only when earlier ones resolve nobody.
                if (allUsers.Count > 0)
                {
                    var users = new List<UserMember>();
                    foreach (var member in allUsers)
                    {
                        users.AddRange(member.ActualUserMember);
                    }
                    userRepo.SetUserName(ctx.BOSContext, users);
                    return allUsers;
                }
            }
            // Returns an empty list, or only default-receiver entries, when no scheme resolved any
            // user; names are not filled on this path.
            return allUsers;
        }

        /// <summary>
        /// 得到审批分配应该发送的人
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        private IList<UserMember> GetReceiveUsers(ActionEventContext ctx, ApprovalAssign policy)
        {
            // The suspension text is rebuilt on every call, so it describes only this resolution.
            suspendedMsg.Clear();
            List<UserMember> userList = null;
            // Handlers specified on the process instance take precedence over every scheme.
            if (IsSpecifyActivityHandler(ctx, out userList)) return userList;

            ApprovalActionParticipantContext actionParticipantCtx = new ApprovalActionParticipantContext(ctx);

            if (IsParticipantsNull(Participants))
            {
                IEnumerable<IMember> receivers = Receivers.GetValue(ctx);
                SetMemberWarpper(actionParticipantCtx, receivers);

                var userRepo = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                return userRepo.GetUserList(ctx.BOSContext, receivers);
            }

            IEnumerable<ActionParticipant> schemes = Participants.GetConstValue();
            ActionParticipant[] availableSchemes = null;
            // Any failure while evaluating a scheme condition is rethrown as WFNoMemberException
            // with the original message.
            try
            {
                availableSchemes = schemes.Where((ActionParticipant t) => EvaluateToBool(ctx, t.Condition)).ToArray();
            }
            catch (Exception ex)
            {
                throw new WFNoMemberException(ex.Message);
            }

            // With no matching scheme, ThrowException suspends the flow unless auto-jump is
            // allowed; in that case the loop runs zero times and an empty list is returned.
            if (ListUtils.IsEmpty(availableSchemes))
            {
                ThrowException(ctx, policy);
            }
            foreach (var optionalScheme in availableSchemes)
            {
                // Get the actual members
                List<IMember> members = GetMembersBySchemeType(optionalScheme);

                SetMemberWarpper(actionParticipantCtx, members);

                // Unlike GetPreReceiveUsers, the designer version is pushed after the member
                // wrapper is set.
                if (ctx.Process.Process.FlowDesignerVersion >= 1)
                {
                    members.Where(r => r is CombinationMember && r != null).Select(r => r as CombinationMember).ToList().ForEach(combinationMember =>
                    {
                        combinationMember.FlowDesignerVersion = ctx.Process.Process.FlowDesignerVersion;
                    });
                }

                // resolve the members to actual users.
                var userRepo = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                List<UserMember> receivers = userRepo.GetUserList(ctx.BOSContext, members);
                // The first scheme that resolves any user wins, and later schemes are not
                // evaluated for users.
                if (receivers.Count > 0)
                {
                    return receivers;
                }
                else
                {
                    //没有参与者时记录挂起信息
                    if (members != null && members.Count > 0 && optionalScheme != null && optionalScheme.Name != null)
                    {
                        // A scheme that resolves nobody adds "SchemeName:memberText:MemberName;"
                        // for each non-null member to the suspension text, in the user's locale.
                        string nameStr = optionalScheme.Name.GetString(ctx.BOSContext.UserLocale.LCID);
                        suspendedMsg.Append(nameStr);
                        suspendedMsg.Append(":");
                        foreach (var item in members)
                        {
                            if (item == null)
                                continue;
                            string memberText = GetSuspendMsgByMember(item);
                            if (item.Name != null)
                            {
                                memberText = $"{memberText}:{item.Name}";
                            }
                            suspendedMsg.Append(memberText);
                            suspendedMsg.Append(";");
                        }
                    }

                }
            }
            // An empty list means no scheme produced receivers; ValidateReceiver decides between
            // jumping and suspending.
            return new List<UserMember>();
        }

        /// <summary>
        /// 验证审批者
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="approvalAssign"></param>
        /// <param name="users"></param>
        /// <returns></returns>
        protected virtual bool ValidateReceiver(ActionEventContext ctx, ApprovalAssign approvalAssign, ref IList<UserMember> users)
        {
            var result = true;
            //如果没有分配到审批者则走跳转设置
            if (users == null || users.Count <= 0)
            {
                result = false;
                // Empty or null users give false whether or not the flow jumps.
                var needToJump = IsAutoJump(ctx, approvalAssign);

                //不跳转时抛出异常挂起
                if (needToJump)
                {
                    // When jumping, the approval result variable receives the policy's default
                    // result instead of waiting for approvers.
                    ctx.TrySetValue(approvalAssign.VariableName, approvalAssign.DefaultResult);
                }
                else
                {
                    // Without a jump, the flow is suspended with the scheme-and-member details
                    // gathered by GetReceiveUsers, or the generic message.
                    throw new WFNoMemberException(SuspendedMsg);
                }


            }
            return result;
        }
        /// <summary>
        /// 没有符合条件的参与人方案：允许跳过时交给 ValidateReceiver 跳转，否则挂起。
        /// </summary>
        private void ThrowException(ActionEventContext ctx, ApprovalAssign policy)
        {
            // When auto-jump applies it returns quietly, and the caller's empty receiver list
            // leads to the jump in ValidateReceiver.
            if (IsAutoJump(ctx, policy))
            {
                return;
            }
            throw new WFNoMemberException(ResManager.LoadKDString("没有符合条件的参与人方案。", "002534030016666", SubSystemType.BOS));
        }

        private string SuspendedMsg
        {
            get
            {
                // Any gathered text has a trailing ';', so it is returned with trailing semicolons
                // trimmed; otherwise the generic no-participant message is used.
                if (suspendedMsg.Length > 1)
                {

                    return suspendedMsg.ToString().TrimEnd(';');
                }
                return ResManager.LoadKDString("未找到参与人，请检查用户、角色、员工、岗位、部门、汇报关系中是否存在有效的用户", "002534030023943", SubSystemType.WF);
            }
        }
    }
}
