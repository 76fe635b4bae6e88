// Stand-in for the platform's messaging (host): platform messages and the services that deliver
// them. Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Msg
{
    /// <summary>A platform message, as stored for its receivers.</summary>
    public class Message : DataEntityBase
    {
        public static readonly DynamicObjectType MessageDynamicObjectType = DynamicObjectType.Open("T_WF_MESSAGE");

        public Message() : base(new DynamicObject(MessageDynamicObjectType)) { }
        private Message(DynamicObject obj) : base(obj) { }

        public static explicit operator Message(DynamicObject obj) { return new Message(obj); }

        public string MessageId { get { return Get<string>("MessageId"); } set { Set("MessageId", value); } }
        public string ProcinstId { get { return Get<string>("ProcinstId"); } set { Set("ProcinstId", value); } }
        public string ActInstId { get { return Get<string>("ActInstId"); } set { Set("ActInstId", value); } }
        public string AssignId { get { return Get<string>("AssignId"); } set { Set("AssignId", value); } }
        public string Module { get { return Get<string>("Module"); } set { Set("Module", value); } }
        public string WriteWfLogType { get { return Get<string>("WriteWfLogType"); } set { Set("WriteWfLogType", value); } }
    }
}
