// Stand-in for the platform's services and their look-ups (host): one implementation per
// interface that src/ calls, with the members it calls, keeping state in memory wherever a later
// step reads back what an earlier one stored. Not the product's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Schedules;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.WorkflowService;

namespace Kingdee.BOS.Contracts
{
    public interface ITimeService { DateTime GetSystemDateTime(Context ctx); }

    public interface ISystemParameterService
    {
        object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId = 0);
        DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId = 0, bool isRefresh = false);
    }

    public interface IDBService
    {
        string[] GetSequenceString(int count);
        long[] GetSequenceInt64(Context ctx, string tableName, int count);
        int[] GetSequenceInt32(Context ctx, string tableName, int count);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type);
        DynamicObject LoadSingle(Context ctx, object pkValue, DynamicObjectType type);
    }

    public partial interface IMetaDataService
    {
        AbstractMetadata Load(Context ctx, string formId, bool isLoadReference);
    }

    public partial interface ISaveService
    {
        DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities);
    }

    /// <summary>The services of the platform, one implementation per interface, registered by the host.</summary>
    public class ServiceFactory
    {
        private static readonly ConcurrentDictionary<Type, object> Services = new ConcurrentDictionary<Type, object>();

        static ServiceFactory() { global::Host.Platform.RegisterServices(); }

        public static void Register<T>(T service) { Services[typeof(T)] = service; }

        public static T GetService<T>(Context ctx)
        {
            object service;
            if (Services.TryGetValue(typeof(T), out service)) return (T)service;
            throw new NotSupportedException("The host offers no " + typeof(T).Name);
        }

        /// <summary>
        /// The empty body releases nothing. The platform's CloseService releases the service that
        /// the factory handed out.
        /// </summary>
        public static void CloseService(object service) { }

        public static IViewService GetViewService(Context ctx) { return GetService<IViewService>(ctx); }

        public static IMetaDataService GetMetaDataService(Context ctx) { return GetService<IMetaDataService>(ctx); }

        public static ILogService GetLogService(Context ctx) { return GetService<ILogService>(ctx); }

        public static Kingdee.BOS.Workflow.Contracts.IMessageService GetMessageService(Context ctx) { return GetService<Kingdee.BOS.Workflow.Contracts.IMessageService>(ctx); }
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>() { return Kingdee.BOS.Contracts.ServiceFactory.GetService<T>(null); }
    }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    public partial interface IBOSWorkflowService
    {
        bool CheckActInstExists(Context ctx, string actInstId);
        string GetProcInstStatus(Context ctx, string procInstId);
        /// <summary>The status of an activity instance (MapStateResult as a number); empty when there is none.</summary>
        string GetActInstStatus(Context ctx, string actInstId);
        void WakeUpProcInst(Context ctx, Bookmark bookmark);
    }

    public interface IInvokeWorkflowService
    {
        IOperationResult InvokeServices(Context ctx, InvokeServiceModel model, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, bool isAsync);
    }

    public interface IBillService
    {
        BOSDynamicRow GetBill(Context ctx, string pkValue, string formId);
    }

    public interface IWorkflowLogService
    {
        void WriteLog(Context ctx, WfLog log, bool isAsync);
        void WriteActionEventExecuteLog(Context ctx, string actInstId, string actionEventId, string log);
    }

    public partial interface IWorkflowParticipantService
    {
        List<long> GetPostByStaff(Context ctx, List<long> staffIds);
        List<KeyValuePair<int, string>> GetUserPostList(Context ctx, long userId);
    }

    /// <summary>The workflow's services: the same registry as the platform's.</summary>
    public class ServiceFactory : Kingdee.BOS.Contracts.ServiceFactory
    {
        public static IWorkflowParticipantService GetWorkflowParticipantService(Context ctx) { return GetService<IWorkflowParticipantService>(ctx); }
        public static IShareCenterService GetShareCenterService(Context ctx) { return GetService<IShareCenterService>(ctx); }
    }
}

namespace Kingdee.BOS.Workflow
{
    /// <summary>
    /// Files that import both service-factory namespaces name ServiceFactory alone; the host serves
    /// them from this one registry.
    /// </summary>
    public class ServiceFactory : Kingdee.BOS.Workflow.Contracts.ServiceFactory { }
}

namespace Kingdee.BOS.Workflow.Models.WorkflowService
{
    /// <summary>The business services that a completion step invokes, by code.</summary>
    [Serializable]
    public class InvokeServiceModel
    {
        public List<string> ServiceList { get; set; } = new List<string>();
    }
}

