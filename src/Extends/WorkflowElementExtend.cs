/*
 * Extension helpers for workflow arguments, validation results and delayed wakeup. The argument
 * helpers read and write an Argument's Expression as one of three kinds (constant, variable
 * reference or script); each getter returns null or the type default when no expression is set and
 * throws if the expression is another kind. Validation errors become an OperateResultCollection
 * whose names depend on the error's position. WakeupAsync runs on a background worker: it polls
 * until the activity instance exists, waits out a recovery in progress, writes a queued message
 * record through AddMqStoreList and then asks the workflow service to resume the process.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Schedules;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS.Workflow.Elements;

namespace Kingdee.BOS.Workflow.Extends
{
    public static class WorkflowElementExtend
    {		
        /// <summary>
        /// Returns default(T) when no expression is set, which matches SetConstValue storing a
        /// default value as a null expression. The stored constant is converted to T through
        /// TypeHelper.
        /// </summary>
        public static T GetConstValue<T>(this Argument arg)
        {
            if (arg.Expression == null)
                return default(T);

            ConstExpression expr = arg.Expression as ConstExpression;

            if (expr == null)
                throw new ArgumentException("Only ConstExpression can use this extend method");

            object constValue = expr.ConstStorage.GetValue();
            return TypeHelper.Convert<T>(constValue);
        }

        public static T GetConstValue<T>(InArgument<T> arg)
        {
            // The cast selects the Argument overload; without it the call would bind to this same
            // method and recurse.
            return GetConstValue<T>((Argument)arg);
        }

        public static void SetConstValue<T>(this Argument arg, T constValue)
        {
            // A value equal to default(T) clears the expression instead of storing it, so for an
            // int argument 0 and null both leave Expression null and read back as 0.
            if (constValue != null && !constValue.Equals(default(T)))
                arg.Expression = new ConstExpression(constValue);
            else
                arg.Expression = null;
        }

        /// <summary>
        /// Without varList a new detached view is built from the expression's name and scope. With
        /// varList the name is matched case-insensitively and the scope exactly, and null is
        /// returned when nothing matches.
        /// </summary>
        public static VariableView GetVariable(this Argument arg, IEnumerable<VariableView> varList = null)
        {
            if (arg.Expression == null)
                return null;

            VariableExpression expr = arg.Expression as VariableExpression;

            if (expr == null)
                throw new ArgumentException("Only VariableExpression can use this extend method");

            return varList == null ? new VariableView() { VarName = expr.VariableName, Scope = expr.Scope } :
                varList.FirstOrDefault(v => v.VarName.Equals(expr.VariableName, StringComparison.OrdinalIgnoreCase) && v.Scope == expr.Scope);
        }

        public static void SetVariable(this Argument arg, VariableView var)
        {
            if (var != null)
                arg.Expression = new VariableExpression(var.Scope, var.VarName);
            else
                arg.Expression = null;
        }

        public static string GetScript(this Argument arg)
        {
            if (arg.Expression == null)
                return null;

            ScriptExpression expr = arg.Expression as ScriptExpression;

            if (expr == null)
                throw new ArgumentException("Only ScriptExpression can use this extend method");

            // Returns the expression's CompiledExpression property, not a value computed from the
            // script.
            return expr.CompiledExpression;
        }

        public static void SetScript(this Argument arg, string script)
        {
            if (script != null)
                arg.Expression = new ScriptExpression(script);
            else
                arg.Expression = null;
        }

        /// <summary>
        /// Returns null when the stream has no error list, and an empty collection when the list is
        /// empty. Every item is marked as failed.
        /// </summary>
        public static OperateResultCollection GetOperateResult(this ValidationStream stream)
        {
            if (stream.Errors == null)
                return null;
            OperateResultCollection result = new OperateResultCollection();
            foreach (var validationError in stream.Errors)
            {
                var item = new OperateResult() { Message = validationError.Message };
                item.SuccessStatus = false;
                // Only streams that include sub-elements get position-based names; a position
                // outside the four cases leaves Name unset.
                if (stream.IncludeSubElements)
                {
                    switch (validationError.Position)
                    {
                        case ErrorPosition.Map:
                            item.Name = ResManager.LoadKDString("流程错误", "002534030017134", SubSystemType.MD);
                            break;
                        case ErrorPosition.Activity:
                            item.Name = string.Format(ResManager.LoadKDString("节点【{0}(ID={1})】", "002529000008600", SubSystemType.SCP), validationError.ActivityName,
                                validationError.ActivityId);
                            break;
                        case ErrorPosition.Event:
                            item.Name = string.Format(ResManager.LoadKDString("节点【{0}(ID={1})】,动作【{2}】", "002529000008601", SubSystemType.SCP),
                                 validationError.ActivityName, validationError.ActivityId, validationError.ActionEventName);
                            break;
                        case ErrorPosition.Line:
                            item.Name = string.Format(ResManager.LoadKDString("连线【{0}(ID={1})】", "002529000008602", SubSystemType.SCP),
                                 validationError.LineName, validationError.LineId);
                            break;
                    }
                }
                else
                {
                    // Without sub-elements the error's Key is used as the name.
                    item.Name = validationError.Key;
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Everything runs in a task queued on MainWorker, so the caller returns at once; the
        /// completion callback passed at the end does nothing.
        /// </summary>
        internal static void WakeupAsync(this ActionEventContext ctx)
        {
            MainWorker.QuequeTask(ctx.BOSContext, delegate
            {
                IBOSWorkflowService iBOSWorkflowService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IBOSWorkflowService>(ctx.BOSContext);

                // 检查开高度节点是否已经挂起，如果没有则等待
                int sleepTime = 200;
                bool isSuccess = false;
                int totalSleepTime = 0;
                // Each wait doubles, capped at 5000 ms: 200, 400, 800, 1600, 3200, then 5000. The
                // total passes 180000 ms on the 40th pass, so the time guard ends the loop before
                // its 100 passes run out.
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(sleepTime);
                    totalSleepTime += sleepTime;

                    // 保护，3分钟过后退出
                    if (totalSleepTime > 180000)
                    {
                        break;
                    }

                    isSuccess = iBOSWorkflowService.CheckActInstExists(ctx.BOSContext, ctx.ActivityInstanceId);
                    if (isSuccess)
                    {
                        break;
                    }

                    sleepTime = Math.Min(sleepTime * 2, 5000);
                }

                // A timeout is only logged; the wakeup still goes ahead below.
                if (!isSuccess)
                {
                    LoggerWithContext.Info(ctx.BOSContext, "Workflow", "流程唤醒超时：" + ctx.ActivityInstanceId);
                }

                // 恢复流程时不能唤醒成功
                bool isRecover = (ctx.ProcessInstance != null)
                    && ObjectUtils.Object2String(ctx.ProcessInstance.GetCustomerVariable("EngineAction")) == "Recover"
                    && ObjectUtils.Object2String(ctx.ProcessInstance.GetCustomerVariable("EngineActionStartActInstId")) == ctx.ActivityInstanceId;

                // Only applies when this activity instance started a recovery of the process and
                // the in-memory result is still Undertaking.
                if (isRecover && ctx.ProcessInstance.Result == MapResult.Undertaking)
                {
                    // 检查流程状态已经改变
                    string procInstStatus = "";
                    sleepTime = 200;
                    totalSleepTime = 0;
                    int maxSleepTime = 60000;
                    // Same doubling waits as above; the total passes maxSleepTime on the 16th
                    // pass, at 61200 ms.
                    for (int i = 0; i < 100; i++)
                    {
                        Thread.Sleep(sleepTime);
                        totalSleepTime += sleepTime;

                        // 保护，1分钟过后退出
                        if (totalSleepTime > maxSleepTime)
                        {
                            break;
                        }

                        procInstStatus = iBOSWorkflowService.GetProcInstStatus(ctx.BOSContext, ctx.ProcessInstance.MapInstanceId);
                        // The status is compared as text against the numeric value of Undertaking,
                        // so any other status string ends the wait.
                        if (procInstStatus != ((int)MapResult.Undertaking).ToString())
                        {
                            break;
                        }

                        sleepTime = Math.Min(sleepTime * 2, 5000);
                    }

                    if (procInstStatus == ((int)MapResult.Undertaking).ToString())
                    {
                        // 还是承办中的状态，说明恢复流程写数据库失败了
                        Logger.Error("Workflow", "流程恢复超时，流程实例内码：" + ctx.ProcessInstance.MapInstanceId + ",节点实例内码：" + ctx.ActivityInstanceId);
                    }
                }

                //消息内容
                Bookmark bookmark = new Bookmark();
                bookmark.ActivityInstanceId = ctx.ActivityInstanceId;
                // The bookmark carries only the activity instance id plus this flag, and the same
                // object is serialized into the message and passed to WakeUpProcInst.
                bookmark.SetCustomerVariables(new Dictionary<string, string>() { { "KEYValidateMq", "true" } });
                try
                {
                    //入库MQ
                    List<DynamicObject> storeList = new List<DynamicObject>();
                    // The service type is resolved by name at run time; the message payload is the
                    // bookmark as JSON.
                    var msg = new AsyncMessage()
                    {
                        Context = ctx.BOSContext,
                        ServiceType = Type.GetType("Kingdee.BOS.Workflow.App.Core.BackJob.WakeUpBackJobService, Kingdee.BOS.Workflow.App.Core").AssemblyQualifiedName,
                        NewDataInfo = KDJsonConverterHelper.Serialize(bookmark),
                    };
                    ITimeService timeService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ITimeService>(ctx.BOSContext);
                    // The record's creation time comes from the time service, not from the local
                    // clock.
                    DateTime executedTime = timeService.GetSystemDateTime(ctx.BOSContext);
                    AddMqStoreList(ctx.BOSContext, executedTime, storeList, ctx.ActivityInstanceId, msg);
                    ISaveService saveService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISaveService>(ctx.BOSContext);
                    saveService.Save(ctx.BOSContext, storeList.ToArray());

                }
                catch (Exception ex)
                {
                    // A failure while building or saving the message record is logged as info, and
                    // the direct wakeup after the try block still runs.
                    LoggerWithContext.Info(ctx.BOSContext, "Workflow", "流程唤醒失败：" + ctx.ActivityInstanceId + " " + ex.Message);
                }

                //执行
                iBOSWorkflowService.WakeUpProcInst(ctx.BOSContext, bookmark);
            }, (Action<AsynResult>)delegate (AsynResult asynResult)
            {

            });
        }

        /// <summary>
        /// Appends one record to the caller's list; nothing is saved here, so the caller must pass
        /// the list to a save service.
        /// </summary>
        internal static void AddMqStoreList(Context ctx, DateTime executedTime, List<DynamicObject> storeList, string actInstId, AsyncMessage msg)
        {
            var store = new MapStateMqStore();
            // The whole AsyncMessage, context included, is serialized into the record's data
            // field.
            store.MsgData = SerializatonUtil.Serialize(msg);
            store.SendUserId = ctx.UserId;
            store.CREATEDATE = executedTime;
            store.ActInstId = actInstId;
            // New records always start in the Waitting status.
            store.Status = MapStateMqStatus.Waitting;
            storeList.Add(store.DataEntity);
        }
    }
    
}
