// Stand-in for the platform's messaging (host): platform messages and the services that deliver
// them. Not the product's code; only what src/ calls. Messages are stored for their receivers;
// the SMS gateway, mobile push and desktop broadcast are not rebuilt: what they were asked to do
// goes to an outbox and they answer success. E-mail is in Mail.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.Msg;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Core.Msg
{
    /// <summary>A platform message, as stored for its receivers.</summary>
    public class Message : DataEntityBase, ICloneable
    {
        public static readonly DynamicObjectType MessageDynamicObjectType = DynamicObjectType.Open("T_WF_MESSAGE");

        public Message() : base(new DynamicObject(MessageDynamicObjectType)) { }
        private Message(DynamicObject obj) : base(obj) { }

        public static explicit operator Message(DynamicObject obj) { return new Message(obj); }

        public string MessageId { get { return Get<string>("MessageId"); } set { Set("MessageId", value); } }
        public string Title { get { return Get<string>("Title"); } set { Set("Title", value); } }
        /// <summary>The text cut to the column's length; ContentClob keeps it whole.</summary>
        public string Content { get { return Get<string>("Content"); } set { Set("Content", value); } }
        public string ContentClob { get { return Get<string>("ContentClob"); } set { Set("ContentClob", value); } }
        public long SenderId { get { return Get<long>("SenderId"); } set { Set("SenderId", value); } }
        public string ObjectTypeId { get { return Get<string>("ObjectTypeId"); } set { Set("ObjectTypeId", value); } }
        public string KeyValue { get { return Get<string>("KeyValue"); } set { Set("KeyValue", value); } }
        public string ProcinstId { get { return Get<string>("ProcinstId"); } set { Set("ProcinstId", value); } }
        public string ActInstId { get { return Get<string>("ActInstId"); } set { Set("ActInstId", value); } }
        public int ActivityId { get { return Get<int>("ActivityId"); } set { Set("ActivityId", value); } }
        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public DateTime CreateTime { get { return Get<DateTime>("CreateTime"); } set { Set("CreateTime", value); } }
        public string Module { get { return Get<string>("Module"); } set { Set("Module", value); } }
        public string WriteWfLogType { get { return Get<string>("WriteWfLogType"); } set { Set("WriteWfLogType", value); } }
        /// <summary>Attachments by full path, separated by ';'.</summary>
        public string FFilePath { get { return Get<string>("FFilePath"); } set { Set("FFilePath", value); } }
        /// <summary>Attachments by name in the temporary file folder, separated by ';'.</summary>
        public string FFileUpdate { get { return Get<string>("FFileUpdate"); } set { Set("FFileUpdate", value); } }
        public bool IsMailBCC { get { return Get<bool>("IsMailBCC"); } set { Set("IsMailBCC", value); } }
        public MsgType MsgType { get { return Get<MsgType>("MsgType"); } set { Set("MsgType", value); } }
        public WFMessageType WFMessageType { get { return Get<WFMessageType>("WFMessageType"); } set { Set("WFMessageType", value); } }

        /// <summary>A copy with the same values, in a new DynamicObject.</summary>
        public object Clone()
        {
            var copy = new DynamicObject(DataEntity.DynamicObjectType);
            foreach (var p in DataEntity.DynamicObjectType.Properties)
            {
                object value = DataEntity[p.Name];
                if (value != null) copy[p.Name] = value;
            }
            return new Message(copy);
        }

        public override string ToString()
        {
            return "[" + MessageId + "] " + Title + ": " + (string.IsNullOrEmpty(ContentClob) ? Content : ContentClob);
        }
    }

    public enum MsgType { Normal = 0, WFNotice = 1 }

    public enum WFMessageType { WaitHandle = 0, AssignFail = 1 }

    /// <summary>The sub-system that a basic-platform message comes from.</summary>
    public enum BPMsgSourceNumber { WF }

    public enum SMSMessageType { Notify }

    /// <summary>A mobile number to send an SMS to, with the user it belongs to (0: none).</summary>
    public class PhoneInfo
    {
        public PhoneInfo(long userId, string phone)
        {
            UserId = userId;
            Phone = phone;
        }

        public long UserId { get; set; }
        public string Phone { get; set; }

        public override string ToString() { return Phone; }
    }

    /// <summary>One request to the SMS gateway: the numbers and the text.</summary>
    public class SMSMessageInfo
    {
        public List<PhoneInfo> PhoneInfos { get; set; }
        public SMSMessageType MessageType { get; set; }
        public string SMSMessage { get; set; }

        public override string ToString()
        {
            return MessageType + " to " + string.Join(",", (PhoneInfos ?? new List<PhoneInfo>()).Select(p => p.Phone)) + ": " + SMSMessage;
        }
    }

    /// <summary>A user's contacts; it reads as empty when the user has neither e-mail nor phone.</summary>
    public class UserContactInfo
    {
        public string Email { get; set; }
        public string Phone { get; set; }

        public override string ToString()
        {
            return string.Join(";", new[] { Email, Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    public static class SerializationHelper
    {
        /// <summary>The hidden tag that ties a mailed message to its task.</summary>
        public static string GetAssignHtmlTag(string assignId)
        {
            return "<div name=\"WF_AssignId\" style=\"display:none\">" + assignId + "</div>";
        }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public enum OperatingEnvironment { Bill }

    /// <summary>An entry of the platform's log.</summary>
    public class LogObject
    {
        public OperatingEnvironment Environment { get; set; }
        public string Description { get; set; }
        public string ObjectTypeId { get; set; }

        public override string ToString() { return Environment + " [" + ObjectTypeId + "] " + Description; }
    }
}

namespace Kingdee.BOS.Contracts
{
    /// <summary>The platform's log (not the workflow's, which is IWorkflowLogService).</summary>
    public interface ILogService
    {
        void WriteLog(Context ctx, LogObject log);
    }

    public interface ISMSService
    {
        bool SendSMS(Context ctx, SMSMessageInfo info);
    }

    /// <summary>Desktop alerts.</summary>
    public interface IBroadcastMsgService
    {
        void BroadCastInsert(Context ctx, string title, string content, string level, DateTime expireTime, List<int> userIds, string entry, bool sendToWindows);
    }
}

namespace Kingdee.BOS.App.Data
{
    /// <summary>
    /// A transaction scope. The stand-in's database runs each statement at once, so a scope
    /// (Suppress, Required ...) changes nothing; it only marks where the code opens one.
    /// </summary>
    public class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(TransactionScopeOption option) { Option = option; }

        public TransactionScopeOption Option { get; }

        public void Complete() { }

        public void Dispose() { }
    }
}

namespace Kingdee.BOS.Workflow.Models.Msg
{
    /// <summary>A situation that the message configuration sends a notice for.</summary>
    public enum MsgScene { Msg_To_Admin_BillMailFailedInfo }

    /// <summary>Whose notice a configured message is being prepared for.</summary>
    public enum CallBackStage { Administrator }

    /// <summary>A configured notice being prepared: the caller's callback may change MsgObj.</summary>
    public class MsgConfig
    {
        public CallBackStage CallBackStage { get; set; }
        public Message MsgObj { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.ServiceArgs
{
    /// <summary>Which stores a workflow message goes to.</summary>
    public class SendMessageArgs
    {
        public bool IsSendBasicPlatformMsg { get; set; } = true;
        public bool IsSendWFMsg { get; set; } = true;
    }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    /// <summary>The message services (the workflow's and the basic platform's are one here).</summary>
    public interface IMessageService
    {
        void SendSimpleMessageByBasicPlatform(Context ctx, BPMsgSourceNumber source, List<Message> messages, long[] receiverIds);

        /// <summary>
        /// Sends the notice configured for a scene; the callback may change it before it goes.
        /// Receivers: the given ids, or the administrators when null.
        /// </summary>
        void SendMessageByConfig(Context ctx, MsgScene scene, string procInstId, Action<MsgConfig> callback, IEnumerable<long> receiverIds);
    }
}

namespace Kingdee.BOS.Workflow.Contracts.Repositories
{
    public interface IMessageRepository
    {
        void SendMessage(Context ctx, Message message, IEnumerable<UserMember> receivers);
        void SendMessage(Context ctx, Message message, IEnumerable<UserMember> receivers, SendMessageArgs args);
        /// <summary>Whether the user wants a desktop alert for each new task.</summary>
        bool GetIsAssignReceWindowRemind(Context ctx, long userId);
    }

    /// <summary>Messages pushed to the mobile app.</summary>
    public interface IMobileMessageRepository
    {
        void SendMessage(Context ctx, Message message, List<string> receiverIds);
        void SendAssignmentMessage(Context ctx, BusinessInfo businessInfo, BOSDynamicRow bill, Assign assign, ApprovalAssign approvalAssign);
    }
}

// Namespaces that src/ imports and takes no messaging type from.
namespace Kingdee.BOS.BusinessEntity { internal static class MessagingNamespaceMarker { } }
namespace Kingdee.BOS.Workflow.Manager { internal static class MessagingNamespaceMarker { } }
namespace Kingdee.BOS.Workflow.Kernel.Message { internal static class MessagingNamespaceMarker { } }

namespace Host
{
    public enum MessageChannel
    {
        /// <summary>The workflow's message centre.</summary>
        Workflow,
        /// <summary>The basic platform's messages.</summary>
        Platform,
        /// <summary>A notice to the administrators, sent by the message configuration.</summary>
        AdminNotice,
    }

    /// <summary>A message as stored for its receivers.</summary>
    public class StoredMessage
    {
        public MessageChannel Channel { get; set; }
        /// <summary>A copy taken when it was sent.</summary>
        public Message Message { get; set; }
        public List<long> ReceiverIds { get; set; } = new List<long>();

        public override string ToString()
        {
            return Channel + " to " + string.Join(",", ReceiverIds) + ": " + Message;
        }
    }

    /// <summary>A request to the mobile push: a message, or a new task.</summary>
    public class MobilePush
    {
        /// <summary>The message, for a message push.</summary>
        public Message Message { get; set; }
        /// <summary>The task and its approval settings, for a task push.</summary>
        public Assign Assign { get; set; }
        public ApprovalAssign ApprovalAssign { get; set; }
        public string FormId { get; set; }
        public string BillId { get; set; }
        public List<string> ReceiverIds { get; set; } = new List<string>();

        public override string ToString()
        {
            return Message != null
                ? "message to " + string.Join(",", ReceiverIds) + ": " + Message
                : "task " + Assign?.AssignId + " " + Assign?.AssignName + " of " + FormId + " " + BillId;
        }
    }

    /// <summary>A request to the desktop broadcast.</summary>
    public class Broadcast
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string Level { get; set; }
        public List<int> UserIds { get; set; }
        public string Entry { get; set; }

        public override string ToString()
        {
            return "to " + string.Join(",", UserIds ?? new List<int>()) + ": " + Title + " - " + Content + " (" + Entry + ")";
        }
    }

    /// <summary>The host's messaging: stores, outboxes and the registration of its services.</summary>
    public static class Messaging
    {
        /// <summary>Messages stored for their receivers (workflow, platform, administrator notices).</summary>
        public static readonly List<StoredMessage> Messages = new List<StoredMessage>();
        /// <summary>What the SMS gateway was asked to send.</summary>
        public static readonly List<SMSMessageInfo> SmsOutbox = new List<SMSMessageInfo>();
        /// <summary>What the mobile push was asked to send.</summary>
        public static readonly List<MobilePush> MobileOutbox = new List<MobilePush>();
        /// <summary>What the desktop broadcast was asked to show.</summary>
        public static readonly List<Broadcast> BroadcastOutbox = new List<Broadcast>();
        /// <summary>The users that administrator notices go to; the workflow's administrator is 16394.</summary>
        public static readonly List<long> AdministratorIds = new List<long> { 16394 };

        public static void Register()
        {
            Kingdee.BOS.Contracts.ServiceFactory.Register<Kingdee.BOS.Workflow.Contracts.IMessageService>(new MessageService());
            Kingdee.BOS.Contracts.ServiceFactory.Register<IMessageRepository>(new MessageRepository());
            Kingdee.BOS.Contracts.ServiceFactory.Register<IMobileMessageRepository>(new MobileMessageRepository());
            Kingdee.BOS.Contracts.ServiceFactory.Register<ISMSService>(new SMSService());
            Kingdee.BOS.Contracts.ServiceFactory.Register<IBroadcastMsgService>(new BroadcastMsgService());
            Kingdee.BOS.Contracts.ServiceFactory.Register<ILogService>(new PlatformLogService());
            Kingdee.BOS.Contracts.ServiceFactory.Register<ISendMailService>(new SendMailService());
        }

        /// <summary>The messages stored for a user.</summary>
        public static List<StoredMessage> For(long userId)
        {
            lock (Messages) return Messages.Where(m => m.ReceiverIds.Contains(userId)).ToList();
        }

        internal static void Add<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
        }

        /// <summary>Stores a copy of the message for the receivers that can receive (not departed).</summary>
        internal static void Store(Context ctx, MessageChannel channel, Message message, IEnumerable<long> receiverIds)
        {
            var copy = (Message)message.Clone();
            if (copy.CreateTime == default(DateTime))
                copy.CreateTime = Kingdee.BOS.Contracts.ServiceFactory.GetService<ITimeService>(ctx).GetSystemDateTime(ctx);
            var receivers = receiverIds.Distinct().Where(id => !(Platform.Users.TryGetValue(id, out var user) && user.Forbidden)).ToList();
            Add(Messages, new StoredMessage { Channel = channel, Message = copy, ReceiverIds = receivers });
        }

        internal static IEnumerable<long> Ids(IEnumerable<UserMember> members)
        {
            return (members ?? Enumerable.Empty<UserMember>()).Select(m => ObjectUtils.Object2Int64(m.Id)).Where(id => id != 0);
        }
    }

    internal class MessageService : Kingdee.BOS.Workflow.Contracts.IMessageService
    {
        public void SendSimpleMessageByBasicPlatform(Context ctx, BPMsgSourceNumber source, List<Message> messages, long[] receiverIds)
        {
            foreach (var message in messages) Messaging.Store(ctx, MessageChannel.Platform, message, receiverIds);
        }

        public void SendMessageByConfig(Context ctx, MsgScene scene, string procInstId, Action<MsgConfig> callback, IEnumerable<long> receiverIds)
        {
            var msg = new Message
            {
                MessageId = Kingdee.BOS.Contracts.ServiceFactory.GetService<IDBService>(ctx).GetSequenceString(1)[0],
                Title = Title(scene),
                Content = string.Empty,
                SenderId = ctx != null ? ctx.UserId : 0,
                ProcinstId = procInstId,
                MsgType = MsgType.WFNotice,
            };
            var instance = string.IsNullOrEmpty(procInstId) ? null : WorkflowEngine.GetInstance(procInstId);
            if (instance != null)
            {
                msg.ObjectTypeId = instance.FormId;
                msg.KeyValue = instance.KeyValue;
            }
            var config = new MsgConfig { CallBackStage = CallBackStage.Administrator, MsgObj = msg };
            if (callback != null) callback(config);
            List<long> receivers;
            lock (Messaging.AdministratorIds) receivers = (receiverIds ?? Messaging.AdministratorIds).ToList();
            Messaging.Store(ctx, MessageChannel.AdminNotice, config.MsgObj, receivers);
        }

        private static string Title(MsgScene scene)
        {
            switch (scene)
            {
                case MsgScene.Msg_To_Admin_BillMailFailedInfo:
                    return "单据邮件发送失败";
                default:
                    return scene.ToString();
            }
        }
    }

    internal class MessageRepository : IMessageRepository
    {
        public void SendMessage(Context ctx, Message message, IEnumerable<UserMember> receivers)
        {
            SendMessage(ctx, message, receivers, new SendMessageArgs());
        }

        public void SendMessage(Context ctx, Message message, IEnumerable<UserMember> receivers, SendMessageArgs args)
        {
            var ids = Messaging.Ids(receivers).ToList();
            if (args == null || args.IsSendWFMsg) Messaging.Store(ctx, MessageChannel.Workflow, message, ids);
            if (args == null || args.IsSendBasicPlatformMsg) Messaging.Store(ctx, MessageChannel.Platform, message, ids);
        }

        public bool GetIsAssignReceWindowRemind(Context ctx, long userId)
        {
            return Platform.Users.TryGetValue(userId, out var user) && user.WindowRemind && !user.Forbidden;
        }
    }

    internal class MobileMessageRepository : IMobileMessageRepository
    {
        public void SendMessage(Context ctx, Message message, List<string> receiverIds)
        {
            Messaging.Add(Messaging.MobileOutbox, new MobilePush { Message = (Message)message.Clone(), ReceiverIds = receiverIds.ToList() });
        }

        public void SendAssignmentMessage(Context ctx, BusinessInfo businessInfo, BOSDynamicRow bill, Assign assign, ApprovalAssign approvalAssign)
        {
            var obj = bill != null ? bill.ActiveObject : null;
            Messaging.Add(Messaging.MobileOutbox, new MobilePush
            {
                Assign = assign,
                ApprovalAssign = approvalAssign,
                FormId = businessInfo != null ? businessInfo.GetForm().Id : null,
                BillId = obj != null && obj.DynamicObjectType.Properties.Contains("Id") ? ObjectUtils.Object2String(obj["Id"]) : null,
            });
        }
    }

    internal class SMSService : ISMSService
    {
        /// <summary>The gateway refuses a request without a number or with a number that is not all digits.</summary>
        public bool SendSMS(Context ctx, SMSMessageInfo info)
        {
            if (info.PhoneInfos == null || info.PhoneInfos.Count == 0 || info.PhoneInfos.Any(p => string.IsNullOrEmpty(p.Phone) || !p.Phone.All(c => c >= '0' && c <= '9'))) return false;
            Messaging.Add(Messaging.SmsOutbox, info);
            return true;
        }
    }

    internal class BroadcastMsgService : IBroadcastMsgService
    {
        public void BroadCastInsert(Context ctx, string title, string content, string level, DateTime expireTime, List<int> userIds, string entry, bool sendToWindows)
        {
            Messaging.Add(Messaging.BroadcastOutbox, new Broadcast
            {
                Title = title,
                Content = content,
                Level = level,
                UserIds = userIds == null ? new List<int>() : userIds.ToList(),
                Entry = entry,
            });
        }
    }

    internal class PlatformLogService : ILogService
    {
        public void WriteLog(Context ctx, LogObject log) { Kingdee.BOS.Log.Logger.Info("Platform", log.ToString()); }
    }
}
