// Stand-in for the workflow engine's message step (host): the sender and message kinds, the
// interface by which the engine asks an action whether it sends a kind of message, the variable
// e-mail and phone members, MapStateContextExtensions (an action's context taken from the
// activity's state context), IWorkflowDataService (the originator of an instance) and
// ProcessLoader (BeginInit/EndInit after a process is loaded). Not the product's code; only what
// src/ calls.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Kernel.Enum;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.Kernel.Enum
{
    /// <summary>Who a message step sends as.</summary>
    public enum MessageSenderType { System = 0, PreOwner = 1, ProcInstOriginator = 2 }

    /// <summary>The kinds of message an activity sends: on completion, on an exception, on cancel.</summary>
    public enum ActionMessageType { Null = 0, Complete = 1, Exception = 2, Cancel = 3 }
}

namespace Kingdee.BOS.Workflow.Elements
{
    /// <summary>An action that sends messages: the engine asks it which kinds it sends.</summary>
    public interface IActionMessage
    {
        bool IsMessageType(MapStateContext ctx, ActionMessageType type);
    }
}

namespace Kingdee.BOS.Workflow.Models.Members
{
    /// <summary>E-mail addresses read from a field of the bill (Id: the field's key); they stand for no user.</summary>
    [System.Serializable]
    public class EmailVariableMember : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Enumerable.Empty<long>(); }
    }

    /// <summary>Mobile numbers read from a field of the bill (Id: the field's key); they stand for no user.</summary>
    [System.Serializable]
    public class PhoneVariableMember : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Enumerable.Empty<long>(); }
    }
}

namespace Kingdee.BOS.Workflow.Engine
{
    public static class MapStateContextExtensions
    {
        /// <summary>Takes the running action's bill, instances and session from the activity's state context.</summary>
        public static void InitializeContext(this ActionEventContext ctx, MapStateContext state)
        {
            var source = state?.ActionEventContext;
            ctx.MapStateContext = state;
            if (source == null) return;
            ctx.BOSContext = source.BOSContext;
            ctx.BOSBill = source.BOSBill;
            ctx.BusinessInfo = source.BusinessInfo;
            ctx.ProcessInstance = source.ProcessInstance;
            ctx.ActivityInstance = source.ActivityInstance;
            ctx.Process = source.Process;
            ctx.Activity = source.Activity;
            ctx.ActivitySession = source.ActivitySession;
        }
    }
}

namespace Kingdee.BOS.Workflow.Contracts.Repositories
{
    public interface IWorkflowDataService
    {
        long GetOriginatorId(Context ctx, string procInstId);
    }
}

namespace Host
{
    using Kingdee.BOS;
    using Kingdee.BOS.Workflow.Contracts.Repositories;

    /// <summary>The host's services for the message step.</summary>
    public static class MessageStep
    {
        internal static void Register()
        {
            Kingdee.BOS.Contracts.ServiceFactory.Register<IWorkflowDataService>(new WorkflowDataService());
        }
    }

    /// <summary>What the host does with a process definition it has loaded.</summary>
    public static class ProcessLoader
    {
        /// <summary>Each action that implements ISupportInitialize gets BeginInit and EndInit, as after loading.</summary>
        public static T Loaded<T>(T process) where T : Kingdee.BOS.Workflow.Elements.Process
        {
            foreach (var action in process.Activities.SelectMany(a => a.ActionEvents).OfType<System.ComponentModel.ISupportInitialize>())
            {
                action.BeginInit();
                action.EndInit();
            }
            return process;
        }
    }

    internal class WorkflowDataService : IWorkflowDataService
    {
        public long GetOriginatorId(Context ctx, string procInstId)
        {
            return WorkflowEngine.GetInstance(procInstId)?.OriginatorId ?? 0;
        }
    }
}
