/*
 * Builds and sends a workflow message when an activity runs this action: it fills a message record
 * from the configured title, content and form variables, resolves receivers and queues delivery as
 * an in-system message, with optional SMS, mobile push and email carrying a printed attachment.
 * Execute drives the run through GetReceiveUsers, which picks participant schemes, recovery-time
 * specified handlers or the legacy Receivers list, plus variable emails and phones. Consignment
 * settings then decide the actual receivers, and a background task does the sending. Validate,
 * EndInit, Assign and InitDefault serve the designer side. Attachments come from opening the bill
 * in a view under a sender-derived context and exporting it through a print template.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Workflow;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Import;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Msg;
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
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Extends.WFTest;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Kernel.Enum;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Member;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Providers;
using static Kingdee.BOS.Workflow.Providers.ServiceProvider;
using Kingdee.BOS.WorkflowMember;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// Each InArgument property is read two ways: GetValue(ctx) evaluates it against the running
    /// ActionEventContext in Execute and its helpers, while GetConstValue reads the stored constant
    /// in design-time code such as Validate, ImportValidate and EndInit. A null argument is handled
    /// case by case below, so a missing flag does not always mean false.
    /// </summary>
    [Serializable]
    [DataEntityType]
    [PropertyForm("WF_D_MessageAction")]
    [ActionEventType(ActionEventType.MessageAction)]
    public class MessageAction : ActionEvent, IActionMessage, System.ComponentModel.ISupportInitialize
    {
        /// <summary>
        /// Evaluated into the message's ObjectTypeId and used as the form id when opening the bill
        /// for an attachment. InitDefault binds it to the process variable "FormId", and Validate
        /// plus CheckVariables require it to point at a string variable.
        /// </summary>
        [ComplexProperty]
        public InArgument<string> FormId { get; set; }

        /// <summary>
        /// Evaluated into the message's KeyValue and used as the bill's primary key when the
        /// attachment view is loaded. InitDefault binds it to the process variable "KeyValue".
        /// </summary>
        [ComplexProperty]
        public InArgument<string> FormKey { get; set; }

        /// <summary>
        /// Chooses how GetSenderId picks the sender id. GetAttach also reads it: ProcInstOriginator
        /// runs the attachment view as the message sender, and every other type runs it as the last
        /// executor.
        /// </summary>
        [ComplexProperty]
        public InArgument<MessageSenderType> Sender { get; set; }

        //审批参与人方案方式
        [ComplexProperty]
        public InArgument<IEnumerable<ActionParticipant>> Participants { get; set; }

        /// <summary>
        /// 接收人（兼容旧流程）
        /// </summary>
        [ComplexProperty]
        [Obsolete("此属性请不要使用")]
        public InArgument<IEnumerable<IMember>> Receivers { get; set; }
        /// <summary>
        /// 抄送人
        /// </summary>
        [ComplexProperty]
        public InArgument<IEnumerable<IMember>> CC { get; set; }
        /// <summary>
        /// 密送人
        /// </summary>
        [ComplexProperty]
        public InArgument<IEnumerable<IMember>> BCC { get; set; }

        /// <summary>
        /// Parsed as dynamic text at send time and cut to 150 by SubStr. Validate requires a
        /// non-blank constant value.
        /// </summary>
        [ComplexProperty]
        public InArgument<string> Title { get; set; }
        /// <summary>
        /// Parsed like Title. The full expanded text goes to ContentClob, and the stored Content is
        /// cut to 2000.
        /// </summary>
        [ComplexProperty]
        public InArgument<string> Content { get; set; }
        /// <summary>
        /// When it evaluates true, the background task also sends email, with an attachment when a
        /// print template resolves. A null argument means no email.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsMailNotice { get; set; }

        /// <summary>
        /// Copied into msg.IsMailBCC just before the email is sent. A null argument reads as false.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsMailBCC { get; set; }

        /// <summary>
        /// When true, SMS goes to the receivers' contact phones plus any valid variable phone
        /// numbers. A null argument means no SMS.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsSMSNotice { get; set; }

        /// <summary>
        /// When true, the message also goes through IMobileMessageRepository to the receivers' user
        /// ids. A null argument skips this channel.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsXunTongNotice { get; set; }

        /// <summary>
        /// Execute returns at once when this evaluates false, unless the run is forced. A null
        /// argument counts as enabled, both in Execute and in IsMessageType for Complete.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> MessageTypeNormal { get; set; }

        /// <summary>
        /// IsMessageType reports Exception messages only when this is set and evaluates true.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> MessageTypeException { get; set; }

        /// <summary>
        /// IsMessageType reports Cancel messages only when this is set and evaluates true.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> MessageTypeCancel { get; set; }

        /// <summary>
        /// When no receiver, variable email or variable phone is found, true makes Execute return
        /// quietly. False or null makes it throw WFNoMemberException.
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> JumpNoReceiver { get; set; }

        /// <summary>
        /// GetAttach treats a null argument as "1". TemplateExist checks "1" against note templates
        /// and "2" or anything else against Excel templates. Only "2" sends export through the
        /// Excel-template path.
        /// </summary>
        [ComplexProperty]
        public InArgument<string> PrintTemplateType { get; set; }

        /// <summary>
        /// The template id; a blank value means no attachment is produced.
        /// </summary>
        [ComplexProperty]
        public InArgument<string> PrintTemplate { get; set; }

        /// <summary>
        /// A comma-separated list such as "pdf,xlsx" that yields one export per entry. Blank means
        /// a single pdf, and entries other than xls or xlsx export as PDF.
        /// </summary>
        [ComplexProperty]
        public InArgument<string> PrintFileType { get; set; }

        #region 业务逻辑

        /// <summary>
        /// Runs in this order: gate on the message type, fill the message, resolve receivers,
        /// record approver names, render the text, apply consignment, then either stop or queue
        /// sending. The log and LastActionEventId are written after queuing, without waiting for
        /// the queued task to finish.
        /// </summary>
        protected override void Execute(ActionEventContext ctx)
        {
            // A forced run skips the MessageTypeNormal gate entirely. Otherwise only an explicit
            // false stops the action, so a null argument lets the message go, matching the
            // Complete rule in IsMessageType.
            if (!ctx.MapStateContext.IsForceExecute && MessageTypeNormal != null)
            {
                if (!MessageTypeNormal.GetValue(ctx))
                {
                    return;//不需发通知
                }
            }

            // This dynamic context resolves the placeholders in Title and Content below.
            WorkflowDynamicContext context = new WorkflowDynamicContext(ctx);
            // The message is a DynamicObject created from the message entity type and cast to
            // Message, so its fields are set through the typed wrapper.
            Message msg = (Message)new DynamicObject(Message.MessageDynamicObjectType);

            ITimeService timeSvc = Kingdee.BOS.Contracts.ServiceFactory.GetService<ITimeService>(ctx.BOSContext);
            // The creation time is taken from the server's system time through ITimeService, not
            // from the local clock.
            DateTime sysDate = timeSvc.GetSystemDateTime(ctx.BOSContext);
            msg.CreateTime = sysDate;

            IDBService dbsrv = ServiceHelper.GetService<IDBService>();
            // Requests a single sequence value and uses it as the message id.
            msg.MessageId = dbsrv.GetSequenceString(1)[0];
            // GetSenderId throws on an unknown sender type, so nothing is sent in that case.
            msg.SenderId = GetSenderId(ctx);
            // If FormId or FormKey is not configured, the object type and key stay null instead of
            // failing.
            msg.ObjectTypeId = FormId == null ? null : FormId.GetValue(ctx);
            msg.KeyValue = FormKey == null ? null : FormKey.GetValue(ctx);
            msg.ProcinstId = ctx.ProcessInstanceId;
            msg.ActInstId = ctx.ActivityInstanceId;
            msg.ActivityId = ctx.ActivityId;
            // Messages from this action are stored as the WaitHandle type.
            msg.WFMessageType = WFMessageType.WaitHandle;
            IEnumerable<IMember> members = null; ;
            if (CC != null)
            {
                members = CC.GetValue(ctx);
            }

            if (BCC != null)
            {
                members = BCC.GetValue(ctx);
            }

            var iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);

            //增加对变量邮箱、变量手机号的支持
            //拿到接收的用户后，从中取变量邮箱和变量手机号相关信息，拿到变量手机号、邮箱里面去取值，然后合成真实的接收人。
            //这样后续的逻辑就不用改了。
            IList<UserMember> users = 
                GetReceiveUsers(ctx, msg, out List<string> variableEmailList, out List<string> variablePhoneList);//获取所有接收人，每次都要重新取一下，保证数据准确性

            #region 保存审批人
            // Approver names are read before consignment changes the user list. Each active
            // approval item of this activity instance gives one name, and add-sign items are
            // skipped unless their user is among the resolved receivers. The names are stored
            // comma-joined under "RealApprover" in the activity session.
            List<string> approvalItemList = GetApprovalItemName(ctx.BOSContext, ctx.ActivityInstanceId, users);
            ctx.ActivitySession["RealApprover"] = string.Join(",", approvalItemList);
            #endregion

            // Placeholders are expanded first; the approval-URL tokens are then removed from the
            // result.
            msg.Title = new DynamicText(Title.GetValue(ctx)).Parse(context);
            msg.Content = new DynamicText(Content.GetValue(ctx)).Parse(context);
            // Both the plain {WF.ApprovalUrl} token and numbered multilingual variants, for
            // example {WF.MulLangApprovalUrl(12)}, are removed from title and content. Messages
            // from this action therefore carry no approval link.
            msg.Title = msg.Title.Replace("{WF.ApprovalUrl}", "");
            msg.Content = msg.Content.Replace("{WF.ApprovalUrl}", "");
            msg.Title = Regex.Replace(msg.Title, @"{WF.MulLangApprovalUrl\(\d+\)}", "");
            msg.Content = Regex.Replace(msg.Content, @"{WF.MulLangApprovalUrl\(\d+\)}", "");
            // Entity-field JSON is expanded before truncation, so the 150 limit applies to the
            // final text.
            msg.Title = this.ExpandEntityFieldJSON(msg.Title);
            // 这里用一个ContentClob来保存消息展开后未截断的内容

            msg.ContentClob = this.ExpandEntityFieldJSON(msg.Content);
            // The title is cut to 150 with "..." appended. The content is cut from ContentClob, so
            // ContentClob keeps the untruncated expanded text.
            msg.Title = StringUtils.SubStr(msg.Title, ctx.BOSContext, 150, "...");
            //消息内容截取2000
            msg.Content = StringUtils.SubStr(msg.ContentClob, ctx.BOSContext, 2000, "...");

            // Consignment rows for this process template and activity decide whether receivers are
            // replaced or joined by their delegates in CreateReceiver.
            var repo = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            var consignCurrent = repo.GetConsignInfo(ctx.BOSContext, Convert.ToInt64(ctx.ProcessInstance.TempleteId), ctx.ActivityId);
            // The loop enumerates a ToList snapshot, so removing rows from consignCurrent inside
            // the loop does not break the enumeration.
            foreach (var item in consignCurrent.ToList())
            {
                // FCONSIGNER is compared with the process originator. A positive
                // FNOTALLOWENTRUSTSPONSOR marks a row that must not apply when the consigner is
                // the originator.
                var consignId = Convert.ToInt64(item["FCONSIGNER"]);
                var noAllow = Convert.ToInt64(item["FNOTALLOWENTRUSTSPONSOR"]) > 0;
                if (noAllow && consignId == ctx.ProcessInstance.OriginatorId)
                {
                    //如果设置了不允许委托发起者操作
                    //且委托人是发起者，则移除发起者委托设定
                    consignCurrent.Remove(item);
                }
            }

            //将接收人信息以及是否被委托的信息封装到消息对象
            var recvs = repo.CreateReceiver(ctx, users, consignCurrent, msg.Title, msg.Content);
            // Only the receiver ids from CreateReceiver are kept; SetUserName then fills in the
            // names.
            var ulist = recvs.Select(r => new UserMember { Id = r.ReceiverId.ToString() }).ToList();
            //去除离职人员
            var userRepo = ServiceHelper.GetService<IUserRepository>();
            // From here on, users holds the post-consignment receivers. The sending task and the
            // execution log both use this list, not the one from GetReceiveUsers.
            users = userRepo.SetUserName(ctx.BOSContext, ulist);

            // The action ends only when there are no users, no variable emails and no variable
            // phones. A single variable phone number is enough to continue and send SMS.
            if (ListUtils.IsEmpty(users) && ListUtils.IsEmpty(variableEmailList) && ListUtils.IsEmpty(variablePhoneList))
            {
                // A null JumpNoReceiver counts as false, so the default is to throw.
                if (JumpNoReceiver == null || JumpNoReceiver.GetValue(ctx) == false)
                {
                    throw new WFNoMemberException(ResManager.LoadKDString("未找到接收人，请检查用户、角色、员工、岗位、部门、汇报关系中是否存在有效的用户", "002529030032147", SubSystemType.BOS));
                }

                // This early return also skips the LastActionEventId update and the execution log.
                return;
            }


            // 用独立的线程发送消息，与当前线程不存在任何的依赖关系
            MainWorker.QuequeTask(ctx.BOSContext,
            () => {
                // This lambda runs on MainWorker after Execute has moved on. Its exceptions reach
                // only the completion callback and never the workflow. Duplicate ids are collapsed
                // here, keeping the first entry.
                if (users != null)
                {
                    users = users.GroupBy(r => r.Id).Select(r => r.First()).ToList();
                }

                // The in-system message goes through MessageProvider, but only when at least one
                // user remains.
                var provider = new MessageProvider();

                // An empty user list skips only this channel; SMS and email can still reach
                // variable phones and addresses.
                if (users.Any())
                {
                    provider.SendMessage(ctx, msg, users, "", "");
                }

                // userIds feeds the contact lookup for SMS and the mobile-message channel.
                var userIds = users.Select(t => Convert.ToInt64(t.Id)).ToList();

                #region 发送短信
                if (IsSMSNotice != null && IsSMSNotice.GetValue(ctx))
                {
                    var service = ServiceHelper.GetService<ISendMailService>();
                    // Contact phones come from the user records; blank or whitespace entries are
                    // dropped.
                    List<UserContactInfo> contactInfos = service.GetUserContacts(ctx.BOSContext, userIds);
                    var phonelist = contactInfos.Where(m => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(m.Phone)).Select(m => m.Phone).ToList();

                    //形势步骤中变量手机号相关行也要加上
                    phonelist.AddRange(variablePhoneList);

                    // Variable phones are appended as they are to the contact phones. If the
                    // combined list is empty, nothing is sent or logged.
                    if (phonelist.Count > 0)
                    {
                        // The module is set before each channel sends, because the same msg object
                        // is shared by all of them.
                        msg.Module = WorkflowModule.WF.ToString();
                        var smsProvider = new SMSProvider();
                        // PhoneList must be set before SendMessage; the provider's Result is read
                        // afterward.
                        smsProvider.PhoneList = phonelist;
                        smsProvider.SendMessage(ctx, msg, users, "", "");
                        StringBuilder sb = new StringBuilder();

                        // Both outcomes go to the message log with the user names and phone list;
                        // only the log type differs, Error or Normal.
                        if (!smsProvider.Result)
                        {
                            sb.AppendLine(ResManager.LoadKDString("第三方消息发送失败", "002529030050231", SubSystemType.BOS));
                            sb.AppendFormat(ResManager.LoadKDString("用户列表:{0};", "002529030038145", SubSystemType.BOS), string.Join(",", users.Select(m => m.Name))).AppendLine();
                            sb.AppendFormat(ResManager.LoadKDString("手机号列表:{0};", "002529030038146", SubSystemType.BOS), string.Join(",", phonelist));
                            ParamterHelper.WriteMessageLog(ctx.BOSContext, msg, LogType.Error, sb.ToString());
                        }
                        else
                        {
                            sb.AppendLine(ResManager.LoadKDString("发送第三方消息成功！", "002529030050232", SubSystemType.BOS));
                            sb.AppendFormat(ResManager.LoadKDString("用户列表:{0};", "002529030038145", SubSystemType.BOS), string.Join(",", users.Select(m => m.Name))).AppendLine();
                            sb.AppendFormat(ResManager.LoadKDString("手机号列表:{0};", "002529030038146", SubSystemType.BOS), string.Join(",", phonelist));
                            ParamterHelper.WriteMessageLog(ctx.BOSContext, msg, LogType.Normal, sb.ToString());
                        }


                    }
                }
                #endregion

                #region 发送迅桐
                //发送迅桐消息
                if (IsXunTongNotice != null && IsXunTongNotice.GetValue(ctx))
                {
                    // Mobile messages go to the deduplicated receiver ids as strings. Variable
                    // phones and emails are not used here.
                    msg.Module = WorkflowModule.WF.ToString();
                    var mobileProvider = RepositoryFactory.GetService<IMobileMessageRepository>(ctx.BOSContext);
                    mobileProvider.SendMessage(ctx.BOSContext, msg, userIds.Select(t => t.ToString()).ToList());
                }
                #endregion

                #region 发送邮件
                if (IsMailNotice != null && IsMailNotice.GetValue(ctx))
                {
                    // The email sender is built from msg.SenderId, and the name is resolved three
                    // ways below.
                    var sender = new UserMember();
                    sender.Id = Convert.ToString(msg.SenderId);
                    // This is the same fixed id GetSenderId returns for the System sender type; it
                    // gets the literal name "Administrator" without a lookup. The current user's
                    // id uses the context's name, and any other id is looked up in the repository.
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

                    // GetAttach catches its own exceptions. It can wait up to about two minutes
                    // for the activity status, which only delays this background task.
                    var attach = GetAttach(ctx, msg);

                    // Attachment names and paths come back ";"-joined and are stored on the
                    // message for the email provider. Without a result, both fields are cleared.
                    if (attach != null)
                    {
                        msg.FFileUpdate = attach.Item1;
                        msg.FFilePath = attach.Item2;
                    }
                    else
                    {
                        msg.FFileUpdate = null;
                        msg.FFilePath = null;
                    }

                    msg.Module = WorkflowModule.WF.ToString();

                    // A null IsMailBCC argument means no BCC mode.
                    msg.IsMailBCC = IsMailBCC != null ? IsMailBCC.GetValue(ctx) : false;

                    EmailProvider emailProvider = new EmailProvider();
                    // Variable email addresses go alongside the user list, so mail reaches them
                    // even when users is empty.
                    emailProvider.SendEmailWithParam(ctx.BOSContext, sender, msg, users, variableEmailList);
                }
                #endregion
            },
            result =>
            {
                // Only failures that carry an exception are written to the system log; success is
                // not logged here.
                if (!result.Success && result.Exception != null)
                {
                    LoggerWithContext.Error(ctx.BOSContext, "Workflow", "发送消息失败。", result.Exception);
                }
            });

            // LastActionEventId moves to this action unless the activity session marks the message
            // as Exception or Cancel. A null session, a missing key or an unparseable value (read
            // as 0) counts as a normal message.
            if (ctx.ActivitySession == null ||
                !ctx.ActivitySession.ContainsKey("MessageType") ||
                ((ObjectUtils.Object2Int(ctx.ActivitySession["MessageType"], 0) != (int)ActionMessageType.Exception) &&
                (ObjectUtils.Object2Int(ctx.ActivitySession["MessageType"], 0) != (int)ActionMessageType.Cancel)))
            {
                ctx.ActivityInstance.LastActionEventId = this.ActionEventId;
            }
            // The execution log is written with the post-consignment user list; it writes nothing
            // when that list is empty.
            WriteActionEventExecuteLog(ctx, users);
        }

        /// <summary>
        /// During import, invalid members are removed from the stored constant receiver lists
        /// through GetValidMember. This applies to the legacy Receivers list, or else to each
        /// participant scheme's receivers.
        /// </summary>
        public override void ImportValidate(Context ctx, ValidationStream stream)
        {
            base.ImportValidate(ctx, stream);

            // IsParticipantsNull is also true when any scheme has null receivers, so such a
            // configuration falls back to the legacy list.
            if (IsParticipantsNull(this.Participants))
            {
                if (Receivers == null)
                {//哪怕是兼容老流程也必须有接收人设置
                    // With neither schemes nor legacy receivers, there is nothing to clean.
                    return;
                }
                // The legacy list is filtered and written back as the new constant value.
                IEnumerable<IMember> oriValues = Receivers.GetConstValue();
                var ilist = oriValues.ToList<IMember>();

                var iRepository = RepositoryFactory.GetService<IUserRepository>(ctx);
                ilist = iRepository.GetValidMember(ctx, oriValues);

                this.Receivers.SetConstValue(ilist);
            }
            else
            {
                // Schemes are edited in place through their Receivers property and then stored
                // again below.
                IEnumerable<ActionParticipant> oriValues = Participants.GetConstValue<IEnumerable<ActionParticipant>>();

                foreach (var act in oriValues)
                {
                    var membs = act.Receivers;
                    var members = membs.ToList<IMember>();

                    var iRepository = RepositoryFactory.GetService<IUserRepository>(ctx);
                    // Each scheme's receivers are replaced by the filtered member list.
                    act.Receivers = iRepository.GetValidMember(ctx, membs);
                }

                // The same scheme objects are stored back, so the edited receivers persist in the
                // argument.
                this.Participants.SetConstValue(oriValues);
            }
        }

        /// <summary>
        /// 写入节点动作事件执行日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="users"></param>
        private void WriteActionEventExecuteLog(ActionEventContext ctx, IList<UserMember> users)
        {
            // Writes a JSON execution log with title, sender, shown receivers and time, but only
            // when the receiver list is non-empty.
            if (ListUtils.IsEmpty(users))
            {
                return;
            }

            IUserRepository iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
            ITimeService tsService = ServiceHelper.GetService<ITimeService>();
            DateTime datetime = tsService.GetSystemDateTime(ctx.BOSContext);

            WorkflowDynamicContext context = new WorkflowDynamicContext(ctx);
            // The title is parsed again from the argument. The logged title therefore skips the
            // ExpandEntityFieldJSON step and the 150 cut applied to the sent message.
            string msgTitle = new DynamicText(Title.GetValue(ctx)).Parse(context);

            var logJson = new JSONObject();

            logJson.Add(ResManager.LoadKDString("标题", "002534030016993", SubSystemType.WF), msgTitle);
            // GetSenderId is evaluated again here; for PreOwner it queries the latest completed
            // executor a second time.
            logJson.Add(ResManager.LoadKDString("发送人", "002534030016996", SubSystemType.WF), iRepository.GetUserNames(ctx.BOSContext, new List<long> { this.GetSenderId(ctx) }));

            var repo = RepositoryFactory.GetService<IAssignmentRepository>(ctx.BOSContext);
            // Consignment is read again without the originator filter from Execute; CreateReceiver
            // only needs to report who is delegated.
            var consignCurrent = repo.GetConsignInfo(ctx.BOSContext, Convert.ToInt64(ctx.ProcessInstance.TempleteId), ctx.ActivityId);

            var recvs = repo.CreateReceiver(ctx, users, consignCurrent, string.Empty, string.Empty);
            // A receiver with delegates is shown as its delegates instead of itself. Example:
            // receiver 100 delegated to 200 and 300, plus receiver 101 with none, logs users 200,
            // 300 and 101.
            var shownReceiverIds = recvs.SelectMany(r => !r.EntrustReceivers.Any()
                ? new[] { r.ReceiverId }
                : r.EntrustReceivers.Select(p => p.ReceiverId).ToArray());

            logJson.Add(ResManager.LoadKDString("接收人", "002534030016999", SubSystemType.WF), iRepository.GetUserNames(ctx.BOSContext, shownReceiverIds));

            logJson.Add(ResManager.LoadKDString("接收时间", "002534030017002", SubSystemType.WF), datetime);

            // The log is tied to the activity's state instance and this action's event id.
            LogService.WriteActionEventExecuteLog(ctx.BOSContext, ctx.ActivityInstance.StateInstanceId, this.ActionEventId, logJson.ToJSONString());
        }

        private List<string> GetApprovalItemName(Context ctx, string actinstId, IList<UserMember> users)
        {
            // The query selects approval items with status '1' under assignments of the given
            // activity instance. The user table is left-joined to get each receiver's name and id.
            const string SQL = @"SELECT U.FNAME,U.FUSERID,AM.FAPPROVALITEMID FROM T_WF_APPROVALITEM AM
                           LEFT JOIN T_WF_APPROVALASSIGN AN ON AN.FAPPROVALASSIGNID = AM.FAPPROVALASSIGNID
                           LEFT JOIN T_WF_ASSIGN AGN ON AGN.FASSIGNID = AN.FASSIGNID
                           LEFT JOIN T_SEC_USER U ON AM.FRECEIVERID = U.FUSERID
                           WHERE AGN.FACTINSTID = @FACTINSTID AND AM.FSTATUS = '1'";
            DynamicObjectCollection ds = DBUtils.ExecuteDynamicObject(ctx, SQL, null, null, CommandType.Text, new SqlParam("@FACTINSTID", KDDbType.AnsiString, actinstId));

            // Example: if item 9 is an add-sign item and its user 7 is not among users, item 9 is
            // skipped. If user 7 were in users, its name would be kept.
            List<string> approvalitemIdsForRemove = GetApprovalItemIdForRemove(ctx, actinstId);
            List<string> approvalItemList = new List<string>();
            foreach (DynamicObject item in ds)
            {
                var approvalItemId = item["FAPPROVALITEMID"].ToString();
                var name = item["FNAME"].ToString();
                var userId = item["FUSERID"].ToString();
                // The user id is compared case-insensitively with UserMember.Id. An item is
                // removed only when both conditions hold.
                if (approvalitemIdsForRemove.Contains(approvalItemId)
                    && users.Where(u => StringUtils.EqualsIgnoreCase(u.Id, userId)).Count() == 0)
                {
                    continue;
                }
                approvalItemList.Add(name);
            }
            return approvalItemList;
        }

        private List<string> GetApprovalItemIdForRemove(Context ctx, string actinstId)
        {
            // Collects approval item ids from add-sign receiver rows of this activity instance
            // where FISORIGIN is nonzero. The list may hold duplicates, and callers only use
            // Contains.
            List<string> approvalItemIds = new List<string>();
            const string SQL = @" SELECT FAPPROVALITEMID FROM T_WF_ADDSIGNRECEIVER AR 
                            LEFT JOIN T_WF_ADDSIGNASSIGN AN ON AR.FADDSIGNASSIGNID = AN.FADDSIGNASSIGNID
                            LEFT JOIN T_WF_ASSIGN AGN ON AGN.FASSIGNID = AN.FASSIGNID
                            WHERE AGN.FACTINSTID = @FACTINSTID AND FISORIGIN <> 0";
            DynamicObjectCollection ds = DBUtils.ExecuteDynamicObject(ctx, SQL, null, null, CommandType.Text, new SqlParam("@FACTINSTID", KDDbType.AnsiString, actinstId));
            foreach (DynamicObject item in ds)
            {
                approvalItemIds.Add(item["FAPPROVALITEMID"].ToString());
            }
            return approvalItemIds;
        }

        private long GetSenderId(ActionEventContext ctx)
        {
            // Sender must be set, and Validate reports it when it is missing.
            var type = Sender.GetValue(ctx);

            switch (type)
            {
                case MessageSenderType.System://管理员
                    // The System sender type always maps to this fixed user id.
                    return 16394;
                case MessageSenderType.PreOwner://上一环节处理人
                    // The receiver of the most recently completed approval item, falling back to
                    // the originator and then the current user.
                    return GetLastExecutorId(ctx);
                case MessageSenderType.ProcInstOriginator://流程发起人
                    // The instance originator, looked up by id if needed, falling back to the
                    // current user.
                    return GetProcessInstanceOriginatorId(ctx);
                default:
                    throw new Exception(ResManager.LoadKDString("流程设置错误，消息动作未找到发送人", "002534030017005", SubSystemType.WF));
            }
        }

        /// <summary>
        /// 根据消息动作类型，判断当前动作是否应该发送该类型的消息
        /// </summary>
        /// <param name="ctx">MapStateContext对象</param>
        /// <param name="type">消息动作类型</param>
        /// <returns></returns>
        public bool IsMessageType(MapStateContext ctx, ActionMessageType type)
        {
            // A fresh ActionEventContext is built from the MapStateContext so the flag arguments
            // can be evaluated outside Execute.
            ActionEventContext wfctx = new ActionEventContext();
            wfctx.InitializeContext(ctx);
            bool result = false;
            switch (type)
            {
                case ActionMessageType.Exception:
                    // Exception and Cancel require an explicit true; a null argument means no.
                    result = (MessageTypeException != null && MessageTypeException.GetValue(wfctx));
                    break;
                case ActionMessageType.Cancel:
                    result = (MessageTypeCancel != null && MessageTypeCancel.GetValue(wfctx));
                    break;
                case ActionMessageType.Complete:
                    // Complete is on unless MessageTypeNormal evaluates false, so a null argument
                    // means yes.
                    result = (MessageTypeNormal == null || MessageTypeNormal.GetValue(wfctx));
                    break;
                // Null and any unlisted type return false.
                case ActionMessageType.Null:
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// 获取接收人+变量邮箱+变量手机号（增加了 out variableEmailList, out variablePhoneList）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="msg"></param>
        /// <param name="variableEmailList">邮箱变量</param>
        /// <param name="variablePhoneList">手机变量</param>
        /// <returns></returns>
        private IList<UserMember> GetReceiveUsers(ActionEventContext ctx, Message msg, out List<string> variableEmailList, out List<string> variablePhoneList)
        {
            // Both out lists start empty so every return path leaves them non-null. The recovery
            // and legacy paths return them empty, so variable emails and phones only come from
            // participant schemes.
            variableEmailList = new List<string>();
            variablePhoneList = new List<string>();

            List<UserMember> userList = null;
            bool isRecover = false;
            if (ctx.ProcessInstance != null)
            {
                // True only when the engine is recovering and the recovery started at this very
                // activity instance. Only then may handlers specified in advance
                // override the configured participants.
                isRecover = ObjectUtils.Object2String(ctx.ProcessInstance.GetCustomerVariable("EngineAction")) == "Recover"
                && ObjectUtils.Object2String(ctx.ProcessInstance.GetCustomerVariable("EngineActionStartActInstId")) == ctx.ActivityInstanceId;
            }
            // Only in that recovery case, handlers stored for this activity id win. The whole
            // SpecifyActivityHandler dictionary is then cleared so later activities cannot reuse
            // it.
            if (isRecover && IsSpecifyActivityHandler(ctx, out userList))
            {
                ctx.ProcessInstance.SpecifyActivityHandler = null;
                return userList;
            }

            // This participant context is handed to members implementing ISetMemberWrapper so they
            // resolve against the current activity.
            var pec = new ApprovalActionParticipantContext(ctx);

            // Members are deep-copied through a serialize/deserialize round trip before any
            // context is attached. The casts below rely on the clone being a List<IMember>.
            Func<object, object> deepCloneDelegate = obj => SerializatonUtil.Deserialize(SerializatonUtil.Serialize(obj));
            if (IsParticipantsNull(this.Participants))
            {
                //为了避免动态上下文环境的变量修改相互影响，对上下文用到的对象都进行分离
                IEnumerable<IMember> members = Receivers.GetValue(ctx);
                // The configured Receivers argument is cloned, so setting the wrapper does not
                // touch the shared definition.
                members = (List<IMember>)deepCloneDelegate(members);

                SetMemberWarpper(pec, members);

                IUserRepository iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                // Legacy receivers resolve straight to users, with no variable email or phone
                // lists.
                return iRepository.GetUserList(ctx.BOSContext, members);
            }

            // Schemes are filtered by their conditions. A null or blank condition counts as true,
            // and a non-boolean result throws WorkflowKernelException.
            var participants = Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            var condition = participants.Where(t => EvaluateToBool(ctx, t.Condition)).ToArray();
            // When no scheme's condition holds, ThrowException raises WFNoMemberException.
            // JumpNoReceiver cannot suppress this case.
            if (condition.Length == 0)
            {
                ThrowException(ctx);
            }
            // Matching schemes are tried in order, and the first one that yields a user, a
            // variable email or a variable phone wins. Example: if scheme A resolves to nothing
            // and scheme B resolves to users 10 and 11, the result is B's two users.
            foreach (var cond in condition)
            {
                // A combination scheme contributes only its first CombinationMember; other schemes
                // contribute all their plain members.
                var members = GetMembersBySchemeType(cond);

                // The scheme's member list is cloned for the same reason as the legacy path.
                members = (List<IMember>)deepCloneDelegate(members);
                SetMemberWarpper(pec, members);

                //Begin:引用历史表中的集合追溯功能
                if (ctx.Process.Process.FlowDesignerVersion >= 1)
                {
                    // Each CombinationMember in the cloned list receives the process's designer
                    // version before the repository resolves it.
                    var combinationMembers = members.Where((IMember r) => r is CombinationMember && r != null).Select((IMember r) => r as CombinationMember).ToList();
                    combinationMembers.ForEach(delegate (CombinationMember combinationMember)
                    {
                        combinationMember.FlowDesignerVersion = ctx.Process.Process.FlowDesignerVersion;
                    });
                }
                //End
                IUserRepository iRepository = RepositoryFactory.GetService<IUserRepository>(ctx.BOSContext);
                // userList is overwritten on each loop pass, so only the winning scheme's users
                // are returned.
                userList = iRepository.GetUserList(ctx.BOSContext, members);

                // For one member class, the repository returns the configured variable names of
                // members whose runtime type is exactly that class; subclasses do not match. Each
                // distinct name is then expanded into values, and the flattened values are
                // deduplicated.
                Func<Type, List<string>> fnGetVarNames = (variableMemberType) =>
                {
                    //查出消息中所有自定义关联变量名（字符传），去除重复值
                    var varNames = iRepository.GetMessageVariableValues(ctx.BOSContext,
                        //先把Members中所有“变量邮箱”取出来，取值配置的邮箱地址（变量名列表）
                        //table转list之后要去重，有的字段被重用了。
                        members.Where(r => r.GetType() == variableMemberType)).Distinct().ToList();

                    //进行对象展开并将获取的对应值进行拆成数组
                    Func<string, IEnumerable<string>> fnSplitVarNames = (key) =>
                    {
                        try
                        {
                            // Each key may itself contain placeholders, so it is parsed as dynamic
                            // text before entity-field expansion.
                            var contextp = new WorkflowDynamicContext(ctx);
                            //key可能会含变量，需要先走动态脚本对象表达式展开，得到最终的变量
                            string vars = new DynamicText(key).Parse(contextp);
                            //对字段值进行拆分
                            var varsArray = this.ExpandEntityFieldJSON(vars).Replace(";", ",").Split('\n');
                            // Semicolons become commas, the text splits on newlines, and each line
                            // splits on commas, with trimming and blank removal at each step.
                            // Example: "x; y\nz" becomes "x, y" and "z", then "x", "y" and "z".
                            return varsArray.Select(r => r.Trim()).Where(r => !ObjectUtils.IsNullOrEmpty(r)).SelectMany(r =>
                            {
                                var subVarsArray = r.Split(',');
                                return subVarsArray.Select(p => p.Trim());
                            }).Where(r => !ObjectUtils.IsNullOrEmpty(r)).ToList();
                        }
                        catch (Exception e)
                        {
                            // A failing key is logged to the message log with the exception and
                            // contributes no values. The other keys are still processed.
                            string errorMsg = ResManager.LoadKDString("解析邮箱、手机号时报错。", "002529030035672", SubSystemType.BOS);
                            errorMsg += e.ToString();
                            ParamterHelper.WriteMessageLog(ctx.BOSContext, msg, LogType.Error, errorMsg);
                            return new List<string>();
                        }
                    };

                    //把字段值数组和获取到获取到的变量值进行展平
                    return varNames.SelectMany(key => fnSplitVarNames(key)).Distinct().ToList();
                };

                //展开变量，校验邮箱、手机号格式是否合法
                Regex emailRegex = new Regex(@"^[a-zA-Z0-9_.-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)+$");
                // Phone values must be digits only, so a number written with spaces, dashes or a
                // leading plus sign is dropped. The email pattern above needs at least one dot
                // after the "@".
                Regex mobileregex = new Regex(@"^[0-9]+$");//匹配手机号是否符合规则
                // Values that fail their pattern are dropped silently, with no log entry.
                variableEmailList = fnGetVarNames(typeof(EmailVariableMember)).Where(r => emailRegex.IsMatch(r)).ToList();
                variablePhoneList = fnGetVarNames(typeof(PhoneVariableMember)).Where(r => mobileregex.IsMatch(r)).ToList();

                //加上判断这两个List变量是否都为空，之前写的只是处理了一方接收组合方案用户为空的情况
                if (userList.Count > 0 || variableEmailList.Any() || variablePhoneList.Any())
                {
                    // The scheme wins if any of the three lists is non-empty, even when userList
                    // itself is empty.
                    return userList;
                }
            }
            // No matching scheme produced anything; Execute then throws or returns, depending on
            // JumpNoReceiver.
            return new List<UserMember>();
        }

        /// <summary>
        /// 抛出异常信息
        /// </summary>
        /// <param name="ctx"></param>
        private void ThrowException(ActionEventContext ctx)
        {
            // Always throws; it never returns to the caller.
            var message = ResManager.LoadKDString("没有符合条件的参与人方案。", "002534030016666", SubSystemType.BOS);
            throw new WFNoMemberException(message);
        }

        private static void SetMemberWarpper(ApprovalActionParticipantContext pec, IEnumerable<IMember> members)
        {
            // Members that do not implement ISetMemberWrapper are left untouched.
            foreach (var mbr in members)
            {
                if (mbr is ISetMemberWrapper)
                {
                    ((ISetMemberWrapper)mbr).SetMemberWrapper(pec);
                }
            }
        }

        internal static List<IMember> GetMembersBySchemeType(ActionParticipant participant)
        {
            // Example: receivers [role R, combination C1, combination C2] give [C1] for a
            // combination scheme and [R] for any other scheme type.
            List<IMember> result = new List<IMember>();
            //组合方案
            if (participant.SchemeType == ParticipantSchemeType.Combination)
            {
                IMember combinationMember = participant.Receivers.FirstOrDefault(t => t is CombinationMember);
                if (combinationMember != null)
                {
                    result.Add(combinationMember);
                }
            }
            else
            {
                foreach (var member in participant.Receivers)
                {
                    if (member is CombinationMember)
                    {
                        continue;
                    }
                    result.Add(member);
                }
            }
            return result;
        }

        private static bool IsSpecifyActivityHandler(ActionEventContext ctx, out List<UserMember> userList)
        {
            // Returns true only when the process instance has a handler dictionary and a non-null
            // user list stored for this activity id.
            userList = null;

            Dictionary<int, List<UserMember>> dicSpecifyActivityHandler = ctx.ProcessInstance.SpecifyActivityHandler;

            if (dicSpecifyActivityHandler != null)
            {
                // A missing key leaves userList null, which the check below turns into false.
                dicSpecifyActivityHandler.TryGetValue(ctx.ActivityId, out userList);
            }
            else
            {
                return false;
            }
            if (userList == null)
            {
                //如果是多人多次，且不是重做之后再到当前环节，则没有默认处理人
                return false;
            }
            return true;
        }

        private bool IsParticipantsNull(InArgument<IEnumerable<ActionParticipant>> participants)
        {
            // Returns true when the argument is missing or any scheme has null Receivers. An empty
            // scheme list returns false, and GetReceiveUsers then throws for lack of a matching
            // condition.
            if (participants == null)
            {
                return true;
            }
            var result = participants.GetConstValue<IEnumerable<ActionParticipant>>();
            //引用消息参与人时，T_WF_FLOWMESSAGEPARTICIPANT表中有数据，但没有参与方案时，返回ture
            if (result.Any(t => t.Receivers == null))
            {
                return true;
            }
            return false;
        }

        private static bool EvaluateToBool(ActionEventContext ctx, RuleExpression expression)
        {
            // A missing condition lets the scheme match.
            if (expression == null)
            {
                return true;
            }
            // The compiled form of the condition is what gets evaluated.
            return EvaluateToBool(ctx, expression.CompiledExpression);
        }

        private static bool EvaluateToBool(ActionEventContext ctx, string expression)
        {
            // A null context is rejected before any script runs.
            if (ctx == null)
            {
                throw new ArgumentNullException("EvaluateToBool.ActionEventContext ctx is null");
            }
            // A blank expression also counts as a match.
            if (string.IsNullOrWhiteSpace(expression))
            {
                return true;
            }

            var exp = new BOSExpression(expression);
            // The expression runs as a BOS script in the action's context, and its result must be
            // a boxed bool.
            var value = ctx.ExecuteScript(exp);
            if (value is bool)
            {
                return (bool)value;
            }
            else
            {
                // A null result and a wrong-typed result throw different errors; the second one
                // names the actual type.
                if (value == null)
                {
                    throw new WorkflowKernelException(ResManager.LoadKDString("MAP表达式计算结果为空", "002534030016672", SubSystemType.WF));
                }
                else
                {
                    throw new WorkflowKernelException(ResManager.LoadKDString("MAP表达式计算结果的类型不正确，期望的类型为Bollean，实际类型为：", "002534030016675", SubSystemType.WF) + value.GetType().Name);
                }
            }
        }

        public List<IMember> GetMembers()
        {
            // Flattens the receivers of all participant schemes and skips schemes whose receivers
            // are null. Legacy Receivers appear only after EndInit has turned them into a scheme.
            if (Participants == null)
            {
                return new List<IMember>();
            }
            var participants = Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            List<IMember> memberList = new List<IMember>();
            foreach (var participant in participants)
            {
                if (participant.Receivers != null)
                    memberList.AddRange(participant.Receivers);
            }
            return memberList;
        }

        /// <summary>
        /// Empty because only EndInit has work to do in ISupportInitialize.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
            // Legacy-only configurations become one default scheme with a localized name, a fresh
            // RuleExpression as its condition and a copy of the legacy receivers. Receivers itself
            // is left in place, and nothing happens when Participants already exists.
            if (Participants == null)
            {
                if (Receivers != null)
                {
                    var actionParticipant = new ActionParticipant(new LocaleValue(ResManager.LoadKDString("缺省方案", "002534030023947", SubSystemType.WF)));
                    actionParticipant.Condition = new RuleExpression();
                    actionParticipant.Receivers = Receivers.GetConstValue<IEnumerable<IMember>>().ToList<IMember>();
                    Participants = new InArgument<IEnumerable<ActionParticipant>>();
                    Participants.SetConstValue(new ActionParticipant[] { actionParticipant });
                }
            }
        }

        protected override ActionEvent CreateBlankTestElement()
        {
            // The test element wraps this action and is marked as not supporting pre-testing.
            return new WFTestMessageAction(this)
            {
                IsNotSupportPreTest = true
            };
        }

        #endregion

        #region 校验

        public override void Validate(ValidationStream stream)
        {
            // Participant checks only run when the validation level is below 99.
            int nLevel = (int)stream.ValidateLevel;
            base.Validate(stream);

            // A missing Sender is reported; GetSenderId would otherwise fail at run time.
            if (Sender == null)
            {
                stream.Append(this, ResManager.LoadKDString("发送人", "002534030016996", SubSystemType.WF), ResManager.LoadKDString("消息动作的“发送人”不能为空!", "002534030017011", SubSystemType.WF));
            }

            if (nLevel < 99)
            {
                // With schemes present, ValidateParticipant checks them. Without schemes, an error
                // is reported only when the legacy Receivers is also missing.
                if (Participants != null)
                {
                    ValidateParticipant(stream);
                }
                else if (Receivers == null)
                {
                    stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), ResManager.LoadKDString("审批动作的“参与人”没有设置参与人方案!", "002534030016741", SubSystemType.WF));
                }
            }


            // Title and Content are checked through their constant values.
            if (Title == null || string.IsNullOrWhiteSpace(Title.GetConstValue<string>()))
            {
                stream.Append(this, ResManager.LoadKDString("标题", "002534030016993", SubSystemType.WF), ResManager.LoadKDString("消息动作的“标题”不能为空!", "002534030017029", SubSystemType.WF));
            }

            if (Content == null || string.IsNullOrWhiteSpace(Content.GetConstValue<string>()))
            {
                stream.Append(this, ResManager.LoadKDString("内容", "002534030017032", SubSystemType.WF), ResManager.LoadKDString("消息动作的“内容”不能为空!", "002534030017035", SubSystemType.WF));
            }

            // FormId and FormKey must be bound to variables, not constants, to pass.
            if (FormId == null || FormId.GetVariable() == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据变量", "002534030016702", SubSystemType.WF), ResManager.LoadKDString("消息动作的“单据变量”不能为空!", "002534030017047", SubSystemType.WF));
            }

            if (FormKey == null || this.FormKey.GetVariable() == null)
            {
                stream.Append(this, ResManager.LoadKDString("单据编码变量", "002534030016708", SubSystemType.WF), ResManager.LoadKDString("消息动作的“单据编码变量”不能为空!", "002534030017053", SubSystemType.WF));
            }

            // With sub-element validation on, the bound variables must exist as strings in the
            // process or activity. This assumes the parent is an Activity whose parent is a
            // Process.
            if (stream.IncludeSubElements)
            {
                Activity act = this.Parent as Activity;
                Kingdee.BOS.Workflow.Elements.Process proc = act.Parent as Kingdee.BOS.Workflow.Elements.Process;
                CheckVariables(stream, proc.Variables, act.Variables);
            }
        }

        private void ValidateParticipant(ValidationStream stream)
        {
            // Most checks stop at the first problem found. The per-row dimension errors inside a
            // combination and the plain-scheme member count only append and continue.
            IEnumerable<ActionParticipant> participants = Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            if (participants == null || participants.Count() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), ResManager.LoadKDString("审批动作的“参与人”没有设置参与人方案!", "002534030016741", SubSystemType.WF));
                return;
            }
            // A single scheme carrying a non-blank filter is an error, since with one scheme no
            // condition is needed.
            if (participants.Count() == 1 && participants.First().Condition != null && !string.IsNullOrWhiteSpace(participants.First().Condition.FilterExpression))
            {
                stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), ResManager.LoadKDString("只有一个参与人方案，无需设置条件。", "002534030023945", SubSystemType.WF));
                return;
            }

            foreach (var participant in participants)
            {
                // Every scheme needs at least one receiver entry; the first empty scheme ends
                // validation.
                if (participant.Receivers == null || participant.Receivers.Count == 0)
                {
                    stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”没有设置参与人纬度!", "002534030016789", SubSystemType.WF), participant.Name));
                    return;
                }

                //组合方案校验
                if (participant.SchemeType == ParticipantSchemeType.Combination)
                {

                    // A combination scheme must have a CombinationMember with rows and balanced
                    // brackets. The first failure ends validation.
                    CombinationMember member = participant.Receivers.FirstOrDefault(t => t is CombinationMember) as CombinationMember;
                    if (member == null)
                    {
                        stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”参与人组合没有纬度!", "002534030016795", SubSystemType.WF), participant.Name));
                        return;
                    }
                    if (member.MemberRow.Count == 0)
                    {
                        stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”没有参与人组合纬度!", "002534030016801", SubSystemType.WF), participant.Name));
                        return;
                    }
                    if (!CheckBracket(member))
                    {
                        stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”参与人组合括号设置不匹配!", "002534030016807", SubSystemType.WF), participant.Name));
                        return;
                    }

                    //之前没有参与人方案纬度不全的情况，增加校验
                    foreach (var memberRow in member.MemberRow)
                    {
                        if (memberRow.Member == null)
                        {
                            stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), string.Format(ResManager.LoadKDString("参与人组合_维度{0}={1}值设置有误，请重新选择。", "002534030023946", SubSystemType.WF), memberRow.Participant, memberRow.Remark));
                        }
                    }
                    // Combination schemes skip the plain-member count below.
                    continue;
                }

                //旧的校验
                int count = participant.Receivers.Count(t => !(t is CombinationMember));
                if (count == 0)
                {
                    stream.Append(this, ResManager.LoadKDString("参与人", "002534030016738", SubSystemType.WF), string.Format(ResManager.LoadKDString("审批动作的“参与人”，方案“{0}”没有设置参与人纬度!", "002534030016789", SubSystemType.WF), participant.Name));
                }
            }
        }

        private static bool CheckBracket(CombinationMember member)
        {
            // The i-th row with "(" is paired with the i-th row with ")". The counts must match
            // and no opening row may come after its closing row. Example: rows "(", "(", ")", ")"
            // pair as indexes (0,2) and (1,3) and pass; rows ")", "(" pair as (1,0) and fail.
            CombinationMemberRow[] leftBrackets = member.MemberRow.Where(t => t.LeftBracket == "(").ToArray();
            CombinationMemberRow[] rightBrackets = member.MemberRow.Where(t => t.RightBracket == ")").ToArray();
            if (leftBrackets.Length != rightBrackets.Length)
            {
                return false;
            }
            for (int i = 0; i < leftBrackets.Length; i++)
            {
                // A single row holding both brackets pairs with itself and passes, since the
                // indexes are equal.
                int leftIndex = member.MemberRow.IndexOf(leftBrackets[i]);
                int rightIndex = member.MemberRow.IndexOf(rightBrackets[i]);
                if (leftIndex > rightIndex)
                {
                    return false;
                }
            }
            return true;
        }

        private void CheckVariables(ValidationStream stream, IEnumerable<Variable> procVars, IEnumerable<Variable> actVars)
        {
            // Process and activity variables are merged so either scope satisfies the check.
            List<Variable> vars = new List<Variable>();
            vars.AddRange(procVars);
            vars.AddRange(actVars);
            // An unbound FormId yields an empty name, which is reported unless a string variable
            // has that name.
            var formIdVarName = this.FormId != null && FormId.GetVariable() != null ? this.FormId.GetVariable().VarName : "";
            if (vars.Where(v => v.Name == formIdVarName && v.VariableType == typeof(string)).Count() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("单据变量", "002534030016702", SubSystemType.WF), ResManager.LoadKDString("消息动作的“单据变量”不能为空!", "002534030017047", SubSystemType.WF));
            }
            // FormKey follows the same rule as FormId.
            var formKeyVarName = this.FormKey != null && FormKey.GetVariable() != null ? this.FormKey.GetVariable().VarName : "";
            if (vars.Where(v => v.Name == formKeyVarName && v.VariableType == typeof(string)).Count() == 0)
            {
                stream.Append(this, ResManager.LoadKDString("单据编码变量", "002534030016708", SubSystemType.WF), ResManager.LoadKDString("消息动作的“单据编码变量”不能为空!", "002534030017053", SubSystemType.WF));
            }
        }

        #endregion

        #region 复制

        public override void Assign(WorkflowElement consultElement)
        {
            // Argument references are copied, not cloned, so both actions share the same
            // InArgument objects afterward.
            base.Assign(consultElement);
            var action = consultElement as MessageAction;
            // Any element that is not a MessageAction is rejected with NullReferenceException
            // after the base copy has already run.
            if (action == null)
                throw new NullReferenceException("consult MessageAction cann't be null");

            this.Sender = action.Sender;
            this.Receivers = action.Receivers;
            this.Participants = action.Participants;
            this.CC = action.CC;
            this.BCC = action.BCC;
            this.Title = action.Title;
            this.Content = action.Content;
            this.IsMailNotice = action.IsMailNotice;
            this.IsMailBCC = action.IsMailBCC;
            this.IsSMSNotice = action.IsSMSNotice;
            this.IsXunTongNotice = action.IsXunTongNotice;
            this.MessageTypeNormal = action.MessageTypeNormal;
            this.MessageTypeException = action.MessageTypeException;
            this.MessageTypeCancel = action.MessageTypeCancel;
            this.JumpNoReceiver = action.JumpNoReceiver;

            this.FormId = action.FormId;
            this.FormKey = action.FormKey;
            this.PrintTemplateType = action.PrintTemplateType;
            this.PrintTemplate = action.PrintTemplate;
            this.PrintFileType = action.PrintFileType;
        }

        #endregion

        public override void InitDefault()
        {
            base.InitDefault();

            // FormId and FormKey are always rebound to the process variables "FormId" and
            // "KeyValue", replacing any existing binding.
            InArgument<string> formId = new InArgument<string>();
            formId.Expression = new VariableExpression(VariableScope.Process, "FormId");
            this.FormId = formId;

            InArgument<string> formKey = new InArgument<string>();
            formKey.Expression = new VariableExpression(VariableScope.Process, "KeyValue");
            this.FormKey = formKey;

            // Sender and MessageTypeNormal get defaults only when unset: the System sender and
            // normal messages enabled.
            if (this.Sender == null)
            {
                this.Sender = new InArgument<MessageSenderType>();
                this.Sender.SetConstValue(MessageSenderType.System);
            }

            if (this.MessageTypeNormal == null)
            {
                this.MessageTypeNormal = new InArgument<bool>();
                this.MessageTypeNormal.SetConstValue(true);
            }
        }


        protected override void InitDisplayName()
        {
            // The display name is loaded as localized text in the context's language.
            DisplayName = MultiLangUtil.LoadUseLanguageValue(this.BOSContext, "消息", "002534000001832", SubSystemType.WF);
        }

        /// <summary>
        /// 生成附件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="message"></param>
        private Tuple<string, string> GetAttach(ActionEventContext ctx, Message message)
        {
            try
            {
                // Unset arguments become empty strings, so the check below skips the attachment.
                // An unset template type defaults to "1".
                string templateId = this.PrintTemplate == null ? string.Empty : this.PrintTemplate.GetValue(ctx);
                string templateType = this.PrintTemplateType == null ? "1" : this.PrintTemplateType.GetValue(ctx);
                string formId = this.FormId == null ? string.Empty : this.FormId.GetValue(ctx);
                string pkValue = this.FormKey == null ? string.Empty : this.FormKey.GetValue(ctx);
                // With no template, form, key or existing template, the result is an empty name
                // and a null path, which means no attachment.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(templateId) ||
                    ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId) ||
                    ObjectUtils.IsNullOrEmptyOrWhiteSpace(pkValue) ||
                    !this.TemplateExist(ctx.BOSContext, templateType, templateId))
                {
                    return new Tuple<string, string>(string.Empty, null);
                }

                // Waits for the activity instance to move on before printing. An empty status or
                // "0" or "2" keeps waiting, and any other status ends the wait.
                if ((ctx != null) && !StringUtils.IsEmpty(ctx.ActivityInstanceId))
                {
                    IBOSWorkflowService workflowService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IBOSWorkflowService>(ctx.BOSContext);
                    int waitInterval = 1000;
                    string actInstStatus = string.Empty;
                    var elapsedMs = 0;
                    // The first sleep is 1 s, then 5 s each time. Elapsed time reaches 121000 ms
                    // on the 25th pass, which exceeds the limit, so at most 24 status queries run.
                    // Printing then continues whatever the status.
                    for (int tryIndex = 0; tryIndex < 30; tryIndex++)
                    {
                        if (!StringUtils.IsEmpty(actInstStatus) &&
                            (actInstStatus != "0") &&
                            (actInstStatus != "2"))
                        {
                            break;
                        }

                        Thread.Sleep(waitInterval);
                        elapsedMs += waitInterval;
                        if (elapsedMs > 120000)
                        {
                            break;
                        }
                        actInstStatus = workflowService.GetActInstStatus(ctx.BOSContext, ctx.ActivityInstanceId);
                        waitInterval = 5000;
                    }
                }

                // The bill view runs as a chosen user, and the context is cloned only when that
                // user differs from the current one, so ctx.BOSContext itself is never modified.
                Context localCtx = ctx.BOSContext;
                // ProcInstOriginator uses the message's sender id. Every other sender type, System
                // included, uses the last completed executor.
                if (Sender.GetValue(ctx) == MessageSenderType.ProcInstOriginator)
                {
                    if (message != null && message.SenderId != ctx.BOSContext.UserId)
                    {
                        localCtx = CloneContext(ctx.BOSContext);
                        localCtx.UserId = message.SenderId;
                    }
                }
                else
                {
                    var userId = GetLastExecutorId(ctx);
                    if (userId != ctx.BOSContext.UserId)
                    {
                        localCtx = CloneContext(ctx.BOSContext);
                        localCtx.UserId = userId;
                    }
                }

                // The view is disposed through the service interface when the using block ends.
                using (var view = this.CreateView(localCtx, formId, pkValue) as IDynamicFormViewService)
                {
                    var formView = view as IDynamicFormView;
                    // Without IImportView the view session cannot be managed, so no attachment is
                    // produced.
                    var importView = formView as IImportView;
                    if (importView == null)
                    {
                        return new Tuple<string, string>(string.Empty, null);
                    }

                    var printFileType = this.PrintFileType == null ? string.Empty : this.PrintFileType.GetValue(ctx);
                    // Splitting drops empty entries but does not trim. Example: "xls,,pdf" gives
                    // "xls" and "pdf", while " xlsx" with a leading space falls back to PDF in
                    // GetExportFileType.
                    var fileTypes = ObjectUtils.IsNullOrEmptyOrWhiteSpace(printFileType) ? new[] { "pdf" }
                        : printFileType.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var lstResult = new List<Tuple<string, string>>();
                    // The view session is registered only around printing, and removed even when
                    // printing throws.
                    importView.AddViewSession();
                    try
                    {
                        // One export runs per file type. With template type "2", the
                        // Excel-template path ignores the file type, so "pdf,xlsx" yields two
                        // Excel exports.
                        foreach (var type in fileTypes)
                        {
                            var exportFileType = this.GetExportFileType(type);
                            //是否是用excel模板生成附件
                            var result = this.GetAttach(formView, templateId, pkValue, exportFileType, templateType == "2");

                            lstResult.Add(result);
                        }
                    }
                    finally
                    {
                        importView.RemoveViewSession();
                    }
                    // Success is logged to the workflow log with each attachment name.
                    var attachMsg = this.GetAttachmentNameMsg(lstResult);
                    this.WriteAttachmentWFLog(ctx, attachMsg, true);
                    // Names and paths are joined separately with ";", keeping their order.
                    // Example: ("n1","p1") and ("n2","p2") become "n1;n2" and "p1;p2". A null path
                    // joins as an empty segment.
                    return new Tuple<string, string>(string.Join(";", lstResult.Select(m => m.Item1)),
                        string.Join(";", lstResult.Select(m => m.Item2)));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including view creation or the wait loop, is written to both the
                // system and the workflow log. The method then returns no attachment instead of
                // throwing.
                LoggerWithContext.Error(ctx.BOSContext, "Workflow", "生成附件失败", ex);
                var errorInfo = ResManager.LoadKDString("生成附件失败，异常信息：", "002529000010267", SubSystemType.BOS) + ex.ToString();
                this.WriteAttachmentWFLog(ctx, errorInfo, false);
                return new Tuple<string, string>(string.Empty, null);
            }
        }

        /// <summary>
        /// 使用excel模板生成附件
        /// </summary>
        /// <param name="view">单据view</param>
        /// <param name="templateId">模板Id</param>
        /// <param name="pkValue">单据内码</param>
        /// <returns></returns>
        private Tuple<string, string> GetAttachByExcelTemplateId(IDynamicFormView view, string templateId, string pkValue)
        {
            // The print request is JSON with "Data", which maps the template id to a one-element
            // key array, and "JSONObject", which carries the export file name "<form
            // name>_<yyyyMMdd>".
            var data = new JSONObject();
            //打印数据
            var dataJsonObj = new JObject();
            var idJArry = new JArray();
            idJArry.Add(pkValue);
            dataJsonObj.Add(templateId, idJArry);
            data.Add("Data", dataJsonObj);
            //打印参数
            var paramJsonObj = new JObject();
            var fileName = $"{view.BillBusinessInfo.GetForm().Name}_{DateTime.Now.ToString("yyyyMMdd")}";
            paramJsonObj.Add("CustomExportFileName", fileName);
            data.Add("JSONObject", paramJsonObj);

            //生成路径
            var service = view as IDynamicFormViewService;
            // The request asks the view to export a file through the PrintExport action for this
            // page and form, with EnableWps set to 0.
            var param = new LoginExcelPrintParam
            {
                ActionNumber = "PrintExport",
                ActionType = ExcelPrintAction.ExportFile,
                EnableWps = 0,
                PageId = view.PageId,
                FormId = view.BillBusinessInfo.GetForm().Id,
                PrintParam = data
            };

            // An empty result means no attachment. Otherwise the path is resolved against the
            // application base directory, and the attachment name is taken from the file actually
            // produced, not the custom name.
            var path = service.GetExcelExportFile(param);
            if (string.IsNullOrWhiteSpace(path))
            {
                return new Tuple<string, string>(string.Empty, null);
            }
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            fileName = Path.GetFileName(path);
            //附件名、资源地址
            return new Tuple<string, string>(fileName, path);
        }

        private Tuple<string, string> GetAttach(IDynamicFormView view, string templateId, string pkValue, ExportFileType fileType, bool isExcelTemplate)
        {
            // Excel templates go through the Excel print export; note templates go through the
            // note-print export with the requested file type.
            if (isExcelTemplate)
            {
                return this.GetAttachByExcelTemplateId(view, templateId, pkValue);
            }
            return GetAttach(view, templateId, pkValue, fileType);
        }

        private Tuple<string, string> GetAttach(IDynamicFormView view, string templateId, string pkValue, ExportFileType fileType)
        {
            // Missing view, key or template gives no attachment.
            if (view == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(pkValue) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(templateId))
            {
                return new Tuple<string, string>(string.Empty, null);
            }
            // The planned name fixes the target path under the temp folder before export.
            var attachName = GetAttachName(view, fileType);
            var info = new PrintExportInfo
            {
                PageId = view.PageId,
                FormId = view.BillBusinessInfo.GetForm().Id,
                BillIds = new List<string> { pkValue },
                TemplateIds = new List<string> { templateId },
                SortStrs = new List<string>(),
                FileType = fileType,
                ExportType = ExportType.FromView,
                FilePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, attachName)
            };

            var service = view as IDynamicFormViewService;
            // The export runs only when the view exposes the service interface, marked as a
            // view-message export.
            if (service != null)
            {
                info.SourceType = ExportSourceType.ViewMessage;
                service.ExportNotePrintWithOption(info, null);
            }

            // When the export reports no files, the planned name and path are returned; otherwise
            // the first reported file wins.
            if (info.ExportFileInfos == null || info.ExportFileInfos.Count <= 0)
            {
                return new Tuple<string, string>(attachName, info.FilePath);
            }
            else
            {
                return new Tuple<string, string>(info.ExportFileInfos[0].FileName, info.ExportFileInfos[0].FilePath);
            }
        }

        private string GetAttachName(IDynamicFormView view, ExportFileType fileType)
        {
            // The temp folder under the application base directory is created if it is missing so
            // the export has somewhere to write.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KeyConst.TEMPFILEPATH);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The name is "<form name>_<yyyyMMdd>_<guid without hyphens>", sanitized by
            // GetValidFileName. The guid keeps concurrent exports of the same form from colliding.
            var fileName = $"{view.BillBusinessInfo.GetForm().Name}_{DateTime.Now.ToString("yyyyMMdd")}_{SequentialGuid.NewGuid().ToString().Replace("-", "")}";
            fileName = PathUtils.GetValidFileName(fileName); // 验证合法性
            // The extension follows the export type: XLSX gives .xlsx, PDF gives .pdf, and
            // anything else gives .xls.
            if (fileType == ExportFileType.XLSX)
            {
                fileName += ".xlsx";
            }
            else if (fileType == ExportFileType.PDF)
            {
                fileName += ".pdf";
            }
            else
            {
                fileName += ".xls";
            }
            return fileName;
        }

        private IDynamicFormView CreateView(Context ctx, string formId, string pkValue)
        {
            var dataService = ServiceHelper.GetService<IMetaDataService>();
            // Form metadata loads under the given context, so the view opens as that context's
            // user.
            var metadata = dataService.Load(ctx, formId, true) as FormMetadata;
            var param = this.CreateOpenParameter(ctx, metadata, pkValue);

            var provider = metadata.BusinessInfo.GetForm().GetFormServiceProvider(false);
            // The import bill view is created by reflection from its assembly-qualified name. If
            // the type cannot be resolved, Type.GetType returns null, Activator.CreateInstance
            // throws, and GetAttach's catch turns this into no attachment.
            var viewTypeName = "Kingdee.BOS.Web.Import.ImportBillView,Kingdee.BOS.Web";
            var viewType = Type.GetType(viewTypeName);
            var service = (IDynamicFormViewService)Activator.CreateInstance(viewType);
            // The service must be initialized before LoadData, which fills the bill for the given
            // key.
            service.Initialize(param, provider);
            service.LoadData();
            return service as IDynamicFormView;
        }

        private Kingdee.BOS.Core.Bill.BillOpenParameter CreateOpenParameter(Context ctx, FormMetadata metadata, string pkValue)
        {
            var formBo = metadata.BusinessInfo.GetForm();
            // The bill opens read-only in view mode with its form plug-ins, and each call gets a
            // new page id.
            var param = new Kingdee.BOS.Core.Bill.BillOpenParameter(formBo.Id, metadata.GetLayoutInfo().Id);
            param.Context = ctx;
            param.PageId = Guid.NewGuid().ToString();
            param.Status = OperationStatus.VIEW;
            param.CreateFrom = CreateFrom.Default;
            param.DefaultBillTypeId = string.Empty;
            param.PkValue = pkValue;
            param.FormMetaData = metadata;
            param.SetCustomParameter(FormConst.PlugIns, formBo.CreateFormPlugIns());
            param.ServiceName = formBo.FormServiceName;
            return param;
        }
        private ExportFileType GetExportFileType(string type)
        {
            // Matching ignores case, and only "xls" and "xlsx" are recognised; every other string
            // means PDF.
            if (StringUtils.EqualsIgnoreCase(type, "xls"))
            {
                return ExportFileType.XLS;
            }
            else if (StringUtils.EqualsIgnoreCase(type, "xlsx"))
            {
                return ExportFileType.XLSX;
            }
            else
            {
                return ExportFileType.PDF;
            }
        }

        /// <summary>
        /// 判断模板是否为存在
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="templateType"></param>
        /// <param name="templateId"></param>
        /// <returns></returns>
        private bool TemplateExist(Context ctx, string templateType, string templateId)
        {
            var templateExists = false;
            // "1" checks the note-print template table; "2" and any other value check the Excel
            // print table.
            switch (templateType)
            {
                case "1":
                    templateExists = this.NoteTemplateExist(ctx, templateId);
                    break;
                case "2":
                    templateExists = this.ExcelTemplateExist(ctx, templateId);
                    break;
                default:
                    templateExists = this.ExcelTemplateExist(ctx, templateId);
                    break;
            }
            return templateExists;
        }

        private bool NoteTemplateExist(Context ctx, string templateId)
        {
            var sql = "select 1 from T_META_OBJECTTYPE WHERE FID=@FID";
            var param = new SqlParam("@FID", KDDbType.AnsiString, templateId);
            // ExecuteScalar falls back to 0 when no row matches, so a missing template gives
            // false.
            return DBUtils.ExecuteScalar<int>(ctx, sql, 0, param) > 0;
        }

        public bool ExcelTemplateExist(Context ctx, string templateId)
        {
            var sql = "select 1 from T_BOS_EXCELPRINT WHERE FID=@FID";
            var param = new SqlParam("@FID", KDDbType.AnsiString, templateId);
            // Same lookup as above, against the Excel print table.
            return DBUtils.ExecuteScalar<int>(ctx, sql, 0, param) > 0;
        }

        private long GetLastExecutorId(ActionEventContext ctx)
        {
            // "Last executor" is always the receiver of the latest completed approval item.
            return this.GetLastCompletedExecutorId(ctx);
        }

        private long GetLastCompletedExecutorId(ActionEventContext ctx)
        {
            // Takes the receiver of the approval item with the latest completion time among items
            // with status '1' whose assignment has status '1' in this process instance.
            string strSQL = @"SELECT top 1 RECEIVERITEM.FRECEIVERID FROM T_WF_APPROVALITEM RECEIVERITEM 
INNER JOIN T_WF_APPROVALASSIGN APPROVALASSIGN ON RECEIVERITEM.FAPPROVALASSIGNID = APPROVALASSIGN.FAPPROVALASSIGNID 
INNER JOIN T_WF_ASSIGN ASSIGN ON ASSIGN.FASSIGNID = APPROVALASSIGN.FASSIGNID AND ASSIGN.FSTATUS = '1' 
WHERE ASSIGN.FPROCINSTID = @FPROCINSTID AND RECEIVERITEM.FSTATUS = @FITEMSTATUS order by RECEIVERITEM.FCOMPLETEDTIME desc ";
            SqlParam[] param = new SqlParam[]{    
                new SqlParam("FPROCINSTID", KDDbType.AnsiString, ctx.ProcessInstanceId),
                new SqlParam("FITEMSTATUS", KDDbType.String, "1")
            };
            // A result of 0 means no completed item. The fallbacks are then the originator and
            // finally the current user, so the result is nonzero whenever the context has a user.
            var lastUserId = DBUtils.ExecuteScalar<long>(ctx.BOSContext, strSQL, 0, param);
            if (lastUserId == 0)
            {
                lastUserId = ctx.ProcessInstance == null ? 0 : ctx.ProcessInstance.OriginatorId;
            }

            if (lastUserId == 0)
            {
                lastUserId = ctx.BOSContext.UserId;
            }
            return lastUserId;
        }

        private long GetProcessInstanceOriginatorId(ActionEventContext ctx)
        {
            long originatorId = 0;
            // Lookup order: the in-memory process instance, then the workflow data service by
            // instance id, then the current user.
            if (ctx == null)
            {
                return originatorId;
            }
            if (ctx.ProcessInstance != null)
            {
                originatorId = ctx.ProcessInstance.OriginatorId;
            }
            if ((originatorId == 0) && !StringUtils.IsEmpty(ctx.ProcessInstanceId))
            {
                IWorkflowDataService wfdsrv = RepositoryFactory.GetService<IWorkflowDataService>(ctx.BOSContext);
                originatorId = wfdsrv.GetOriginatorId(ctx.BOSContext, ctx.ProcessInstanceId);
            }
            if (originatorId == 0)
            {
                originatorId = ctx.BOSContext.UserId;
            }
            return originatorId;
        }

        private static Context CloneContext(Context sourceContext)
        {
            if (sourceContext == null)
            {
                return null;
            }
            Context ctx = null;
            // The copy is made first; the listed properties are then assigned from the source, so
            // the clone carries them whatever CreateCopy includes.
            ctx = ObjectUtils.CreateCopy(sourceContext) as Context;

            // A failed copy returns null, as does a null source.
            if (ctx == null)
            {
                return null;
            }

            ctx.ClientInfo = sourceContext.ClientInfo;
            ctx.CharacterSet = sourceContext.CharacterSet;
            ctx.IsStartTimeZoneTransfer = sourceContext.IsStartTimeZoneTransfer;

            ctx.LoginName = sourceContext.LoginName;
            ctx.EntryRole = sourceContext.EntryRole;
            ctx.Salt = sourceContext.Salt;
            ctx.UserPhone = sourceContext.UserPhone;
            ctx.UserEmail = sourceContext.UserEmail;
            ctx.UserAuthenticationMethod = sourceContext.UserAuthenticationMethod;
            ctx.UserLoginType = sourceContext.UserLoginType;
            ctx.UserX509Certificate = sourceContext.UserX509Certificate;
            ctx.TransIsolationLevel = sourceContext.TransIsolationLevel;
            ctx.ConsolePageId = sourceContext.ConsolePageId;

            //增加返回客户端一些附加的参数
            ctx.CurrentServerName = sourceContext.CurrentServerName;
            ctx.ModuleName = sourceContext.ModuleName;
            ctx.CallerName = sourceContext.CallerName;
            ctx.CallStack = sourceContext.CallStack;
            ctx.KDPassportId = sourceContext.KDPassportId;
            ctx.GateWayIp = sourceContext.GateWayIp;
            ctx.CreateContextGuid = sourceContext.CreateContextGuid;
            ctx.NetCtrlMonitorIDForDataCenterM = sourceContext.NetCtrlMonitorIDForDataCenterM;
            return ctx;
        }
        private string GetAttachmentNameMsg(List<Tuple<string, string>> lstResult)
        {
            StringBuilder sb = new StringBuilder();
            // An empty result list produces the "no attachment name" text.
            if (ListUtils.IsEmpty(lstResult))
            {
                return ResManager.LoadKDString("未生成附件名。", "002529000008561", SubSystemType.BOS);
            }
            // The success text is followed by one line per attachment name, in export order.
            sb.Append(ResManager.LoadKDString("生成附件成功。", "002529000010265", SubSystemType.BOS));
            foreach (var item in lstResult)
            {
                sb.AppendLine(string.Format(ResManager.LoadKDString("附件名：{0}。", "002529000010266", SubSystemType.BOS), item.Item1));
            }
            return sb.ToString();
        }
        private void WriteAttachmentWFLog(ActionEventContext ctx, string logMsg, bool isSuccess)
        {
            // Nothing is written without a context or a message.
            if (ctx == null || StringUtils.IsEmpty(logMsg))
            {
                return;
            }
            // The entry is tied to the process and activity instances, and its log type follows
            // isSuccess: Normal or Error.
            LogService.WriteLog(ctx.BOSContext, new WfLog()
            {
                LogType = isSuccess ? LogType.Normal : LogType.Error,
                Module = WorkflowModule.WF,
                ProcInstId = ctx.ProcessInstanceId,
                ActInstId = ctx.ActivityInstanceId,
                Description = logMsg,
                AppendProcInfo = true
            }, false);
        }
    }
}
