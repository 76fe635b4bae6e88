/*
 * Delivers workflow messages through the message repository that RepositoryFactory returns for the
 * given context. The BaseProvider override uses the action context's BOS context and passes only
 * the message and receivers, so its credential, CC and BCC arguments go unused. The overload takes
 * a plain Context and forwards a SendMessageArgs config as well.
 */
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.WorkflowMember;
using System.Collections.Generic;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public class MessageProvider : BaseProvider
    {
        public override void SendMessage(ActionEventContext context, Message msg, IEnumerable<UserMember> Receivers, string userName, string pass, IEnumerable<UserMember> CC = null, IEnumerable<UserMember> BCC = null)
        {
            var repository = RepositoryFactory.GetService<Contracts.Repositories.IMessageRepository>(context.BOSContext);
            repository.SendMessage(context.BOSContext, msg, Receivers);

        }

        /// <summary>
        /// 支持设置活动的消息的发送模式，以及权限人员
        /// </summary>
        /// <param name="message"></param>
        /// <param name="config"></param>
        public void SendMessage(Context ctx, Message message, IEnumerable<UserMember> userList, SendMessageArgs config)
        {
            var repository = RepositoryFactory.GetService<Contracts.Repositories.IMessageRepository>(ctx);
            repository.SendMessage(ctx, message, userList, config);
        }

    }
}