namespace Kingdee.BOS.Workflow.Providers
{
    public static class ServiceProvider
    {
        public static IBillService Bill { get { return Kingdee.BOS.Contracts.ServiceFactory.GetService<IBillService>(null); } }
        public static IWorkflowLogService LogService { get { return Kingdee.BOS.Contracts.ServiceFactory.GetService<IWorkflowLogService>(null); } }
        public static IWorkflowParticipantService Participant { get { return Kingdee.BOS.Contracts.ServiceFactory.GetService<IWorkflowParticipantService>(null); } }
    }
}

namespace Kingdee.BOS.Workflow.Kernel
{
    /// <summary>Where a queued wake-up resumes: the activity instance to wake.</summary>
    [Serializable]
    public class Bookmark
    {
        public string ActivityInstanceId { get; set; }
        public Dictionary<string, string> CustomerVariables { get; set; } = new Dictionary<string, string>();
        public void SetCustomerVariables(Dictionary<string, string> variables) { CustomerVariables = variables; }
    }
}

namespace Kingdee.BOS.Core.Schedules
{
    /// <summary>A message for a background job: the job's type and its data.</summary>
    [Serializable]
    public class AsyncMessage
    {
        [Newtonsoft.Json.JsonIgnore]
        public Context Context { get; set; }
        public string ServiceType { get; set; }
        public string NewDataInfo { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.EnumStatus
{
    public enum MapStateMqStatus { Waitting = 0, Done = 1 }
}

namespace Kingdee.BOS.Workflow.Models
{
    /// <summary>A stored wake-up message of the engine's queue.</summary>
    public class MapStateMqStore : DataEntityBase
    {
        public static readonly DynamicObjectType MapStateMqStoreType = DynamicObjectType.Open("T_WF_MAPSTATEMQSTORE");
        public MapStateMqStore() : base(new DynamicObject(MapStateMqStoreType)) { }
        public string MsgData { get { return Get<string>("MsgData"); } set { Set("MsgData", value); } }
        public long SendUserId { get { return Get<long>("SendUserId"); } set { Set("SendUserId", value); } }
        public DateTime CREATEDATE { get { return Get<DateTime>("CREATEDATE"); } set { Set("CREATEDATE", value); } }
        public string ActInstId { get { return Get<string>("ActInstId"); } set { Set("ActInstId", value); } }
        public MapStateMqStatus Status { get { return Get<MapStateMqStatus>("Status"); } set { Set("Status", value); } }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    using Kingdee.BOS.Orm.DataEntity;

    /// <summary>Options of an operation: named values handed to it.</summary>
    public class OperateOption
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static OperateOption Create() { return new OperateOption(); }

        public void SetVariableValue(string name, object value) { _variables[name] = value; }

        public object GetVariableValue(string name)
        {
            object value;
            return _variables.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The named value as T; false (and default) when there is none.</summary>
        public bool TryGetVariableValue<T>(string name, out T value)
        {
            object raw;
            value = default(T);
            if (!_variables.TryGetValue(name, out raw)) return false;
            value = (T)raw;
            return true;
        }

        public OperateOption Copy()
        {
            var copy = new OperateOption();
            foreach (var pair in _variables) copy._variables[pair.Key] = pair.Value;
            return copy;
        }
    }

    public static partial class OperateOptionUtils
    {
        public static void SetWFIsAutoExecuteFlag(OperateOption option, bool value) { option.SetVariableValue("WF_IsAutoExecute", value); }
    }

    public class InteractionContext
    {
        public string SimpleMessage { get; set; }
    }

    [Serializable]
    public class OperateResult
    {
        public string Name { get; set; }
        public string Message { get; set; }
        public bool SuccessStatus { get; set; }
        public object PKValue { get; set; }
        public string Number { get; set; }
    }

    [Serializable]
    public class OperateResultCollection : List<OperateResult> { }

    public class ValidationErrorInfo
    {
        public ValidationErrorInfo(string message, string title = null) { Message = message; Title = title; }
        public string Message { get; set; }
        public string Title { get; set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; set; }
        OperateResultCollection OperateResult { get; }
        List<ValidationErrorInfo> ValidationErrors { get; set; }
        /// <summary>The bills the operation succeeded on.</summary>
        IEnumerable<DynamicObject> SuccessDataEnity { get; set; }
        InteractionContext InteractionContext { get; set; }
        /// <summary>Adds the validation errors to OperateResult as failed entries.</summary>
        void MergeValidateErrors();
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; } = true;
        public OperateResultCollection OperateResult { get; } = new OperateResultCollection();
        public List<ValidationErrorInfo> ValidationErrors { get; set; } = new List<ValidationErrorInfo>();
        public IEnumerable<DynamicObject> SuccessDataEnity { get; set; } = new List<DynamicObject>();
        public InteractionContext InteractionContext { get; set; }

        public void MergeValidateErrors()
        {
            foreach (var error in ValidationErrors ?? new List<ValidationErrorInfo>())
                OperateResult.Add(new OperateResult { Name = error.Title, Message = error.Message, SuccessStatus = false });
        }
    }
}
