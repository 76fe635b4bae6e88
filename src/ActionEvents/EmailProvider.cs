/*
 * Sends workflow messages as e-mail through an SMTP account and records the outcome.
 * SendEmailWithParam is the working entry point. It reads the workflow system parameter and
 * resolves receiver user IDs to addresses, collecting the inputs as a text trail. It then fetches
 * the sender's mail account and picks one of four checking methods according to the
 * virtual-mailbox settings. Each check forwards to SendEmail, which fills subject, body and
 * attachments, calls MailUtils.Sendmail and writes a success or error log; failures are also
 * reported through SendMessageForFailed as an administrator notice. The legacy SendMessage
 * override builds the account from the obsolete properties instead.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends.Common;
using Kingdee.BOS.Workflow.Models.Msg;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Transactions;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// The obsolete properties are read only by the legacy SendMessage override; Result is the only
    /// one the current send path still writes.
    /// </summary>
    public class EmailProvider : BaseProvider
    {
        /// <summary>
        /// Sender address used as From, read only by the legacy override.
        /// </summary>
        [Obsolete("已废弃")]
        public string From { get; set; }

        /// <summary>
        /// Recipient list for the legacy override; the constructor starts it empty and it is handed
        /// unchanged to the message info as To.
        /// </summary>
        [Obsolete("已废弃")]
        public List<string> To { get; set; }

        [Obsolete("已废弃")]
        public string SMTPHost { get; set; }

        /// <summary>
        /// SMTP port for the legacy override; the constructor sets 25, the standard SMTP port.
        /// </summary>
        [Obsolete("已废弃")]
        public int Port { get; set; }

        /// <summary>
        /// Written by SendEmail: true after MailUtils.Sendmail returns, false when it throws; left
        /// unchanged when SendEmail stops early because the account data is incomplete.
        /// </summary>
        [Obsolete("已废弃")]
        public bool Result { get; set; }

        /// <summary>
        /// Display name for the legacy override, used both as FromName and as the sender shown in
        /// the subject suffix.
        /// </summary>
        [Obsolete("已废弃")]
        public string SenderName { get; set; }

        public EmailProvider()
        {
            To = new List<string>();
            Port = 25;
        }

        [Obsolete("已废弃，请使用SendEmailWithParam 函数")]
        public override void SendMessage(ActionEventContext context, Message msg, IEnumerable<UserMember> Receivers, string userName, string pass, IEnumerable<UserMember> CC = null, IEnumerable<UserMember> BCC = null)
        {
            // The scope uses TransactionScopeOption.Suppress, so the send and its log writes are
            // kept out of any ambient transaction of the caller.
            using (new KDTransactionScope(TransactionScopeOption.Suppress))
            {
                // Receivers, CC and BCC are not read here; recipients come only from To, and the
                // account comes from the obsolete properties.
                var info = new EmailMessageInfo
                {
                    From = From,
                    FromName = SenderName,
                    SmtpHost = SMTPHost,
                    SmtpPort = Port,
                    UserName = userName,
                    Password = pass,
                    SendType = default(EmailSendType)
                };
                info.To = To;
                // An empty trail is passed, so error logs written from this path carry no
                // parameter listing.
                SendEmail(context.BOSContext, msg, info, SenderName, string.Empty);
            }

        }

        /// <summary>
        ///   对用户密码解密
        /// </summary>
        /// <param name="cipherText">
        ///   密文
        /// </param>
        /// <returns>
        ///   明文
        /// </returns>
        [Obsolete("已废弃，解密算法有问题")]
        public static string DoProclaimText(string cipherText)
        {
            //空字符串直接返回
            if (StringUtils.IsEmpty(cipherText))
            {
                return cipherText;
            }
            // Works on the big-endian UTF-16 bytes of the text and reads only the low byte of each
            // character (the odd indexes). Every two input characters yield one output character.
            var bArrGb = Encoding.BigEndianUnicode.GetBytes(cipherText);
            var nLGb = bArrGb.Length;
            var bArrGdm = new byte[nLGb / 2];
            for (var nI = 0; nI < nLGb; nI = nI + 4)
            {
                var nGb1 = bArrGb[nI + 1];
                var nGb3 = bArrGb[nI + 3];
                // Each pair of low bytes is reshuffled by nibbles: with 0x4A at nI+1 and 0x6B at
                // nI+3, the first output byte is 0xA0|0x06 = 0xA6 and the second is 0x40|0x0B =
                // 0x4B.
                int nHigh1 = (nGb1 & 0x0f) << 4;
                int nLow1 = nGb1 & 0xf0;
                int nLow3 = nGb3 & 0x0f;
                int nHigh3 = (nGb3 & 0xf0) >> 4;
                bArrGdm[nI / 2] = Convert.ToByte(nHigh1 | nHigh3);
                bArrGdm[nI / 2 + 1] = Convert.ToByte(nLow1 | nLow3);
            }
            // The output bytes are read back as big-endian UTF-16, so the result has half as many
            // characters as the input.
            return Encoding.BigEndianUnicode.GetString(bArrGdm, 0, bArrGdm.Length);
        }

        /// <summary>
        /// 使用邮件参数(list <  userid, FEmail >)发送邮件
        /// 特别提醒：  messageRevieverEmails 这个参数存放的是邮件地址，不要放用户Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sender"></param>
        /// <param name="msg"></param>
        /// <param name="receivers"></param>
        /// <param name="messageRevieverEmails"></param>
        public void SendEmailWithParam(Context ctx, UserMember sender, Message msg, IEnumerable<UserMember> receivers, List<string> messageRevieverEmails = null)
        {
            // Same suppressed scope as the legacy path; the log writes and failure notices below
            // also run inside it.
            using (new KDTransactionScope(TransactionScopeOption.Suppress))
            {
                var logSrc = new StringBuilder();
                try
                {
                    // Loads the workflow system parameter once; it feeds the virtual-mail switch,
                    // the account lookup and the account-mode choice below.
                    var systemParamter = ServiceHelper.GetService<ISystemParameterService>().Load(ctx, 0, 0, "WF_SystemParameter", 0L, false);
                    // When the field is missing from the parameter layout, virtual mail is treated
                    // as off.
                    var useVirtualMail = systemParamter.DynamicObjectType.Properties.ContainsKey("FUseVirtualMail") ? Convert.ToBoolean(systemParamter["FUseVirtualMail"]) : false;

                    //去掉接收人为空的情况
                    var receiverIds = ListUtils.IsEmpty(receivers) ? new List<long>() : receivers.Select(m => Convert.ToInt64(m.Id)).Distinct().ToList();
                    // Without a sender, the session user is both the logged sender and the owner
                    // of the mail account looked up below.
                    var senderId = sender == null ? ctx.UserId : Convert.ToInt64(sender.Id);

                    //获取联系信息
                    var contactsInfos = ServiceHelper.GetService<ISendMailService>().GetUserContacts(ctx, receiverIds);

                    //从联系信息中提取进行邮件发送的联系地址 Email
                    var toList = contactsInfos.Where(m => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(m.Email)).Select(m => m.Email).ToList();
                    if (messageRevieverEmails != null)
                    {
                        // Raw addresses are appended as given, without the blank filter or
                        // de-duplication applied to contact addresses.
                        toList.AddRange(messageRevieverEmails);
                    }

                    //收集数据
                    logSrc.AppendLine(ResManager.LoadKDString("流程发送邮件原始参数如下：", "002529030035887", SubSystemType.WF));
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.MessageId))
                    {
                        logSrc.AppendFormat("messageId={0};", msg.MessageId).AppendLine();
                    }
                    logSrc.AppendFormat("senderId={0};", senderId).AppendLine();
                    logSrc.AppendFormat("receiverIds={0};", string.Join(",", receiverIds)).AppendLine();
                    logSrc.AppendFormat("emails={0};", messageRevieverEmails == null ? "" : string.Join(",", messageRevieverEmails)).AppendLine();
                    logSrc.AppendFormat("toList={0};", string.Join(",", toList)).AppendLine();
                    logSrc.AppendFormat("FUseVirtualMail={0};", useVirtualMail.ToString()).AppendLine();

                    //判定联系地址是否为空： 中断发送，并且写入日志
                    if (ListUtils.IsEmpty(toList))
                    {
                        // This branch only logs; unlike the account checks below, it raises no
                        // administrator notice.
                        ParamterHelper.WriteEmailLogError(ctx, msg, ResManager.LoadKDString("接收人为空", "002529000005648", SubSystemType.WF), logSrc.ToString());
                        return;
                    }

                    //获取邮件信息
                    logSrc.AppendFormat("Subject={0};", msg.Title).AppendLine();
                    // Body and attachment choice mirror SendEmail: ContentClob wins over Content,
                    // and FFilePath wins over FFileUpdate.
                    logSrc.AppendFormat("Body={0};", ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.ContentClob) ? msg.Content : msg.ContentClob).AppendLine();
                    logSrc.AppendFormat("Attachments={0};", ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.FFilePath) ? msg.FFileUpdate : msg.FFilePath).AppendLine();

                    // A blank or missing sender name falls back to the session user name, which
                    // later appears in the subject suffix.
                    var senderName = sender != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(sender.Name) ? sender.Name : ctx.UserName;
                    // The account for senderId is looked up with the loaded parameter and may be
                    // null; whichever checking method runs next handles null.
                    var info = ServiceHelper.GetService<ISendMailService>().GetEmailMessageInfoByWfVirtualByDB(ctx, senderId, systemParamter);
                    if (info != null)
                    {
                        // To and IsMailBCC are set only when an account was found.
                        info.To = toList;
                        info.IsMailBCC = msg.IsMailBCC;
                    }

                    // With virtual mail off, the default check runs. With it on, a blank
                    // FVirtualAccountSet takes the old-layout check, "1" takes the single-account
                    // check, and any other value takes the multi-account check.
                    if (useVirtualMail)
                    {
                        var virtualAccountSet = Convert.ToString(systemParamter["FVirtualAccountSet"]);
                        //为空代表是升级上来的数据
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(virtualAccountSet))
                        {
                            SendMail_Old(ctx, msg, info, senderName, logSrc.ToString());
                        }
                        else if ("1" == virtualAccountSet)
                        {
                            SendMail_Single(ctx, msg, info, senderName, logSrc.ToString());
                        }
                        else
                        {
                            SendMail_Multi(ctx, msg, info, senderName, logSrc.ToString());
                        }
                    }
                    else
                    {
                        SendMail_Default(ctx, msg, info, senderName, logSrc.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside SendEmail's own try block, such as parameter
                    // loading, contact lookup or a failure notice that throws. They are logged
                    // with the trail gathered so far and reported to the administrator.
                    var logInfo = ResManager.LoadKDString("发送邮件出现异常。", "002529030035889", SubSystemType.WF) + ex.Message;
                    ParamterHelper.WriteEmailLogError(ctx, msg, logInfo, logSrc.ToString());
                    SendMessageForFailed(ctx, msg, ex.Message);
                }
            }
        }

        /// <summary>
        /// Old-layout check: a missing account or host is only logged, with no administrator
        /// notice, unlike the other three checks.
        /// </summary>
        private void SendMail_Old(Context ctx, Message msg, EmailMessageInfo info, string senderName, string logSrc)
        {
            if (info == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(info.SmtpHost))
            {
                var errorMsg = ResManager.LoadKDString("流程配置中，虚拟邮箱为旧版本设置。发送人未配置邮件服务器信息。", "002529030035890", SubSystemType.WF);
                ParamterHelper.WriteEmailLogError(ctx, msg, errorMsg, logSrc);
                return;
            }
            SendEmail(ctx, msg, info, senderName, logSrc);
        }

        /// <summary>
        /// Single-account check: a missing account and a missing host are reported with separate
        /// messages, both pointing to the workflow parameter settings.
        /// </summary>
        private void SendMail_Single(Context ctx, Message msg, EmailMessageInfo info, string senderName, string logSrc)
        {
            if (info == null)
            {
                var errorMsg = ResManager.LoadKDString("流程配置中，虚拟邮箱为单个账户。请在【参数设置】-【流程中心】-【工作流】重新配置虚拟账户。", "002529030035891", SubSystemType.WF);
                ParamterHelper.WriteEmailLogError(ctx, msg, errorMsg, logSrc);
                SendMessageForFailed(ctx, msg, errorMsg);
                return;
            }
            if (StringUtils.IsEmpty(info.SmtpHost))
            {
                var errorMsg = ResManager.LoadKDString("流程配置中，虚拟邮箱为单个账户。邮件虚拟账户的邮件服务器不存在，请重新配置邮件虚拟账户中的邮件服务器。", "002529030035892", SubSystemType.WF);
                ParamterHelper.WriteEmailLogError(ctx, msg, errorMsg, logSrc);
                SendMessageForFailed(ctx, msg, errorMsg);
                return;
            }
            SendEmail(ctx, msg, info, senderName, logSrc);
        }

        /// <summary>
        /// Multi-account check: a missing account or blank host stops the send, is logged, and
        /// raises an administrator notice.
        /// </summary>
        private void SendMail_Multi(Context ctx, Message msg, EmailMessageInfo info, string senderName, string logSrc)
        {
            if (info == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(info.SmtpHost))
            {
                var errorMsg = ResManager.LoadKDString("流程配置中，虚拟邮箱为多个账户。发送人未配置邮件服务器信息。", "002529030035893", SubSystemType.WF);
                ParamterHelper.WriteEmailLogError(ctx, msg, errorMsg, logSrc);
                SendMessageForFailed(ctx, msg, errorMsg);
                return;
            }
            SendEmail(ctx, msg, info, senderName, logSrc);
        }

        /// <summary>
        /// Same rule as the multi-account check, but its message does not mention virtual
        /// mailboxes.
        /// </summary>
        private void SendMail_Default(Context ctx, Message msg, EmailMessageInfo info, string senderName, string logSrc)
        {
            if (info == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(info.SmtpHost))
            {
                var errorMsg = ResManager.LoadKDString("发送人未配置邮件服务器信息", "002529000005649", SubSystemType.WF);
                ParamterHelper.WriteEmailLogError(ctx, msg, errorMsg, logSrc);
                SendMessageForFailed(ctx, msg, errorMsg);
                return; ;
            }
            SendEmail(ctx, msg, info, senderName, logSrc);
        }

        /// <summary>
        /// Final gate before the actual send. Besides the host, a blank From address also stops it;
        /// these early failures are logged and reported, but Result is not touched.
        /// </summary>
        private void SendEmail(Context ctx, Message msg, EmailMessageInfo emailInfo, string senderName, string logSrc)
        {
            if (emailInfo == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(emailInfo.SmtpHost) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(emailInfo.From))
            {
                var errorMsg = ResManager.LoadKDString("发送邮箱信息不全。", "002529000005650", SubSystemType.WF);
                ParamterHelper.WriteEmailLogError(ctx, msg, errorMsg, logSrc);
                SendMessageForFailed(ctx, msg, errorMsg);
                return;
            }
            var logTypePrefix = "";
            // A WriteWfLogType of, say, Reject becomes the prefix （Reject）, which both the success
            // and the error log start with.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.WriteWfLogType))
            {
                logTypePrefix = string.Format("（{0}）", msg.WriteWfLogType);
            }
            try
            {
                // Surrounding commas are stripped, so ",admin," becomes "admin" in the subject
                // suffix.
                if (!string.IsNullOrEmpty(senderName))
                    senderName = senderName.Trim(new char[] { ',' });

                // CRLF is replaced before a lone LF so each line break becomes exactly one <BR>;
                // "a\r\nb" gives "a<BR>b", whereas the reverse order would leave "a\r<BR>b".
                emailInfo.Subject = GetFlowMsgTitlePre(ctx, msg.Title.Replace("\r\n", "<BR>").Replace("\n", "<BR>"), senderName);
                emailInfo.Body = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.ContentClob) ? msg.Content : msg.ContentClob).Replace("\r\n", "<BR>").Replace("\n", "<BR>");
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.FFilePath))
                {
                    // FFilePath entries are used as given. FFileUpdate is used only when FFilePath
                    // is blank, and its names are mapped to physical paths under the
                    // temporary-file folder. With neither, Attachments is not assigned here.
                    emailInfo.Attachments = msg.FFilePath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.FFileUpdate))
                {
                    emailInfo.Attachments = msg.FFileUpdate.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(m => PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, m)).ToList();
                }
                MailUtils.Sendmail(emailInfo);

                var resultsrc = new StringBuilder();
                var successMessege = logTypePrefix + ResManager.LoadKDString("发送邮件成功!", "00215568030035694", SubSystemType.WF) + string.Format(ResManager.LoadKDString("用户{0}发送邮件到{1}。", "002529030036517", SubSystemType.WF), emailInfo.From, string.Join(",", emailInfo.To));
                resultsrc.AppendLine(successMessege);

                // Must run after Sendmail, because GetSendMailJson clears subject, body,
                // attachments and password on this same object.
                var mailJson = GetSendMailJson(emailInfo);
                resultsrc.AppendLine(mailJson);

                // The success entry carries the account JSON but not the parameter trail.
                ParamterHelper.WriteEmailLog(ctx, msg, LogType.Normal, resultsrc.ToString(), "");
                Result = true;
            }
            catch (Exception ex)
            {
                Result = false;

                var resultsrc = new StringBuilder();
                var errorMessage = logTypePrefix + ResManager.LoadKDString("发送邮件失败！", "00215568030035695", SubSystemType.WF) +
                    string.Format(ResManager.LoadKDString("发送邮件到邮件服务器，邮件服务器返回异常结果如下：{0}。", "002529030039764", SubSystemType.WF), ex.Message) +
                    ResManager.LoadKDString("星空已将邮件内容和地址发送给第三方邮件服务，但邮件服务发送邮件时失败，请把异常结果发送给第三方邮件服务供应商咨询发送失败的原因。", "002529030039765", SubSystemType.WF) +
                    string.Format(ResManager.LoadKDString("用户{0}发送邮件到{1}。", "002529030036517", SubSystemType.WF), emailInfo.From, string.Join(",", emailInfo.To));
                resultsrc.AppendLine(errorMessage);

                // The host name and IPv4 address of the sending server are added only when at
                // least one of them was found.
                var hostInfo = GetComputeInfo();
                if (hostInfo.Item1 != string.Empty || hostInfo.Item2 != string.Empty)
                {
                    var hostInfoLine = string.Format(ResManager.LoadKDString("电脑名：{0}, Ip地址：{1}", "002529030043929", SubSystemType.WF), hostInfo.Item1, hostInfo.Item2);
                    resultsrc.AppendLine(hostInfoLine);
                }
                resultsrc.AppendLine(logSrc);

                var detailFormat = ResManager.LoadKDString("详细信息：{0}。", "002529030035894", SubSystemType.WF);
                var mailJson = GetSendMailJson(emailInfo);

                //原始日志 + 恢复用参数 + 预留10个字符
                var stackTraceExcerpt = StringUtils.SubStr(ex.StackTrace, 0, 2000 - errorMessage.Length - logSrc.Length - detailFormat.Length - 10, "");
                resultsrc.AppendFormat(detailFormat, stackTraceExcerpt).AppendLine();
                resultsrc.AppendLine(mailJson);
                // logSrc appears both inside the text and as the separate source argument.
                ParamterHelper.WriteEmailLog(ctx, msg, LogType.Error, resultsrc.ToString(), logSrc);

                // The administrator notice receives the whole error text, including the trail and
                // the JSON.
                SendMessageForFailed(ctx, msg, resultsrc.ToString());
            }
        }

        /// <summary>
        /// Returns the host name and its first IPv4 address; ip stays empty when the host has only
        /// IPv6 addresses. Any lookup failure is logged and yields two empty strings, which the
        /// caller treats as "no host line".
        /// </summary>
        private Tuple<string, string> GetComputeInfo()
        {
            try
            {
                string ip = string.Empty;
                var hostName = Dns.GetHostName();
                var addressList = Dns.GetHostAddresses(hostName);
                foreach (var address in addressList)
                {
                    if (address.AddressFamily.Equals(AddressFamily.InterNetwork))
                    {
                        ip = ObjectUtils.Object2String(address);
                        break;
                    }
                }
                return Tuple.Create(hostName, ip);
            }
            catch (Exception ex)
            {
                Logger.Error("GetComputeInfo——Exception", ex.Message, ex);
                return Tuple.Create(string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Blanks content and secrets on the passed object itself, not on a copy, then serializes
        /// the remaining account fields behind a SendMailInfoJson= prefix; null gives an empty
        /// string.
        /// </summary>
        private string GetSendMailJson(EmailMessageInfo emailInfo)
        {
            if (emailInfo == null)
            {
                return string.Empty;
            }
            emailInfo.Attachments = null;
            emailInfo.AttachmentStream = null;
            emailInfo.Subject = "";
            emailInfo.Body = "";
            emailInfo.Password = "";
            emailInfo.PwdDecode = false;
            RemovePasswordCipherText(emailInfo);
            return "SendMailInfoJson=" + KDObjectConverter.SerializeObject(emailInfo);
        }

        /// <summary>
        /// Parameters holds JSON text. When it has a PasswordCipherText key, that value is blanked
        /// and the JSON is written back; text that fails to parse is logged and left as it was.
        /// </summary>
        private void RemovePasswordCipherText(EmailMessageInfo emailInfo)
        {
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(emailInfo.Parameters))
            {
                try
                {
                    var parametersJson = JSONObject.Parse(emailInfo.Parameters);
                    if (parametersJson.ContainsKey("PasswordCipherText"))
                    {
                        parametersJson["PasswordCipherText"] = "";
                        emailInfo.Parameters = parametersJson.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("EmailProvider->RemovePasswordCipherText", ex.Message, ex);
                }
            }
        }

        /// <param name="ctx"></param>
        /// <param name="msg">注意: 如果是跳过消息发送中心，将发送人放到消息的KeyValue中,保证给发送人的消息回调正确。</param>
        /// <param name="errorMsg"></param>
        private void SendMessageForFailed(Context ctx, Message msg, string errorMsg)
        {
            // The notice text is a fixed header, an AssignId line when one exists, and then the
            // error text.
            var fixedMsg = new StringBuilder();
            fixedMsg.AppendLine(ResManager.LoadKDString("发送邮件失败。", "002529000005775", SubSystemType.WF));
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.AssignId))
            {
                fixedMsg.AppendFormat("AssignId={0} .", msg.AssignId);
                fixedMsg.AppendLine();
            }
            fixedMsg.AppendLine(errorMsg);
            var msgService = RepositoryFactory.GetService<Contracts.IMessageService>(ctx);
            // The notice is raised by the mail-failure administrator scene for the process
            // instance. The callback changes the message only at the Administrator stage; other
            // stages keep the configured message.
            msgService.SendMessageByConfig(ctx, MsgScene.Msg_To_Admin_BillMailFailedInfo,
                msg.ProcinstId, (msgConfig) =>
                {
                    //刷新
                    if (msgConfig.CallBackStage == CallBackStage.Administrator)
                    {
                        //清掉业务对象
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.ProcinstId))
                        {
                            msgConfig.MsgObj.KeyValue = msg.KeyValue;
                            msgConfig.MsgObj.ObjectTypeId = msg.ObjectTypeId;
                        }
                        // The notice is tied to the failing activity and typed as a workflow
                        // assignment-failure notice.
                        msgConfig.MsgObj.ActInstId = msg.ActInstId;
                        msgConfig.MsgObj.ActivityId = msg.ActivityId;
                        msgConfig.MsgObj.MsgType = MsgType.WFNotice;
                        msgConfig.MsgObj.WFMessageType = WFMessageType.AssignFail;
                        // The failure text is appended after whatever content the configuration
                        // produced.
                        msgConfig.MsgObj.Content = string.Format("{0}{1}", msgConfig.MsgObj.Content, fixedMsg);
                    }
                }, null);

        }

        /// <summary>
        /// Builds the mail subject from two flags in the workflow parameter; each flag is false
        /// when the parameter or its field is missing. FFlowMsgTitlePre true drops the
        /// workflow-message prefix, and FSenderTitlePre true drops the sender suffix. With both
        /// false, title Approve and sender admin give the prefix, then Approve, then (发送人：admin).
        /// </summary>
        private string GetFlowMsgTitlePre(Context ctx, string title, string sender)
        {
            DynamicObject systemParameter = ServiceHelper.GetService<ISystemParameterService>().Load(ctx, 0L, 0L, "WF_SystemParameter", 0L, true);
            bool noTitlePrefix = systemParameter != null && systemParameter.DynamicObjectType.Properties.ContainsKey("FFlowMsgTitlePre") && ObjectUtils.Object2Bool(systemParameter["FFlowMsgTitlePre"], false);
            bool noSenderSuffix = systemParameter != null && systemParameter.DynamicObjectType.Properties.ContainsKey("FSenderTitlePre") && ObjectUtils.Object2Bool(systemParameter["FSenderTitlePre"], false);
            string titleWithPrefix = noTitlePrefix ? title : (ResManager.LoadKDString("[工作流消息]", "002529030024450", SubSystemType.WF) + title);
            if (!noSenderSuffix)
            {
                return titleWithPrefix + string.Format(ResManager.LoadKDString("(发送人：{0})", "002529030027109", SubSystemType.WF), sender);
            }
            return titleWithPrefix;
        }

        
    }
}
