// Stand-in for the platform's server side (host): the in-memory stores and the service
// implementations that the look-ups hand out. Not the product's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models.WorkflowService;
using ServiceFactory = Kingdee.BOS.Contracts.ServiceFactory;

namespace Host
{
    /// <summary>The host's stores and set-up calls, for the start (example/) and the tests.</summary>
    public static class Platform
    {
        public const string BusinessServiceFormId = "WF_BusinessService";
        /// <summary>The address of the platform's web pages, for task links.</summary>
        public static string WebUrl { get; set; } = "http://localhost/workflow/";

        private static int _registered;
        private static long _sequence = 100000;

        public static readonly ConcurrentDictionary<string, FormMetadata> Forms = new ConcurrentDictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);
        internal static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DynamicObject>> Bills = new ConcurrentDictionary<string, ConcurrentDictionary<string, DynamicObject>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly ConcurrentDictionary<string, object> Parameters = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Records saved that belong to no form (queue messages ...), by type name.</summary>
        public static readonly ConcurrentDictionary<string, List<DynamicObject>> Records = new ConcurrentDictionary<string, List<DynamicObject>>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<WfLog> WfLogs = new List<WfLog>();
        /// <summary>The posts of the organisation, by id.</summary>
        public static readonly ConcurrentDictionary<long, string> Posts = new ConcurrentDictionary<long, string>();
        /// <summary>The users of the platform, by id.</summary>
        public static readonly ConcurrentDictionary<long, HostUser> Users = new ConcurrentDictionary<long, HostUser>();
        public static readonly List<KeyValuePair<string, string>> ExecuteLogs = new List<KeyValuePair<string, string>>();

        static Platform() { RegisterServices(); }

