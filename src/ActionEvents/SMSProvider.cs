/*
 * Sends a workflow message as a text message to the numbers held in PhoneList; the receiver, CC
 * and BCC members passed in are not used for addressing. SendMessage builds one SMS request from
 * PhoneList and the message content, calls the platform SMS service outside any ambient
 * transaction, and stores the service's return value in Result. A failed send is written to the
 * log service instead of being thrown, and both services are closed in finally blocks.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Workflow.Manager;
using Kingdee.BOS.Log;
using Kingdee.BOS.Workflow.Kernel.Message;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public class SMSProvider : BaseProvider
    {
        /// <summary>
        /// Recipient numbers for the next send, so callers fill it before calling SendMessage; the
        /// setter replaces the whole list.
        /// </summary>
        private List<string> _phoneList = new List<string>();
        public List<string> PhoneList
        {
            get { return _phoneList; }
            set { _phoneList = value; }
        }

        /// <summary>
        /// Set only when SendSMS returns; an exception during the send leaves it at its previous
        /// value.
        /// </summary>
        public bool Result
        {
            get;
            set;
        }

        public override void SendMessage(ActionEventContext context, Kingdee.BOS.Core.Msg.Message msg, IEnumerable<UserMember> Receivers, string userName, string pass, IEnumerable<UserMember> CC = null, IEnumerable<UserMember> BCC = null)
        {
            SMSMessageInfo SMSSendInfo = new SMSMessageInfo();
            SMSSendInfo.PhoneInfos = new List<PhoneInfo>();
            SMSSendInfo.MessageType = SMSMessageType.Notify;

            foreach (string phone in _phoneList)
            {
                // Each number becomes a PhoneInfo with a constant 0L first argument; an empty list
                // still reaches SendSMS, with no entries.
                SMSSendInfo.PhoneInfos.Add(new PhoneInfo(0L, phone));
            }
            SMSSendInfo.SMSMessage = msg.Content;
            ISMSService smsService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISMSService>(context.BOSContext);
            // Suppress runs the send outside any transaction the workflow step may hold, so the
            // call is neither enlisted in it nor rolled back with it.
            using (KDTransactionScope scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Suppress))
            {
                try
                {
                    string logMsg = string.Empty;
                    try
                    {
                        Result = smsService.SendSMS(context.BOSContext, SMSSendInfo);
                    }
                    catch (Exception ex)
                    {

                        // The exception's message, type and stack trace are folded into one
                        // localized text, which becomes the detail part of the log description.
                        logMsg = string.Format(ResManager.LoadKDString("错误消息: {0}; 错误类型：{1}; 错误堆栈：{2};", "002529000003069", SubSystemType.BOS), ex.Message, ex.GetType().ToString(), ex.StackTrace);

                        ILogService logService = Kingdee.BOS.Contracts.ServiceFactory.GetLogService(context.BOSContext);
                        try
                        {
                            logService.WriteLog(context.BOSContext, new LogObject
                            {
                                Environment = OperatingEnvironment.Bill,
                                Description = string.Format(
            ResManager.LoadKDString("发送第三方消息到{0}失败。详细信息：{1}", "002529030050238", SubSystemType.BOS), string.Join(",", _phoneList.ToArray()), logMsg),
                                ObjectTypeId = msg.ObjectTypeId

                            });
                        }
                        finally
                        {
                            Kingdee.BOS.Contracts.ServiceFactory.CloseService(logService);
                        }
                    }
                }
                finally
                {
                    // Runs on every exit path, including when writing the log itself throws.
                    Kingdee.BOS.Contracts.ServiceFactory.CloseService(smsService);
                }
            }
        }
    }
}
