using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 消息动作
    /// </summary>
    [Serializable]
    [Kingdee.BOS.Orm.DataEntity.DataEntityType]
    [ActionEventType(ActionEventType.ProcessCompletion)]
    [PropertyForm("WF_D_MessageAction")]
    public class WarnMsgParticipantAction : ActionEvent
    {
        /// <summary>
        /// 接收者由于是动态的，所以设成变量
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<IEnumerable<IMember>> Receivers { get; set; }

    }

}