        public static void RegisterServices()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 1) return;
            ServiceFactory.Register<ITimeService>(new TimeService());
            ServiceFactory.Register<ISystemParameterService>(new SystemParameterService());
            ServiceFactory.Register<IDBService>(new DBService());
            ServiceFactory.Register<IViewService>(new ViewService());
            ServiceFactory.Register<IMetaDataService>(new MetaDataService());
            ServiceFactory.Register<ISaveService>(new SaveService());
            ServiceFactory.Register<IBillService>(new BillService());
            ServiceFactory.Register<IWorkflowLogService>(new LogService());
            ServiceFactory.Register<IBOSWorkflowService>(new BOSWorkflowService());
            ServiceFactory.Register<IInvokeWorkflowService>(new InvokeWorkflowService());
            var users = new UserRepository();
            ServiceFactory.Register<IUserRepository>(users);
            ServiceFactory.Register<IMemberService>(users);
            ServiceFactory.Register<IWorkflowParticipantService>(users);
            ServiceFactory.Register<IAssignmentRepository>(new AssignmentRepository());
            var assignments = new AssignmentService();
            ServiceFactory.Register<IAssignmentService>(assignments);
            ServiceFactory.Register<ICalendarService>(assignments);
            ServiceFactory.Register<IWFInvokeOperationService>(assignments);
            ServiceFactory.Register<IShareCenterService>(assignments);
            Messaging.Register();
            MessageStep.Register();
            Operations.Register();

            var services = new BusinessInfo(BusinessServiceFormId, "业务服务");
            services.AddField(new Field("FServiceCode", "FServiceCode"));
            services.AddField(new Field("FName", "FName"));
            services.AddField(new Field("FOperation", "FOperation"));
            AddForm(services);
        }

        public static FormMetadata AddForm(BusinessInfo info)
        {
            var meta = new FormMetadata(info);
            Forms[info.GetForm().Id] = meta;
            return meta;
        }

        /// <summary>Stores a bill (a copy); a bill without an Id gets one.</summary>
        public static string SaveBill(DynamicObject bill)
        {
            string formId = bill.DynamicObjectType.Name;
            if (ObjectUtils.IsNullOrEmpty(bill["Id"])) bill["Id"] = NextSequence().ToString();
            string id = ObjectUtils.Object2String(bill["Id"]);
            Bills.GetOrAdd(formId, _ => new ConcurrentDictionary<string, DynamicObject>())[id] = Copy(bill, bill.DynamicObjectType);
            return id;
        }

        public static DynamicObject LoadBill(string formId, string id)
        {
            ConcurrentDictionary<string, DynamicObject> bills;
            DynamicObject bill;
            if (id == null || !Bills.TryGetValue(formId, out bills) || !bills.TryGetValue(id, out bill)) return null;
            return Copy(bill, bill.DynamicObjectType);
        }

        /// <summary>Adds a business service that a completion step can invoke: an operation on the bill.</summary>
        public static void AddBusinessService(string code, string name, string operation)
        {
            var obj = new DynamicObject(Forms[BusinessServiceFormId].BusinessInfo.GetDynamicObjectType());
            obj["Id"] = code;
            obj["FServiceCode"] = code;
            obj["FName"] = name;
            obj["FOperation"] = operation;
            SaveBill(obj);
        }

        public static HostUser AddUser(long id, string name, string email = null, string phone = null)
        {
            Database.Upsert("T_SEC_USER", "FUSERID", new Dictionary<string, object> { { "FUSERID", id }, { "FNAME", name } });
            return Users[id] = new HostUser { Id = id, Name = name, Email = email, Phone = phone };
        }

        public static void SetParameter(string formId, string key, object value) { Parameters[formId + "." + key] = value; }

        internal static long NextSequence() { return Interlocked.Increment(ref _sequence); }

        /// <summary>Runs a form operation as a change of status, with its check.</summary>
        public static IOperationResult DoOperation(Context ctx, BusinessInfo info, string operationKey, IEnumerable<DynamicObject> bills)
        {
            var result = new OperationResult();
            var operation = info.GetForm().FormOperations.FirstOrDefault(o => StringUtils.EqualsIgnoreCase(o.Operation, operationKey));
            var statusField = info.GetBillStatusField();
            foreach (var bill in bills)
            {
                var stored = LoadBill(info.GetForm().Id, ObjectUtils.Object2String(bill["Id"]));
                string billNo = info.GetBillNoField() != null ? ObjectUtils.Object2String(stored?[info.GetBillNoField().PropertyName]) : ObjectUtils.Object2String(bill["Id"]);
                string status = stored != null && statusField != null ? ObjectUtils.Object2String(statusField.DynamicProperty.GetValue(stored)) : null;
                string error = null;
                if (operation == null) error = "操作" + operationKey + "不存在";
                else if (stored == null) error = "单据" + billNo + "不存在";
                else if (statusField != null && operation.FromStatus.Length > 0 && !operation.FromStatus.Contains(status))
                    error = "单据" + billNo + "的状态" + status + "不允许" + operation.OperationName;
                if (error != null)
                {
                    result.IsSuccess = false;
                    result.ValidationErrors.Add(new ValidationErrorInfo(error));
                    continue;
                }
                if (statusField != null && operation.ToStatus != null)
                {
                    statusField.DynamicProperty.SetValue(stored, operation.ToStatus);
                    if (bill.DynamicObjectType.Properties.Contains(statusField.PropertyName)) statusField.DynamicProperty.SetValue(bill, operation.ToStatus);
                    SaveBill(stored);
                }
                result.OperateResult.Add(new OperateResult { Name = operationKey, Number = billNo, PKValue = bill["Id"], Message = operation.OperationName + "成功", SuccessStatus = true });
                result.SuccessDataEnity = result.SuccessDataEnity.Concat(new[] { stored }).ToList();
            }
            return result;
        }

        /// <summary>A copy in the given type: only the properties that the type has.</summary>
        internal static DynamicObject Copy(DynamicObject source, DynamicObjectType type)
        {
            var copy = new DynamicObject(type);
            foreach (var p in type.Properties)
            {
                if (!source.DynamicObjectType.Properties.Contains(p.Name)) continue;
                object value = source[p.Name];
                if (value is DynamicObjectCollection rows)
                {
                    var target = (DynamicObjectCollection)copy[p.Name];
                    foreach (var row in rows) target.Add(Copy(row, row.DynamicObjectType));
                }
                else copy[p.Name] = value;
            }
            return copy;
        }
    }

    /// <summary>A user of the platform with its contacts, roles and options.</summary>
    public class HostUser
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>A departed (forbidden) user receives nothing.</summary>
        public bool Forbidden { get; set; }
        public List<long> RoleIds { get; } = new List<long>();
        public List<long> PostIds { get; } = new List<long>();
        public long DeptId { get; set; }
        public long StaffId { get; set; }
        /// <summary>The user's option: a desktop alert for each new task.</summary>
        public bool WindowRemind { get; set; }
    }

    internal class TimeService : ITimeService
    {
        public DateTime GetSystemDateTime(Context ctx) { return DateTime.Now; }
    }

    internal class SystemParameterService : ISystemParameterService
    {
        public object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId)
        {
            object value;
            return Platform.Parameters.TryGetValue(formId + "." + key, out value) ? value : null;
        }

        public DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId, bool isRefresh)
        {
            var obj = new DynamicObject(DynamicObjectType.Open(formId));
            foreach (var pair in Platform.Parameters.Where(p => p.Key.StartsWith(formId + ".", StringComparison.OrdinalIgnoreCase)))
                obj[pair.Key.Substring(formId.Length + 1)] = pair.Value;
            return obj;
        }
    }

    internal class DBService : IDBService
    {
        public string[] GetSequenceString(int count)
        {
            return Enumerable.Range(0, count).Select(_ => Platform.NextSequence().ToString()).ToArray();
        }

        /// <summary>
        /// Unlike a database sequence, these numbers come from one in-memory counter shared by all
        /// three methods and SaveBill, with the table name ignored.
        /// </summary>
        public long[] GetSequenceInt64(Context ctx, string tableName, int count)
        {
            return Enumerable.Range(0, count).Select(_ => Platform.NextSequence()).ToArray();
        }

        public int[] GetSequenceInt32(Context ctx, string tableName, int count)
        {
            return Enumerable.Range(0, count).Select(_ => (int)Platform.NextSequence()).ToArray();
        }
    }

    internal class ViewService : IViewService
    {
        public DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type)
        {
            return pkValues.Select(pk => LoadSingle(ctx, pk, type)).Where(o => o != null).ToArray();
        }

        /// <summary>
        /// Unlike the platform's view service, which reads its database, this stub reads the
        /// in-memory bill store, using the type's name as the form id. It copies the stored bill
        /// into the requested type, keeping only the properties that type has, and unknown keys
        /// give null.
        /// </summary>
        public DynamicObject LoadSingle(Context ctx, object pkValue, DynamicObjectType type)
        {
            var bill = Platform.LoadBill(type.Name, ObjectUtils.Object2String(pkValue));
            return bill == null ? null : Platform.Copy(bill, type);
        }
    }

    internal partial class MetaDataService : IMetaDataService
    {
        /// <summary>
        /// Unlike the platform, which loads metadata from its database, this stub returns only
        /// forms added through AddForm. A null or unknown id gives null, and isLoadReference is
        /// ignored.
        /// </summary>
        public AbstractMetadata Load(Context ctx, string formId, bool isLoadReference)
        {
            FormMetadata meta;
            return Platform.Forms.TryGetValue(formId ?? "", out meta) ? meta : null;
        }
    }

    internal partial class SaveService : ISaveService
    {
        /// <summary>
        /// Unlike the platform's save service, which writes to its database, this stub keeps
        /// entities in memory: one whose type name is a registered form goes to the bill store as a
        /// copy, getting an Id if it had none. Any other is appended as-is to Records under its
        /// type name. The array comes back as given.
        /// </summary>
        public DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities)
        {
            foreach (var obj in dataEntities)
            {
                if (Platform.Forms.ContainsKey(obj.DynamicObjectType.Name)) Platform.SaveBill(obj);
                else
                {
                    var list = Platform.Records.GetOrAdd(obj.DynamicObjectType.Name, _ => new List<DynamicObject>());
                    lock (list) list.Add(obj);
                }
            }
            return dataEntities;
        }
    }

    internal class BillService : IBillService
    {
        public BOSDynamicRow GetBill(Context ctx, string pkValue, string formId)
        {
            FormMetadata meta;
            if (formId == null || !Platform.Forms.TryGetValue(formId, out meta)) return null;
            var bill = Platform.LoadBill(formId, pkValue);
            return bill == null ? null : new BOSDynamicRow(bill, meta.BusinessInfo.Entrys[0].Key, meta.BusinessInfo);
        }
    }

    internal class LogService : IWorkflowLogService
    {
        public void WriteLog(Context ctx, WfLog log, bool isAsync)
        {
            // Unlike the platform's log service, this stub only appends the log to the in-memory
            // WfLogs list under a lock, ignoring isAsync and writing nothing to a database.
            lock (Platform.WfLogs) Platform.WfLogs.Add(log);
        }

        public void WriteActionEventExecuteLog(Context ctx, string actInstId, string actionEventId, string log)
        {
            lock (Platform.ExecuteLogs) Platform.ExecuteLogs.Add(new KeyValuePair<string, string>(actInstId, log));
        }
    }

    internal partial class BOSWorkflowService : IBOSWorkflowService
    {
        public bool CheckActInstExists(Context ctx, string actInstId) { return WorkflowEngine.FindActivityInstance(actInstId) != null; }

        public string GetProcInstStatus(Context ctx, string procInstId)
        {
            var instance = WorkflowEngine.GetInstance(procInstId);
            return instance == null ? string.Empty : ((int)instance.Result).ToString();
        }

        public string GetActInstStatus(Context ctx, string actInstId)
        {
            var actInst = WorkflowEngine.FindActivityInstance(actInstId);
            return actInst == null ? string.Empty : ((int)actInst.Result).ToString();
        }

        public void WakeUpProcInst(Context ctx, Bookmark bookmark) { WorkflowEngine.Wakeup(bookmark.ActivityInstanceId); }
    }

    /// <summary>Invokes business services: each service runs its operation on the bills.</summary>
    internal class InvokeWorkflowService : IInvokeWorkflowService
    {
        public IOperationResult InvokeServices(Context ctx, InvokeServiceModel model, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, bool isAsync)
        {
            var result = new OperationResult();
            foreach (var code in model.ServiceList)
            {
                var service = Platform.LoadBill(Platform.BusinessServiceFormId, code);
                IOperationResult one = service == null
                    ? Failed("业务服务" + code + "不存在")
                    : Platform.DoOperation(ctx, businessInfo, ObjectUtils.Object2String(service["FOperation"]), dataEntities);
                result.IsSuccess &= one.IsSuccess;
                result.OperateResult.AddRange(one.OperateResult);
                result.ValidationErrors.AddRange(one.ValidationErrors);
            }
            return result;
        }

        private static IOperationResult Failed(string message)
        {
            var result = new OperationResult { IsSuccess = false };
            result.ValidationErrors.Add(new ValidationErrorInfo(message));
            return result;
        }
    }
}

namespace Host
{
    using System.Reflection;
    using System.Runtime.CompilerServices;

    internal static class TypeResolver
    {
        /// <summary>
        /// Type names that src/ looks up by assembly-qualified name resolve to the stand-in's class:
        /// an assembly that cannot be found is this one, when this one declares types under its name.
        /// </summary>
        [ModuleInitializer]
        internal static void Install()
        {
            var host = typeof(TypeResolver).Assembly;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                return host.GetTypes().Any(t => t.Namespace != null && t.Namespace.StartsWith(name + ".", StringComparison.Ordinal)) ? host : null;
            };
        }
    }
}

namespace Kingdee.BOS.Workflow.App.Core.BackJob
{
    /// <summary>The background job that handles a stored wake-up message; the stand-in wakes at once.</summary>
    public class WakeUpBackJobService
    {
    }
}
