/*
 * Base contract for delivering a workflow Message to user members; each subclass chooses which
 * arguments it uses, including the optional CC and BCC lists.
 */
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.WorkflowMember;
using System.Collections.Generic;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public abstract class BaseProvider
    {    
        public abstract void SendMessage(ActionEventContext context, Message msg, IEnumerable<UserMember> Receivers, string userName, string pass, IEnumerable<UserMember> CC = null, IEnumerable<UserMember> BCC = null);
    }
}
