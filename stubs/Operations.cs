// Stand-in for the platform (host): bill operations run by the workflow (invoke operation, abort,
// retry after an error), save and draft with ids and numbers, submit and set-status, workflow
// templates and process instances, permissions, posts and base-data settings. Not the product's
// code; only what src/ calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Template;
using Kingdee.BOS.Workflow.Runtime;
using ServiceFactory = Kingdee.BOS.Contracts.ServiceFactory;

namespace Kingdee.BOS.Contracts.Workflow
{
    /// <summary>The engine's own operation numbers: abort the process instance (and un-audit the bill).</summary>
    public static class WFOperationNumber
    {
        public const string WFAbortProcInst = "WFAbortProcInst";
        public const string WFAbortProcInstWithUnAudit = "WFAbortProcInstWithUnAudit";
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public enum EnumPkFieldType { STRING, INT, LONG }
}

namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        /// <summary>How a kind of base data is shared between organisations.</summary>
        public enum Enu_BaseDataPolicyType { Global = 1 }
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    using Kingdee.BOS.Core.DynamicForm;

    /// <summary>An operation's result that asks the user something.</summary>
    public interface IInteractionResult
    {
        InteractionContext InteractionContext { get; set; }
    }

    public abstract class AbstractInteractionResult : OperationResult, IInteractionResult
    {
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public static partial class OperateOptionUtils
    {
        public static void SetIgnoreWarning(OperateOption option, bool value) { option.SetVariableValue("IgnoreWarning", value); }
        public static void SetNotShowConfirmInfo(OperateOption option, bool value) { option.SetVariableValue("NotShowConfirmInfo", value); }
    }

    public static class OperateOptionExt
    {
        public static void SetIgnoreInteractionFlag(this OperateOption option, bool value) { option.SetVariableValue("IgnoreInteraction", value); }

        /// <summary>The named value as T; the value given stays when there is none.</summary>
        public static bool TryGetVariableValue<T>(this OperateOption option, string name, ref T value)
        {
            T found;
            if (!option.TryGetVariableValue(name, out found)) return false;
            value = found;
            return true;
        }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class Role
    {
        public long Id { get; set; }
    }

    public class RoleUser
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The bill a function permission is asked for.</summary>
    public class BusinessObject
    {
        public string Id { get; set; }
        public string pkId { get; set; }
        public string SubSystemId { get; set; }
        public int PermissionControl { get; set; }
    }

