/*
 * Provides approval-related text and workflow log writing as static helpers with no shared state.
 * Two methods read the WF_SystemParameter flag FIgnoreAutoExecuteContent and return either an
 * empty string or a localized suffix marking an automatic or timeout-triggered approval. The
 * system parameter service is closed in finally even if reading fails. The Write*Log methods build
 * a WfLog tied to the message's process instance, activity instance and assignment ids, then pass
 * it to ServiceProvider.LogService. They differ in module, description layout and the mail resend
 * fields.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Providers;
using System;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.Workflow.Extends.Common
{
    public class ParamterHelper
    {
        /// <summary>
        /// 获取审批时自动（人工审批）的内容
        /// </summary>
        public static String GetAutoApprovalContent(Context ctx)
        {
            // The service is obtained before the try so that finally only closes a service that
            // was actually created.
            ISystemParameterService sps = ServiceFactory.GetService<ISystemParameterService>(ctx);
            try
            {
                //是否忽略自动审批的描述，默认为false
                bool FIgnoreAutoExecuteContent
                  = ObjectUtils.Object2Bool(sps.GetParamter(ctx,
                                                      0,
                                                      0,
                                                      "WF_SystemParameter",
                                                      "FIgnoreAutoExecuteContent",
                                                      0), false);
                //说明：该值默认为0，即默认自动审批。

                return FIgnoreAutoExecuteContent
                       ? String.Empty
                       : ResManager.LoadKDString("（自动审批）", "00215568000005377", SubSystemType.BOS);
            }
            finally
            {
                ServiceFactory.CloseService(sps);
            }
        }

        /// <summary>
        /// 获取审批时自动（超时自动审批）的内容
        /// </summary>
        public static String GetTimeoutAutoApprovalContent(Context ctx)
        {
            // Same flag as GetAutoApprovalContent, so one setting suppresses both the automatic
            // and the timeout suffix; only the resource string differs.
            ISystemParameterService sps = ServiceFactory.GetService<ISystemParameterService>(ctx);
            try
            {
                //是否忽略自动审批的描述，默认为false
                bool FIgnoreAutoExecuteContent
                  = ObjectUtils.Object2Bool(sps.GetParamter(ctx,
                                                      0,
                                                      0,
                                                      "WF_SystemParameter",
                                                      "FIgnoreAutoExecuteContent",
                                                      0), false);
                //说明：该值默认为0，即默认自动审批。

                return FIgnoreAutoExecuteContent
                       ? String.Empty
                       : ResManager.LoadKDString("（超时自动审批）", "00215568000010271", SubSystemType.BOS);
            }
            finally
            {
                ServiceFactory.CloseService(sps);
            }
        }

        internal static void WriteApprovalLog(Context ctx, LogType logType, Message msg, String info)
        {
            StringBuilder sbLog = new StringBuilder();
            // The description is the info text followed by ";" and a line break.
            sbLog.AppendFormat("{0};", info).AppendLine();
            WfLog log = new WfLog(new DynamicObject(WfLog.WfLogItemType))
            {
                LogType = logType,
                Module = WorkflowModule.Approval,
                ProcInstId = msg.ProcinstId,
                ActInstId = msg.ActInstId,
                Description = sbLog.ToString(),
                AssignId = msg.AssignId,
                AppendProcInfo = true,
            };
            // The approval writer passes false as the last argument, while the message and mail
            // writers pass true.
            ServiceProvider.LogService.WriteLog(ctx, log, false);
        }

        internal static void WriteMessageLog(Context ctx, Message msg, LogType logType, String info)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendFormat("{0};", info).AppendLine();
            // A second line adds the message id and its module, e.g.
            // "MessageId：M1;WorkflowModule:Approval;".
            sbLog.AppendFormat("MessageId：{0};WorkflowModule:{1};", msg.MessageId, msg.Module).AppendLine();

            WfLog log = new WfLog(new DynamicObject(WfLog.WfLogItemType))
            {
                LogType = logType,
                Module = WorkflowModule.Message,
                ProcInstId = msg.ProcinstId,
                ActInstId = msg.ActInstId,
                Description = sbLog.ToString(),
                AssignId = msg.AssignId,
                AppendProcInfo = true,
            };
            ServiceProvider.LogService.WriteLog(ctx, log, true);
        }

        internal static void WriteEmailLogError(Context ctx, Message msg, String info, String srcInfo)
        {
            StringBuilder sbLog = new StringBuilder();
            // A non-blank WriteWfLogType is put first, wrapped in full-width parentheses.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg.WriteWfLogType))
            {
                sbLog.Append($"（{msg.WriteWfLogType}）");
            }

            // The failure text and info share one line, and srcInfo follows on its own line.
            sbLog.Append(ResManager.LoadKDString("发送邮件失败！", "00215568030035695", SubSystemType.BOS));
            sbLog.AppendLine(info);
            sbLog.AppendLine(srcInfo);
            WfLog log = new WfLog(new DynamicObject(WfLog.WfLogItemType))
            {
                LogType = LogType.Error,
                Module = WorkflowModule.Mail,
                ProcInstId = msg.ProcinstId,
                ActInstId = msg.ActInstId,
                Description = sbLog.ToString(),
                AssignId = msg.AssignId,
                AppendProcInfo = true,
                EmailResend = 1.ToString(),
                ResendEmailInfo = srcInfo
            };
            ServiceProvider.LogService.WriteLog(ctx, log, true);
        }

        internal static void WriteEmailLog(Context ctx, Message msg, LogType logType, String description, String srcInfo = "")
        {
            // Only LogType.Error yields "1"; every other log type yields "0", so only failures
            // carry the resend flag.
            string emailResend = ((logType == LogType.Error) ? '1' : '0').ToString();
            WfLog log = new WfLog(new DynamicObject(WfLog.WfLogItemType))
            {
                LogType = logType,
                Module = WorkflowModule.Mail,
                ProcInstId = msg.ProcinstId,
                ActInstId = msg.ActInstId,
                Description = description,
                AssignId = msg.AssignId,
                AppendProcInfo = true,
                EmailResend = emailResend,
                ResendEmailInfo = srcInfo,
            };

            ServiceProvider.LogService.WriteLog(ctx, log, true);
        }

        internal static void WriteWfLog(Context ctx, string msg, Tuple<string, string, string> procInfo, WorkflowModule wfModule, LogType logType)
        {
            // Unlike the other writers, this one uses the parameterless WfLog constructor and
            // leaves AppendProcInfo unset. Ids come from procInfo: Item1 is the process instance,
            // Item2 the activity instance and Item3 the assignment. procInfo must not be null.
            WfLog wflog = new WfLog()
            {
                LogType = logType,
                Module = wfModule,
                Description = msg,
                ProcInstId = procInfo.Item1,
                ActInstId = procInfo.Item2,
                AssignId = procInfo.Item3
            };  
            ServiceProvider.LogService.WriteLog(ctx, wflog, true);
        }
    }
}
