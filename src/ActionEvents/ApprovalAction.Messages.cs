/*
 * Builds the notifications and the assignment record for an approval activity of a workflow
 * process. SendMessage turns one Assign into a message and posts it to the base platform for the
 * distinct receivers. It then sends SMS and e-mail at once only when their configured delay is
 * zero (or, for e-mail, when immediate sending is set). Last, it may post a workflow timeout
 * message, depending on a system parameter. GetTitlePre supplies the localized prefix that
 * SendMessage puts in front of SMS text. CreateApprovalAssign copies the activity's configured
 * options into a new ApprovalAssign, using false or 0 for unset options, and adds data from the
 * running process instance.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.Core.Form;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ServiceFactory = Kingdee.BOS.Workflow.Contracts.ServiceFactory;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// XX系统审批活动
    /// </summary>
    public partial class ApprovalAction: ActionEvent, System.ComponentModel.ISupportInitialize
    {
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="assign"></param>
        /// <param name="senderId"></param>
        private void SendMessage(ActionEventContext ctx, Assign assign, long senderId)
        {
            // Receivers come from the assignment, so the same person can appear more than once;
            // the loop further down removes the duplicates.
            DynamicObjectViewCollection<Receiver> receivers = assign.Receivers;
            WorkflowDynamicContext wfCtx = new WorkflowDynamicContext(ctx);
            // This message is the template for every channel below; each channel works on a Clone
            // so its edits do not leak into the others.
            var message = (Message)new DynamicObject(Message.MessageDynamicObjectType);
            // The prefix is read once here but used only for SMS content, not for the title
            // despite the method name.
            var noticePreFix = GetTitlePre(ctx.BOSContext);
            message.Title = GetTitle(ctx, wfCtx);
            message.ContentClob = GetContent(ctx, wfCtx);
            // Content is a shortened copy of ContentClob: at most 2000 units as measured by
            // StringUtils.SubStr, ending in "..." when cut. ContentClob keeps the full text.
            message.Content = StringUtils.SubStr(message.ContentClob, ctx.BOSContext, 2000, "...");
            // Titles never carry approval links, so both the single-language and the per-language
            // placeholders are removed from the title in every case.
            message.Title = message.Title.Replace("{WF.ApprovalUrl}", "");
            message.Title = Regex.Replace(message.Title, @"{WF.MulLangApprovalUrl\(\d+\)}", "");

            var dbService = ServiceHelper.GetService<IDBService>();
            // One new sequence value is requested, and the single element of the returned array
            // becomes the message id.
            message.MessageId = dbService.GetSequenceString(1)[0];

            message.SenderId = senderId;
            // FormId and FormKey are optional activity properties; when unset, the message has no
            // business object reference.
            message.ObjectTypeId = FormId == null ? null : FormId.GetValue(ctx);
            message.KeyValue = FormKey == null ? null : FormKey.GetValue(ctx);
            message.ProcinstId = ctx.ProcessInstanceId;
            message.ActInstId = ctx.ActivityInstanceId;
            message.ActivityId = ctx.ActivityId;
            message.AssignId = assign.AssignId;

            //获取所有receiver集合
            var receiverUsers = new List<UserMember>();
            foreach (var receiver in receivers)
            {
                // Duplicates are filtered by comparing the receiver id as a string, so each person
                // id is kept once in receiverUsers.
                if (!receiverUsers.Any(u => u.Id == receiver.ReceiverId.ToString()))
                    receiverUsers.Add(new UserMember() { Id = receiver.ReceiverId.ToString() });  //个人 【此处目前就是指person ID】
            }

            //发送基础平台消息
            IMessageService messageService = ServiceFactory.GetMessageService(ctx.BOSContext);
            // The base-platform message is sent regardless of the SMS and e-mail settings; ids are
            // converted back from strings to longs and de-duplicated again.
            messageService.SendSimpleMessageByBasicPlatform(ctx.BOSContext, BPMsgSourceNumber.WF, new List<Message>() { message }, receiverUsers.Select(t => Convert.ToInt64(t.Id)).Distinct().ToArray());

            //发送基础平台桌面、手机、微信以及其他消息
            var checkFlag = false;
            // defMsg is cloned before the e-mail branch prefixes the assign HTML tag onto message,
            // so the later timeout message keeps the plain content.
            var defMsg = (Message)message.Clone();
            // SMS goes out here only when SMS notice is on, its send time is the constant 0 and
            // its minute offset is unset or 0; any nonzero delay skips this immediate send.
            if (this.IsSMSNotice != null && this.IsSMSNotice.GetValue(ctx) && this.SendSMSTime != null && (int)this.SendSMSTime.GetConstValue<long>() == 0 && (this.SendSMSMinute == null || (int)this.SendSMSMinute.GetConstValue<long>() == 0))
            {
                // checkFlag records that at least one channel was sent immediately, which gates
                // the timeout message at the end.
                checkFlag = true;
                // Contacts are fetched for the distinct receiver ids; only their phone numbers are
                // used.
                var contactList = ServiceHelper.GetService<ISendMailService>().GetUserContacts(ctx.BOSContext, receiverUsers.Select(t => Convert.ToInt64(t.Id)).Distinct().ToList());
                // Contacts without a phone are left out.
                var phoneList = contactList.Where(m => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(m.Phone)).Select(m => m.Phone).ToList();
                // With no usable phone number, nothing is sent and nothing is logged, although
                // checkFlag stays true.
                if (phoneList.Count > 0)
                {
                    var smsMsg = (Message)message.Clone();
                    smsMsg.Module = WorkflowModule.Workflow.ToString();
                    // {WF.ApprovalUrl} and, by the regex below, the per-language placeholders are
                    // stripped in all cases, because SMS text carries no links; the timeout prefix
                    // is added only when the parameter enables it.
                    smsMsg.ContentClob = smsMsg.ContentClob.Replace("{WF.ApprovalUrl}", "");
                    // Example: with the timeout-prefix parameter on, content "Please approve"
                    // becomes the localized prefix followed by "Please approve"; with it off, the
                    // prefix is empty and the text is unchanged.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(noticePreFix))
                    {
                        smsMsg.ContentClob = noticePreFix + smsMsg.ContentClob;
                    }
                    smsMsg.ContentClob = Regex.Replace(smsMsg.ContentClob, @"{WF.MulLangApprovalUrl\(\d+\)}", "");
                    // Content is recomputed because ContentClob changed above.
                    smsMsg.Content = StringUtils.SubStr(smsMsg.ContentClob, ctx.BOSContext, 2000, "...");
                    var smsProvider = new SMSProvider();
                    smsProvider.PhoneList = phoneList;
                    // The provider is given the phone list through PhoneList, and its Result flag
                    // is read right after the call.
                    smsProvider.SendMessage(ctx, smsMsg, receiverUsers, "", "", null, null);
                    var builder = new StringBuilder();
                    // Success and failure are both written to the approval log, with the users and
                    // phone numbers, at Info or Error level.
                    if (!smsProvider.Result)
                    {
                        builder.AppendLine(ResManager.LoadKDString("审批时发送第三方消息失败！", "002529030050236", SubSystemType.WF));
                        builder.AppendFormat(ResManager.LoadKDString("用户列表:{0};", "002529030038145", SubSystemType.WF), string.Join(",", receiverUsers.Select(m => m.Name))).AppendLine();
                        builder.AppendFormat(ResManager.LoadKDString("手机号列表:{0};", "002529030038146", SubSystemType.WF), string.Join(",", phoneList));
                        ParamterHelper.WriteApprovalLog(ctx.BOSContext, LogType.Error, message, builder.ToString());
                    }
                    else
                    {
                        builder.AppendLine(ResManager.LoadKDString("审批时发送第三方消息成功！", "002529030050237", SubSystemType.WF));
                        builder.AppendFormat(ResManager.LoadKDString("用户列表:{0};", "002529030038145", SubSystemType.WF), string.Join(",", receiverUsers.Select(m => m.Name))).AppendLine();
                        builder.AppendFormat(ResManager.LoadKDString("手机号列表:{0};", "002529030038146", SubSystemType.WF), string.Join(",", phoneList));
                        ParamterHelper.WriteApprovalLog(ctx.BOSContext, LogType.Info, message, builder.ToString());
                    }
                }
            }

            //新增逻辑|可选多个选项：切换角色用户菜单 > 个人选项 > 待办事项 > 提醒方式
            if (this.IsMailNotice != null && this.IsMailNotice.GetValue(ctx) && this.SendMailTime != null && (int)this.SendMailTime.GetConstValue<long>() == 0 && (this.SendMailMinute == null || (int)this.SendMailMinute.GetConstValue<long>() == 0)
                || this.IsNowSend != null && this.IsNowSend.GetValue(ctx))
            {
                checkFlag = true;
                //message加上处理单的链接
                {
                    // The assign HTML tag is put in front of the shared message content, so every
                    // per-user clone below starts with it.
                    message.ContentClob = SerializationHelper.GetAssignHtmlTag(assign.AssignId) + message.ContentClob;
                }

                var sender = new UserMember();
                sender.Id = Convert.ToString(senderId);
                // For this fixed id the name "Administrator" is used with no lookup. When the
                // sender is the current user, the name comes from the context. Otherwise it is
                // read from the user repository.
                if (sender.Id == "16394")
                {
                    sender.Name = "Administrator";
                }
                else if (sender.Id == ctx.BOSContext.UserId.ToString())
                {
                    sender.Name = ctx.BOSContext.UserName;
                }
                else
                {
                    var userRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                    sender.Name = userRepository.GetUserNames(ctx.BOSContext, new List<long>() { long.Parse(sender.Id) });
                }

                // One EmailProvider and one assignment service are shared by all receivers; each
                // receiver gets a separate e-mail so the approval links can be built per user.
                var provider = new EmailProvider();
                var assignmentService = ServiceFactory.GetService<IAssignmentService>(ctx.BOSContext);
                receiverUsers.ToList().ForEach(user =>
                {
                    var userMsg = (Message)message.Clone();
                    userMsg.Module = WorkflowModule.Workflow.ToString();
                    // Links are built only when the content holds an approval-link placeholder;
                    // otherwise the clone is sent as is.
                    if (message.ContentClob.Contains("{WF.ApprovalUrl}") || message.ContentClob.Contains("WF.MulLangApprovalUrl"))
                    {
                        var multiLangs = ctx.BOSContext.UseLanguages;
                        // The process type string is parsed into the ProcessType enum, which
                        // CreateApprovalUrl needs to build the link.
                        var type = (ProcessType)Enum.Parse(typeof(ProcessType), ctx.Process.Process.ProcessType);
                        multiLangs.ForEach(lang =>
                        {
                            // Example: with languages 2052 and 1033 and a user locale of 2052,
                            // {WF.MulLangApprovalUrl(2052)} and {WF.ApprovalUrl} get the 2052
                            // link, {WF.MulLangApprovalUrl(1033)} gets the 1033 link, and a
                            // placeholder for any other locale is removed by the regex below.
                            var url = assignmentService.CreateApprovalUrl(ctx.BOSContext, user.Id, assign.AssignId, type, lang.LocaleId);
                            var approvalLink = string.Format("<a href='{0}'>{1}</a>", url, ResManager.LoadResFormat("任务处理", "002525000007545", new System.Globalization.CultureInfo(lang.LocaleId).Name, SubSystemType.WF));
                            // 1.带有对应语言链接
                            userMsg.ContentClob = userMsg.ContentClob.Replace("{WF.MulLangApprovalUrl(" + lang.LocaleId + ")}", approvalLink);
                            // 2.带有当前语言任务处理Url
                            if (lang.LocaleId == ctx.BOSContext.UserLocale.LCID)
                            {
                                userMsg.ContentClob = userMsg.ContentClob.Replace("{WF.ApprovalUrl}", approvalLink);
                            }
                        });
                        // 替换掉剩余的{WF.MulLangApprovalUrl(\d+)}
                        userMsg.ContentClob = Regex.Replace(userMsg.ContentClob, @"{WF.MulLangApprovalUrl\(\d+\)}", "");
                        // Content is cut again from the rewritten ContentClob with the same 2000
                        // limit and "..." suffix.
                        userMsg.Content = StringUtils.SubStr(userMsg.ContentClob, ctx.BOSContext, 2000, "...");
                    }
                    // Each call sends to a list holding just this one user.
                    provider.SendEmailWithParam(ctx.BOSContext, sender, userMsg, new List<UserMember>() { user }, null);
                });
            }

            // The timeout message is considered only if an SMS or e-mail was sent immediately and
            // there is at least one receiver.
            if (checkFlag && receiverUsers.Any())
            {
                //发送超时处理消息 2017.12.29 根据参数配置来发送
                ISystemParameterService systemParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISystemParameterService>(ctx.BOSContext);
                object val = systemParameterService.GetParamter(ctx.BOSContext, 0, 0, "WF_SystemParameter", "FTimeOutSendWfMsg");
                // The system parameter FTimeOutSendWfMsg decides whether the workflow timeout
                // message is actually sent.
                bool checkVal = ObjectUtils.Object2Bool(val);
                if (checkVal)
                {
                    var msgProvider = new MessageProvider();
                    // This send goes only to workflow messages; the base-platform message was
                    // already sent earlier.
                    var sendArgs = new SendMessageArgs { IsSendBasicPlatformMsg = false, IsSendWFMsg = true };
                    // defMsg gets the current system time as its creation time before it is sent
                    // to the same receivers.
                    defMsg.CreateTime = GetSystemDateTime(ctx.BOSContext);
                    msgProvider.SendMessage(ctx.BOSContext, defMsg, receiverUsers, sendArgs);
                }
            }
        }

        /// <summary>
        /// 获取通知文件标题前缀
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private string GetTitlePre(Context ctx)
        {
            ISystemParameterService systemParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISystemParameterService>(ctx);
            try
            {
                // The parameter is global (both ids 0) under the WF_SystemParameter key.
                object val = systemParameterService.GetParamter(ctx, 0, 0, "WF_SystemParameter", "FDelayNotifyTitlePre");
                // Convert.ToBoolean turns a null value into false, so an unset parameter yields an
                // empty prefix.
                bool checkVal = Convert.ToBoolean(val);
                return checkVal ? ResManager.LoadKDString("超时提醒：", "002525030031843", SubSystemType.WF) : string.Empty;
            }
            finally
            {
                // The service is closed in finally, so it is released even when reading or
                // converting the parameter throws.
                Kingdee.BOS.Contracts.ServiceFactory.CloseService(	systemParameterService);
            }
        }

        /// <summary>
        /// 创建ApprovalAssign
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public ApprovalAssign CreateApprovalAssign(ActionEventContext ctx)
        {
            // Options left unset on the activity become false, 0 or an empty string, so the assign
            // never holds null for these flags and numbers.
            ApprovalAssign assign = new ApprovalAssign(new DynamicObject(ApprovalAssign.ApprovalAssignType));

            assign.ObjectTypeId = FormId == null ? null : FormId.GetValue(ctx);
            assign.KeyValue = FormKey == null ? null : FormKey.GetValue(ctx);
            // The VariableName property must hold a variable expression; its name is stored on the
            // assign.
            assign.VariableName = (this.VariableName.Expression as VariableExpression).VariableName;
            assign.IsAllowForward = IsAllowForward == null ? false : IsAllowForward.GetValue(ctx);
            assign.IsAllowAddsign = IsAllowAddsign == null ? false : IsAllowAddsign.GetValue(ctx);
            assign.IsAllowPassRound = IsAllowPassRound == null ? false : IsAllowPassRound.GetValue(ctx);
            assign.IsAllowLock = IsAllowLock == null ? false : IsAllowLock.GetValue(ctx);
            assign.IsAllowBatchDeal = IsAllowBatchDeal == null ? false : IsAllowBatchDeal.GetValue(ctx);
            assign.CanSpecifyNext = CanSpecifyNext == null ? false : CanSpecifyNext.GetValue(ctx);
            assign.CanAddParticipant = CanAddParticipant == null ? false : CanAddParticipant.GetValue(ctx);
            assign.ApprovalWithGUI = ApprovalWithGUI == null ? false : ApprovalWithGUI.GetValue(ctx);
            // NoticeType starts at 4, and each enabled channel adds its NoticeType value. Example:
            // with mail and SMS on, the result is 4 + Mail + SMS.
            assign.NoticeType = 4;       //设置默认值，在加入IM后无影响
            assign.IsMustMobileApproval = IsMustMobileApproval == null ? false : IsMustMobileApproval.GetValue(ctx);
            assign.IsRejectStartNode = IsRejectStartNode == null ? false : IsRejectStartNode.GetValue(ctx);
            assign.IsNowSend = IsNowSend == null ? false : IsNowSend.GetValue(ctx);

            if (IsMailNotice != null && IsMailNotice.GetValue(ctx)) 
            { assign.NoticeType += (int)NoticeType.Mail; }
            if (IsSMSNotice != null && IsSMSNotice.GetValue(ctx)) 
            { assign.NoticeType += (int)NoticeType.SMS; }
            if (IsXunTongNotice != null && IsXunTongNotice.GetValue(ctx)) 
            { assign.NoticeType += (int)NoticeType.XunTong; }
            // Send times and minute offsets are constant expressions; each long constant is
            // narrowed to int.
            assign.SendMailTime = this.SendMailTime == null ? 0 : (int)this.SendMailTime.GetConstValue<long>();
            assign.SendSMSTime = this.SendSMSTime == null ? 0 : (int)this.SendSMSTime.GetConstValue<long>();
            assign.SendXunTongTime = this.SendXunTongTime == null ? 0 : (int)this.SendXunTongTime.GetConstValue<long>();
            assign.SendMailMinute = this.SendMailMinute == null ? 0 : (int)this.SendMailMinute.GetConstValue<long>();
            assign.SendSMSMinute = this.SendSMSMinute == null ? 0 : (int)this.SendSMSMinute.GetConstValue<long>();
            assign.SendXunTongMinute = this.SendXunTongMinute == null ? 0 : (int)this.SendXunTongMinute.GetConstValue<long>();

            assign.CanTimeoutDeal = CanTimeoutDeal == null ? false : CanTimeoutDeal.GetValue(ctx);
            assign.TimeoutHours = this.TimeoutHours == null ? 0 : (int)this.TimeoutHours.GetConstValue<long>();
            assign.TimeoutMinute = this.TimeoutMinute == null ? 0 : (int)this.TimeoutMinute.GetConstValue<long>();
            assign.RepeatNoticeMinute = this.RepeatNoticeMinute == null ? 0 : (int)this.RepeatNoticeMinute.GetConstValue<long>();
            assign.RepeatNoticeMax = this.RepeatNoticeMax == null ? 0 : (int)this.RepeatNoticeMax.GetConstValue<long>();
            // A timeout strategy is read only when a constant with stored content is present. A
            // blank value is treated as "0" and cast to FlowTimeoutStrategy; with no constant,
            // AutoAgree is used.
            if (this.TimeoutStrategy != null && ((ConstExpression)this.TimeoutStrategy.Expression) != null && ((ConstExpression)this.TimeoutStrategy.Expression).ConstStorage != null)
            {
                var exp = (ConstExpression)this.TimeoutStrategy.Expression;
                var value = exp.ConstStorage.GetValue();
                var valString = ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) ? "0" : value.ToString();
                assign.TimeoutStrategy = (FlowTimeoutStrategy)Convert.ToInt32(valString);
            }
            else
            {
                assign.TimeoutStrategy = FlowTimeoutStrategy.AutoAgree;
            }

            assign.AutoApproval = AutoApproval == null ? "" : AutoApproval.GetValue(ctx);

            //转他人ID
            assign.TimeOutDealWith = TimeOutDealWith == null ? 0L : TimeOutDealWith.GetValue(ctx);

            // DefaultResult, VoteRule and Actions are copied only when they evaluate to non-null,
            // so the assign keeps its defaults otherwise.
            if (DefaultResult != null && DefaultResult.GetValue(ctx) != null)
            {
                assign.DefaultResult = DefaultResult.GetValue(ctx);
            }
            
            if (this.VoteRule != null && this.VoteRule.GetValue(ctx) != null)
            {
                assign.Rule = new VoteRuleCollection(this.VoteRule.GetValue(ctx));
            }
            if (this.Actions != null && this.Actions.GetValue(ctx) != null)
            {
                assign.ApprovalAction = new AssignResultCollection(this.Actions.GetValue(ctx));

             
            }

            //2017.04.09 如果是驳回操作，申请人在工作台操作后，将驳回变量保存  
            var oldRejectReturnAct = ctx.ProcessInstance.GetCustomerVariable("KeyRejectReturnAct");
            // The process variable KeyRejectReturnAct is kept only if it parses as an integer
            // greater than 0. Example: "12" sets RejectReturnAct to 12, while "0", empty or
            // non-numeric text leave it unset.
            var oldReturnActId = 0;
            if (Int32.TryParse(Convert.ToString(oldRejectReturnAct), out oldReturnActId))
            {
                if (oldReturnActId > 0)
                {
                    assign.RejectReturnAct = oldReturnActId;
                }
            }

            //2018.4.25 添加排班日历信息
            long templeteId = 0;
            // If the template id does not parse as a long, templeteId stays 0 and the calendar is
            // looked up with 0.
            long.TryParse(ctx.ProcessInstance.TempleteId, out templeteId);
            var calendarService = ServiceFactory.GetService<ICalendarService>(ctx.BOSContext);
            // The calendar is chosen from the process template and is then used to predict working
            // hours.
            assign.CalendarId = calendarService.GetCalendarByTemplate(ctx.BOSContext, templeteId);
            assign.DealTime = GetSystemDateTime(ctx.BOSContext);
            // DealTime is the current system time, and DealDateHours is the predicted working
            // hours the calendar service returns for it.
            assign.DealDateHours = (decimal)calendarService.GetPredictWorkHours(ctx.BOSContext, assign.CalendarId, assign.DealTime);

            assign.IsRejectStartNode = IsRejectStartNode == null ? false : IsRejectStartNode.GetValue(ctx);

            return assign;
        }
    }
}