    public class PermissionAuthResult
    {
        public bool Passed { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Runtime
{
    public enum PermissionResultType { None, Submit, SubmitWithAudit }

    public class PermissionResult
    {
        public PermissionResultType ResultType { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.EnumStatus
{
    /// <summary>What the template lookup found for a bill.</summary>
    public enum TemplateResultType { NoProcess, NoSubmitPermissions, NoVersions, ExistsMultiInstance, SubmitUseTemplate, SubmitDirect }
}

namespace Kingdee.BOS.Workflow.Models.Template
{
    public class FindPrcResult
    {
        public string KeyValue { get; set; }
        public TemplateResultType Result { get; set; }
        /// <summary>The templates that match the bill.</summary>
        public List<string> ProcessIdList { get; set; } = new List<string>();
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    /// <summary>A query of some fields of the bills with the given keys.</summary>
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<string> PkValues { get; set; }
        public List<string> FieldKeys { get; set; }
    }

    public static class QueryUtil
    {
        public static QueryBuilderParemeter BuilderQueryParam(string pkFieldName, List<string> pkValues, List<string> fieldKeys)
        {
            return new QueryBuilderParemeter { PkValues = pkValues, FieldKeys = fieldKeys };
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IPermissionService
    {
        PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId);
        List<RoleUser> GetUserInRole(Context ctx, Role role);
    }

    public interface ISubmitService
    {
        IOperationResult Submit(Context ctx, BusinessInfo businessInfo, object[] pkValues, string operationNumber, OperateOption option);
    }

    public interface ISetStatusService
    {
        IOperationResult SetBillStatus(Context ctx, BusinessInfo businessInfo, List<KeyValuePair<object, object>> pkEntryIds, List<object> statusList, string operationNumber, OperateOption option);
    }

    public interface IDraftService
    {
        IOperationResult Draft(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, string operationNumber);
    }

    public interface IBaseDataService
    {
        string GetBaseDataPolicyType(Context ctx, string formId);
    }

    public interface IQueryService
    {
        DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, List<Kingdee.BOS.App.Data.SqlParam> sqlParams);
    }

    public partial interface ISaveService
    {
        /// <summary>Saves bills of a form: required fields checked; id, number and creator stamped.</summary>
        IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option = null);
    }

    public partial interface IMetaDataService
    {
        bool IsExistMetaObjectType(Context ctx, string formId);
    }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    public interface IProcInstService
    {
        bool CheckUnCompletePrcInstExsit(Context ctx, string formId, string keyValue);
    }

    public interface IWorkflowTemplateService
    {
        List<FindPrcResult> GetPrcListByFormID(string formId, string[] pkValues, Context ctx, OperateOption option);
    }

    public interface IWorkflowSubmitService
    {
        PermissionResult[] ValidatePermission(Context ctx, string formId, object[] pkValues, string permissionItemId);
    }

    public partial interface IBOSWorkflowService
    {
        /// <summary>Submits the bills and starts the template that the lookup found for each.</summary>
        IOperationResult ListSubmit(Context ctx, BusinessInfo businessInfo, int? postId, object[] pkValues, List<FindPrcResult> templates, OperateOption option);
    }

    public partial interface IWFInvokeOperationService
    {
        IOperationResult InvokeService(Context ctx, string operationKey, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option);
    }

    public partial interface IWorkflowParticipantService
    {
        IEnumerable<KeyValuePair<int, string>> GetUserPostListByOrg(Context ctx, long userId, long orgId);
        IEnumerable<int> GetPostsByUserId(Context ctx, long userId);
        IEnumerable<KeyValuePair<int, string>> GetFirstPost(Context ctx, long userId);
        IEnumerable<KeyValuePair<int, string>> GetFirstPost(Context ctx, long userId, long orgId);
    }
}

namespace Kingdee.BOS.Workflow.Contracts.Repositories
{
    public partial interface IAssignmentRepository
    {
        /// <summary>The latest approval of the activity instance, or null.</summary>
        ApprovalAssign GetApprovalAssignByAct(Context ctx, string procInstId, string actInstId);
    }
}

namespace Kingdee.BOS.Workflow.Engine
{
    public static partial class WorkflowEngine
    {
        /// <summary>Whether an instance still runs for a bill.</summary>
        internal static bool Runs(string formId, string keyValue)
        {
            lock (Instances) return Instances.Values.Any(p => p.FormId == formId && p.KeyValue == keyValue && p.Result == MapResult.Undertaking);
        }
    }
}

namespace Host
{
    /// <summary>An operation that failed while retry was on: the host runs it again later.</summary>
    public class FailedOperation
    {
        public Context Context { get; set; }
        public string ActivityInstanceId { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public string OperationKey { get; set; }
        public string[] PkValues { get; set; }
    }

    /// <summary>A workflow template of a form: the process it starts, and when it applies.</summary>
    public class WorkflowTemplate
    {
        public string Id { get; set; }
        public string FormId { get; set; }
        public Func<Process> Process { get; set; }
        public Func<DynamicObject, bool> Condition { get; set; }
    }

    /// <summary>The host's bill operations and their stores.</summary>
    public static class Operations
    {
        /// <summary>The permission items that the project asks for: submit a bill, audit a bill.</summary>
        public const string SubmitPermission = "dd4d4cb1f143409da5777ec417cff26b";
        public const string AuditPermission = "47afe3d45bc84016b416a1206e121d45";

        private static readonly HashSet<string> Grants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<WorkflowTemplate> Templates = new List<WorkflowTemplate>();
        public static readonly List<FailedOperation> Retries = new List<FailedOperation>();
        /// <summary>The prefix of the numbers that saving gives a form's bills (default: the form id).</summary>
        public static readonly ConcurrentDictionary<string, string> NumberPrefixes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static void Register()
        {
            var service = new OperationService();
            ServiceFactory.Register<IPermissionService>(service);
            ServiceFactory.Register<ISubmitService>(service);
            ServiceFactory.Register<ISetStatusService>(service);
            ServiceFactory.Register<IDraftService>(service);
            ServiceFactory.Register<IBaseDataService>(service);
            ServiceFactory.Register<IQueryService>(service);
            ServiceFactory.Register<IProcInstService>(service);
            ServiceFactory.Register<IWorkflowTemplateService>(service);
            ServiceFactory.Register<IWorkflowSubmitService>(service);
            ConvertRules.Register();
            ImageSystem.Register();
        }

        /// <summary>Grants a user permission items on a form.</summary>
        public static void Grant(long userId, string formId, params string[] items)
        {
            lock (Grants) foreach (var item in items) Grants.Add(userId + "|" + formId + "|" + item);
        }

        internal static bool Granted(long userId, string formId, string item)
        {
            lock (Grants) return Grants.Contains(userId + "|" + formId + "|" + item);
        }

        public static void AddTemplate(string formId, string id, Func<Process> process, Func<DynamicObject, bool> condition = null)
        {
            lock (Templates) Templates.Add(new WorkflowTemplate { Id = id, FormId = formId, Process = process, Condition = condition });
        }

        /// <summary>
        /// Runs an operation for the workflow. An abort ends the instances named in ProcInstIds
        /// (un-auditing their bills first for the un-audit variant). Other operations change the
        /// bills' status; when one fails while retry is on (WF_ErrorRetryEnabled), the host keeps
        /// it for a later run and answers WF_ErrorRetry.
        /// </summary>
        internal static IOperationResult Invoke(Context ctx, string operationKey, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option)
        {
            bool withUnAudit = StringUtils.EqualsIgnoreCase(operationKey, Kingdee.BOS.Contracts.Workflow.WFOperationNumber.WFAbortProcInstWithUnAudit) || StringUtils.EqualsIgnoreCase(operationKey, "AbortWithUnAuditProcInst");
            if (withUnAudit || StringUtils.EqualsIgnoreCase(operationKey, Kingdee.BOS.Contracts.Workflow.WFOperationNumber.WFAbortProcInst) || StringUtils.EqualsIgnoreCase(operationKey, "AbortProcInst"))
                return Abort(ctx, option.GetVariableValue("ProcInstIds") as string[] ?? new string[0], withUnAudit);

            var result = Platform.DoOperation(ctx, businessInfo, operationKey, dataEntities ?? new DynamicObject[0]);
            object enabled = option.GetVariableValue("WF_ErrorRetryEnabled");
            if (!result.IsSuccess && !result.SuccessDataEnity.Any() && ObjectUtils.Object2Bool(enabled))
            {
                option.SetVariableValue("WF_ErrorRetry", true);
                var actionCtx = option.GetVariableValue("WF_ActionEventContext") as ActionEventContext;
                lock (Retries)
                    Retries.Add(new FailedOperation
                    {
                        Context = ctx,
                        ActivityInstanceId = actionCtx?.ActivityInstanceId,
                        BusinessInfo = businessInfo,
                        OperationKey = operationKey,
                        PkValues = (dataEntities ?? new DynamicObject[0]).Select(d => ObjectUtils.Object2String(d["Id"])).ToArray(),
                    });
            }
            return result;
        }

        private static IOperationResult Abort(Context ctx, string[] procInstIds, bool withUnAudit)
        {
            var result = new OperationResult();
            foreach (var instance in procInstIds.Select(WorkflowEngine.GetInstance).Where(i => i != null))
            {
                FormMetadata meta;
                if (withUnAudit && Platform.Forms.TryGetValue(instance.FormId ?? "", out meta))
                {
                    var bill = Platform.LoadBill(instance.FormId, instance.KeyValue);
                    var statusField = meta.BusinessInfo.GetBillStatusField();
                    var audited = meta.BusinessInfo.GetForm().FormOperations.FirstOrDefault(o => StringUtils.EqualsIgnoreCase(o.Operation, "UnAudit"))?.FromStatus ?? new string[0];
                    if (bill != null && statusField != null && audited.Contains(ObjectUtils.Object2String(statusField.DynamicProperty.GetValue(bill))))
                        result.OperateResult.AddRange(Platform.DoOperation(ctx, meta.BusinessInfo, "UnAudit", new[] { bill }).OperateResult);
                }
                instance.Result = MapResult.Aborted;
                result.OperateResult.Add(new OperateResult { Name = "AbortProcInst", PKValue = instance.KeyValue, Message = "流程实例" + instance.MapInstanceId + "已终止", SuccessStatus = true });
            }
            return result;
        }

        /// <summary>Runs the kept failed operations again; an activity whose operation now succeeds is woken.</summary>
        public static int RetryFailed()
        {
            List<FailedOperation> retries;
            lock (Retries) { retries = Retries.ToList(); Retries.Clear(); }
            int woken = 0;
            foreach (var retry in retries)
            {
                var bills = retry.PkValues.Select(pk => Platform.LoadBill(retry.BusinessInfo.GetForm().Id, pk)).Where(b => b != null).ToArray();
                var result = Platform.DoOperation(retry.Context, retry.BusinessInfo, retry.OperationKey, bills);
                if (!result.IsSuccess) { lock (Retries) Retries.Add(retry); continue; }
                if (WorkflowEngine.Wakeup(retry.ActivityInstanceId)) woken++;
            }
            return woken;
        }

        /// <summary>Gives a bill its id, number (prefix and sequence) and creator where they are empty, and stores it.</summary>
        internal static void Store(Context ctx, BusinessInfo info, DynamicObject bill)
        {
            var noField = info.GetBillNoField();
            if (noField != null && ObjectUtils.IsNullOrEmpty(noField.DynamicProperty.GetValue(bill)))
            {
                string prefix;
                if (!NumberPrefixes.TryGetValue(info.GetForm().Id, out prefix)) prefix = info.GetForm().Id;
                noField.DynamicProperty.SetValue(bill, prefix + Platform.NextSequence());
            }
            var creator = info.GetField("FCreatorId");
            if (creator != null && ObjectUtils.IsNullOrEmpty(creator.DynamicProperty.GetValue(bill)))
                creator.DynamicProperty.SetValue(bill, ctx.UserId);
            Normalise(bill);
            Platform.SaveBill(bill);
        }

        /// <summary>The database keeps an enumeration as its number.</summary>
        private static void Normalise(DynamicObject obj)
        {
            foreach (var p in obj.DynamicObjectType.Properties)
            {
                object value = obj[p.Name];
                if (value is Enum) obj[p.Name] = Convert.ToInt32(value);
                else if (value is DynamicObjectCollection rows) foreach (var row in rows) Normalise(row);
            }
        }

        /// <summary>The required head fields of the bill that are empty, as errors.</summary>
        internal static List<ValidationErrorInfo> CheckMustInput(BusinessInfo info, DynamicObject bill)
        {
            return info.GetFields().Where(f => f.MustInput && f.Entity.IsHead && ObjectUtils.IsNullOrEmptyOrWhiteSpace(f.DynamicProperty.GetValue(bill)))
                .Select(f => new ValidationErrorInfo("字段“" + f.Name + "”是必录项", f.Key)).ToList();
        }

        /// <summary>The template of the form that applies to the bill: the matching ones.</summary>
        internal static List<WorkflowTemplate> Matching(string formId, DynamicObject bill)
        {
            lock (Templates) return Templates.Where(t => t.FormId == formId && (t.Condition == null || (bill != null && t.Condition(bill)))).ToList();
        }

        internal static DynamicObject[] Load(BusinessInfo info, IEnumerable<object> pkValues)
        {
            return pkValues.Select(pk => Platform.LoadBill(info.GetForm().Id, ObjectUtils.Object2String(pk))).Where(b => b != null).ToArray();
        }

        /// <summary>Submits the bills; each submitted bill starts the template given for it, if any.</summary>
        internal static IOperationResult Submit(Context ctx, BusinessInfo info, object[] pkValues, Func<DynamicObject, WorkflowTemplate> template)
        {
            var result = Platform.DoOperation(ctx, info, "Submit", Load(info, pkValues));
            foreach (var bill in result.SuccessDataEnity)
            {
                var t = template(bill);
                if (t != null) WorkflowEngine.Start(ctx, t.Process(), info.GetForm().Id, ObjectUtils.Object2String(bill["Id"]));
            }
            return result;
        }
    }

    internal class OperationService : IPermissionService, ISubmitService, ISetStatusService, IDraftService, IBaseDataService, IQueryService,
        IProcInstService, IWorkflowTemplateService, IWorkflowSubmitService
    {
        public PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            return new PermissionAuthResult { Passed = Operations.Granted(ctx.UserId, businessObject.Id, permissionItemId) };
        }

        public List<RoleUser> GetUserInRole(Context ctx, Role role)
        {
            return Platform.Users.Values.Where(u => u.RoleIds.Contains(role.Id) && !u.Forbidden).OrderBy(u => u.Id)
                .Select(u => new RoleUser { Id = u.Id, Name = u.Name }).ToList();
        }

        /// <summary>Submits the bills; one whose form has a single matching template starts it.</summary>
        public IOperationResult Submit(Context ctx, BusinessInfo businessInfo, object[] pkValues, string operationNumber, OperateOption option)
        {
            return Operations.Submit(ctx, businessInfo, pkValues, bill =>
            {
                var matching = Operations.Matching(businessInfo.GetForm().Id, bill);
                return matching.Count == 1 ? matching[0] : null;
            });
        }

        /// <summary>Runs the named operation (e.g. Audit) on the bills as a change of status.</summary>
        public IOperationResult SetBillStatus(Context ctx, BusinessInfo businessInfo, List<KeyValuePair<object, object>> pkEntryIds, List<object> statusList, string operationNumber, OperateOption option)
        {
            return Platform.DoOperation(ctx, businessInfo, operationNumber, Operations.Load(businessInfo, pkEntryIds.Select(p => p.Key)));
        }

        /// <summary>Stores the bills as drafts (status Z), without the checks of saving.</summary>
        public IOperationResult Draft(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, string operationNumber)
        {
            var result = new OperationResult();
            var statusField = businessInfo.GetBillStatusField();
            foreach (var bill in dataEntities)
            {
                if (statusField != null) statusField.DynamicProperty.SetValue(bill, "Z");
                Operations.Store(ctx, businessInfo, bill);
                string number = ObjectUtils.Object2String(businessInfo.GetBillNoField()?.DynamicProperty.GetValue(bill));
                result.OperateResult.Add(new OperateResult { Name = "Draft", PKValue = bill["Id"], Number = number, Message = "单据" + number + "已暂存", SuccessStatus = true });
            }
            result.SuccessDataEnity = dataEntities.ToList();
            return result;
        }

        public string GetBaseDataPolicyType(Context ctx, string formId)
        {
            object value;
            return Platform.Parameters.TryGetValue("BaseDataPolicyType." + formId, out value) ? ObjectUtils.Object2String(value) : BOSEnums.Enu_BaseDataPolicyType.Global.ToString("D");
        }

        /// <summary>One row per bill with the asked fields (a base-data value gives its Id).</summary>
        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, List<Kingdee.BOS.App.Data.SqlParam> sqlParams)
        {
            var rowType = DynamicObjectType.Open(parameter.FormId);
            var rows = new DynamicObjectCollection(rowType);
            var info = Platform.Forms[parameter.FormId].BusinessInfo;
            foreach (var bill in Operations.Load(info, parameter.PkValues))
            {
                var row = new DynamicObject(rowType);
                foreach (var key in parameter.FieldKeys)
                {
                    object value = info.GetField(key)?.DynamicProperty.GetValue(bill);
                    row[key] = value is DynamicObject record ? record["Id"] : value;
                }
                rows.Add(row);
            }
            return rows;
        }

        public bool CheckUnCompletePrcInstExsit(Context ctx, string formId, string keyValue)
        {
            return WorkflowEngine.Runs(formId, keyValue);
        }

        /// <summary>
        /// A form without templates is submitted directly. Else the templates whose condition
        /// holds for the bill: none, one (of the only template: use it), or several to choose from.
        /// </summary>
        public List<FindPrcResult> GetPrcListByFormID(string formId, string[] pkValues, Context ctx, OperateOption option)
        {
            var results = new List<FindPrcResult>();
            var info = Platform.Forms[formId].BusinessInfo;
            bool checkPermission = ObjectUtils.Object2Bool(option?.GetVariableValue("AutoSubmitValidatePermission"));
            foreach (var pk in pkValues)
            {
                var result = new FindPrcResult { KeyValue = pk };
                var bill = Platform.LoadBill(formId, pk);
                bool any;
                lock (Operations.Templates) any = Operations.Templates.Any(t => t.FormId == formId);
                var matching = Operations.Matching(formId, bill);
                if (!any) result.Result = TemplateResultType.SubmitDirect;
                else if (checkPermission && !Operations.Granted(ctx.UserId, formId, Operations.SubmitPermission)) result.Result = TemplateResultType.NoSubmitPermissions;
                else if (matching.Count == 0) result.Result = TemplateResultType.NoProcess;
                else
                {
                    bool single;
                    lock (Operations.Templates) single = Operations.Templates.Count(t => t.FormId == formId) == 1;
                    result.Result = single ? TemplateResultType.SubmitUseTemplate : TemplateResultType.ExistsMultiInstance;
                    result.ProcessIdList.AddRange(matching.Select(t => t.Id));
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// The user's right to submit the bills: none without the permission item; else submit, or
        /// submit with audit for a bill that no workflow template takes (nothing else will audit it).
        /// </summary>
        public PermissionResult[] ValidatePermission(Context ctx, string formId, object[] pkValues, string permissionItemId)
        {
            bool granted = Operations.Granted(ctx.UserId, formId, permissionItemId);
            return pkValues.Select(pk => new PermissionResult
            {
                ResultType = !granted ? PermissionResultType.None
                    : Operations.Matching(formId, Platform.LoadBill(formId, ObjectUtils.Object2String(pk))).Count == 0 ? PermissionResultType.SubmitWithAudit : PermissionResultType.Submit,
            }).ToArray();
        }
    }

    internal partial class AssignmentService
    {
        public IOperationResult InvokeService(Context ctx, string operationKey, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option)
        {
            return Operations.Invoke(ctx, operationKey, businessInfo, dataEntities, option);
        }
    }

    internal partial class AssignmentRepository
    {
        public ApprovalAssign GetApprovalAssignByAct(Context ctx, string procInstId, string actInstId)
        {
            lock (Approvals.Sync)
            {
                var assign = Approvals.Assigns.LastOrDefault(a => a.ProcessInstanceId == procInstId && a.ActivityInstanceId == actInstId);
                return assign == null ? null : Approvals.Policies.LastOrDefault(p => p.AssignId == assign.AssignId);
            }
        }
    }

    internal partial class SaveService
    {
        /// <summary>Saves each bill whose required fields are filled; the others fail with their errors.</summary>
        public IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option = null)
        {
            var result = new OperationResult();
            var saved = new List<DynamicObject>();
            foreach (var bill in dataEntities)
            {
                var errors = Operations.CheckMustInput(businessInfo, bill);
                if (errors.Count > 0)
                {
                    result.IsSuccess = false;
                    result.ValidationErrors.AddRange(errors);
                    continue;
                }
                Operations.Store(ctx, businessInfo, bill);
                saved.Add(bill);
                string number = ObjectUtils.Object2String(businessInfo.GetBillNoField()?.DynamicProperty.GetValue(bill));
                result.OperateResult.Add(new OperateResult { Name = "Save", PKValue = bill["Id"], Number = number, Message = "单据" + number + "保存成功", SuccessStatus = true });
            }
            result.SuccessDataEnity = saved;
            return result;
        }
    }

    internal partial class MetaDataService
    {
        public bool IsExistMetaObjectType(Context ctx, string formId) { return formId != null && Platform.Forms.ContainsKey(formId); }
    }

    internal partial class BOSWorkflowService
    {
        public IOperationResult ListSubmit(Context ctx, BusinessInfo businessInfo, int? postId, object[] pkValues, List<FindPrcResult> templates, OperateOption option)
        {
            return Operations.Submit(ctx, businessInfo, pkValues, bill =>
            {
                string key = ObjectUtils.Object2String(bill["Id"]);
                var found = templates.FirstOrDefault(t => t.KeyValue == key) ?? templates.FirstOrDefault();
                string id = found?.ProcessIdList.FirstOrDefault();
                lock (Operations.Templates) return Operations.Templates.FirstOrDefault(t => t.FormId == businessInfo.GetForm().Id && t.Id == id);
            });
        }
    }

    internal partial class UserRepository
    {
        /// <summary>The stand-in keeps no organisation of a post: the user's posts, whatever the organisation.</summary>
        public IEnumerable<KeyValuePair<int, string>> GetUserPostListByOrg(Context ctx, long userId, long orgId) { return GetUserPostList(ctx, userId); }

        public IEnumerable<int> GetPostsByUserId(Context ctx, long userId) { return GetUserPostList(ctx, userId).Select(p => p.Key).ToList(); }

        public IEnumerable<KeyValuePair<int, string>> GetFirstPost(Context ctx, long userId) { return GetUserPostList(ctx, userId).Take(1).ToList(); }

        /// <summary>
        /// orgId is ignored here, so this gives the user's first post in any organisation; the
        /// platform's overload that takes an organisation looks only among that organisation's
        /// posts.
        /// </summary>
        public IEnumerable<KeyValuePair<int, string>> GetFirstPost(Context ctx, long userId, long orgId) { return GetFirstPost(ctx, userId); }
    }
}

// Namespaces that src/ imports and takes no type from.
namespace Kingdee.BOS.Core.Lic { internal static class OperationsNamespaceMarker { } }
namespace Kingdee.BOS.Core.Metadata.ElementExtend { internal static class OperationsNamespaceMarker { } }
namespace Kingdee.BOS.Orm.Metadata.DataEntity { internal static class OperationsNamespaceMarker { } }
