// Stand-in for the platform's approval services (host): the assignment repository and service,
// vote counting, delegation rules, the calendar, the share centre, and the approve call by which
// a receiver completes a task and wakes the sleeping activity. Not the product's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Contracts.Repositories;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.ShareCenter;
using Kingdee.BOS.Workflow.Providers;
using Kingdee.BOS.WorkflowMember;

namespace Host
{
    /// <summary>A delegation: the consigner's tasks go to the consignee.</summary>
    public class Delegation
    {
        public long ConsignerId { get; set; }
        public long ConsigneeId { get; set; }
        /// <summary>0 for every process template.</summary>
        public long TemplateId { get; set; }
        /// <summary>0 for every activity.</summary>
        public int ActivityId { get; set; }
        /// <summary>The delegation does not apply to tasks of processes that the consigner started.</summary>
        public bool NotAllowEntrustSponsor { get; set; }
    }

    /// <summary>The host's approval stores and its approve call.</summary>
    public static class Approvals
    {
        public static readonly List<Assign> Assigns = new List<Assign>();
        public static readonly List<ApprovalAssign> Policies = new List<ApprovalAssign>();
        public static readonly List<ApprovalItem> Items = new List<ApprovalItem>();
        public static readonly List<Delegation> Delegations = new List<Delegation>();
        public static readonly List<UnDistAssignInfo> ShareCenterAssigns = new List<UnDistAssignInfo>();
        /// <summary>The share centre that an organisation entrusts its business to.</summary>
        public static readonly Dictionary<long, long> ShareCenterEntrusts = new Dictionary<long, long>();
        /// <summary>The work calendar of an organisation (a share centre); calendar 1 is the default.</summary>
        public static readonly Dictionary<long, long> OrgCalendars = new Dictionary<long, long>();
        /// <summary>Work hours per day of week of each calendar; a calendar not listed works 8 hours Monday to Friday.</summary>
        public static readonly Dictionary<long, double[]> Calendars = new Dictionary<long, double[]>();

        internal static readonly object Sync = new object();

        /// <summary>Writes the rows that the project's SQL reads.</summary>
        internal static void Store(Assign assign)
        {
            Database.Upsert("T_WF_ASSIGN", "FASSIGNID", new Dictionary<string, object>
            {
                { "FASSIGNID", assign.AssignId }, { "FPROCINSTID", assign.ProcessInstanceId },
                { "FACTINSTID", assign.ActivityInstanceId }, { "FSTATUS", (int)assign.Status },
            });
        }

        internal static void Store(ApprovalAssign policy)
        {
            Database.Upsert("T_WF_APPROVALASSIGN", "FAPPROVALASSIGNID", new Dictionary<string, object>
            {
                { "FAPPROVALASSIGNID", policy.ApprovalAssignId }, { "FASSIGNID", policy.AssignId },
            });
        }

        internal static void Store(ApprovalItem item)
        {
            Database.Upsert("T_WF_APPROVALITEM", "FAPPROVALITEMID", new Dictionary<string, object>
            {
                { "FAPPROVALITEMID", item.ApprovalItemId }, { "FAPPROVALASSIGNID", item.ApprovalAssignId },
                { "FRECEIVERID", item.ReceiverId }, { "FSTATUS", (int)item.Status },
                { "FCOMPLETEDTIME", item.CompletedTime.ToString("yyyy-MM-dd HH:mm:ss.fff") },
            });
        }

        public static Assign FindAssign(string assignId)
        {
            lock (Sync) return Assigns.LastOrDefault(a => a.AssignId == assignId);
        }

        public static ApprovalAssign FindPolicy(string approvalAssignId)
        {
            lock (Sync) return Policies.LastOrDefault(p => p.ApprovalAssignId == approvalAssignId);
        }

        public static ApprovalAssign PolicyOf(string assignId)
        {
            lock (Sync) return Policies.LastOrDefault(p => p.AssignId == assignId);
        }

        public static List<ApprovalItem> ItemsOf(string approvalAssignId)
        {
            lock (Sync) return Items.Where(i => i.ApprovalAssignId == approvalAssignId).ToList();
        }

        /// <summary>The open tasks of a user: tasks in Normal status that list the user as a receiver.</summary>
        public static List<Assign> TasksOf(long userId)
        {
            lock (Sync) return Assigns.Where(a => a.Status == AssignStatus.Normal && a.Receivers.Any(r => r.ReceiverId == userId)).ToList();
        }

        /// <summary>
        /// A receiver completes a task with a result and an opinion. The vote rule decides whether
        /// the approval is complete; then the task is finished, the result goes into the result
        /// variable, the write-back fields are written, and the sleeping activity is woken.
        /// Returns whether the approval is complete.
        /// </summary>
        public static bool Approve(Context ctx, string assignId, long receiverId, string resultId, string disposition)
        {
            var assign = FindAssign(assignId);
            var policy = PolicyOf(assignId);
            if (assign == null || policy == null || assign.Status != AssignStatus.Normal)
                throw new InvalidOperationException("任务" + assignId + "不存在或已处理");
            if (!assign.Receivers.Any(r => r.ReceiverId == receiverId))
                throw new InvalidOperationException("用户" + receiverId + "不是任务" + assignId + "的处理人");
            var result = policy.ApprovalAction.FirstOrDefault(a => a.Id == resultId);
            if (result == null) throw new InvalidOperationException("审批项" + resultId + "不存在");
            var repository = new AssignmentRepository();
            var now = DateTime.Now;
            var item = ItemsOf(policy.ApprovalAssignId).FirstOrDefault(i => i.ReceiverId == receiverId && i.Status != ApprovalItemStatus.APPROVED)
                ?? new ApprovalItem { ApprovalAssignId = policy.ApprovalAssignId, ReceiverId = receiverId, OpenTime = now };
            if (item.Status == ApprovalItemStatus.Planned) throw new InvalidOperationException("用户" + receiverId + "还未轮到审批");
            item.AssignId = assignId;
            item.Status = ApprovalItemStatus.APPROVED;
            item.ReadStatus = ReadStatus.Read;
            item.ActionResult = resultId;
            item.ResultName = result.Name;
            item.ActionResultType = result.ApprovalType;
            item.Disposition = disposition;
            item.CompletedTime = now;
            item.ReceiverPostId = repository.GetAutoExecutePostId(ctx, receiverId, assignId);
            string finalResult = resultId;
            bool complete = repository.CheckApprovalPolicy(ctx, item, policy, ref finalResult, ref disposition, false);
            repository.SaveApprovalItem(ctx, item);
            if (!complete)
            {
                var next = ItemsOf(policy.ApprovalAssignId).Where(i => i.Status == ApprovalItemStatus.Planned).OrderBy(i => i.OpenTime).FirstOrDefault();
                if (next != null)
                {
                    next.Status = ApprovalItemStatus.Initial;
                    repository.SaveApprovalItem(ctx, next);
                }
                return false;
            }
            var final = policy.ApprovalAction.First(a => a.Id == finalResult);
            repository.Finish(ctx, assignId);
            repository.FinishApprovalAssign(ctx, policy.ApprovalAssignId, final.Id, final.Name, disposition);
            var actInst = WorkflowEngine.FindActivityInstance(assign.ActivityInstanceId);
            if (actInst != null)
            {
                if (!actInst.VariableInstances.TrySetValue(policy.VariableName, final.Id))
                    WorkflowEngine.GetInstance(assign.ProcessInstanceId)?.VariableInstances.TrySetValue(policy.VariableName, final.Id);
                var define = WriteBackDefine(actInst, assign.ActionEventId);
                if (define != null) repository.SubmitWriteBack(ctx, define, assign, policy, item);
                WorkflowEngine.Wakeup(actInst.StateInstanceId);
            }
            return true;
        }

        /// <summary>
        /// The write-back fields that the approval action of the task names: a *WriteKey argument
        /// counts only when its paired *Write argument is set, as the action's own write-back reads them.
        /// </summary>
        private static WfWriteBackDefine WriteBackDefine(ActivityInstance actInst, string actionEventId)
        {
            var action = actInst.Activity.ActionEvents.FirstOrDefault(a => a.ActionEventId == actionEventId);
            if (action == null) return null;
            Func<string, string> key = name =>
            {
                var arg = action.GetType().GetProperty(name + "Key")?.GetValue(action) as Kingdee.BOS.Workflow.Elements.InArgument<string>;
                return arg == null || action.GetType().GetProperty(name).GetValue(action) == null ? string.Empty : arg.GetValue(actInst.Context);
            };
            var define = new WfWriteBackDefine(key("ApprovalUsersWrite"), key("ApprovalOpinionWrite"), key("ApprovalItemWrite"), key("ApprovaltimeWrite"), key("NodeNameWrite"));
            bool any = new[] { define.UserField, define.IdeaField, define.IdeaTypeField, define.IdeaTimeField, define.NodeNameField }.Any(f => !string.IsNullOrWhiteSpace(f));
            return any ? define : null;
        }
    }

    internal partial class AssignmentRepository : IAssignmentRepository
    {
        public List<Receiver> CreateReceiver(ActionEventContext ctx, IList<UserMember> users, DynamicObjectCollection consignRules, string title, string content)
        {
            var receivers = new List<Receiver>();
            foreach (var user in users)
            {
                long userId = ObjectUtils.Object2Int64(user.Id);
                var rule = consignRules?.FirstOrDefault(r => ObjectUtils.Object2Int64(r["FCONSIGNER"]) == userId);
                long receiverId = rule != null ? ObjectUtils.Object2Int64(rule["FCONSIGNEE"]) : userId;
                if (receivers.Any(r => r.ReceiverId == receiverId)) continue;
                HostUser hostUser;
                Platform.Users.TryGetValue(receiverId, out hostUser);
                long postId = rule == null && user.PostId > 0 ? user.PostId : hostUser?.PostIds.FirstOrDefault() ?? 0;
                receivers.Add(new Receiver
                {
                    ReceiverId = receiverId,
                    ConsignerId = rule != null ? userId : 0,
                    Title = title,
                    Content = content,
                    ReceiverPosts = { new ReceiverPost { ReceiverPostId = postId } },
                });
            }
            return receivers;
        }

        public DynamicObjectCollection GetConsignInfo(Context ctx, long templateId, int activityId)
        {
            var type = DynamicObjectType.Open("T_WF_CONSIGN");
            var rows = new DynamicObjectCollection(type);
            lock (Approvals.Sync)
            {
                foreach (var d in Approvals.Delegations.Where(d => (d.TemplateId == 0 || d.TemplateId == templateId) && (d.ActivityId == 0 || d.ActivityId == activityId)))
                {
                    var row = new DynamicObject(type);
                    row["FCONSIGNER"] = d.ConsignerId;
                    row["FCONSIGNEE"] = d.ConsigneeId;
                    row["FNOTALLOWENTRUSTSPONSOR"] = d.NotAllowEntrustSponsor ? 1 : 0;
                    rows.Add(row);
                }
            }
            return rows;
        }

        public long GetReceiverIDByApprovalAssignID(Context ctx, string approvalAssignId, bool isCompleted)
        {
            if (string.IsNullOrEmpty(approvalAssignId)) return 0;
            return Approvals.ItemsOf(approvalAssignId).Where(i => !isCompleted || i.Status == ApprovalItemStatus.APPROVED)
                .OrderBy(i => i.CompletedTime).Select(i => i.ReceiverId).LastOrDefault();
        }

        /// <summary>The approval of the latest earlier activity instance that had one.</summary>
        public string GetPreApprovalAssignId(Context ctx, string procInstId, string backActInstIds)
        {
            var actInstIds = (backActInstIds ?? "").Split(',').Select(s => s.Split(':')[0]).Where(s => s.Length > 0).Reverse();
            lock (Approvals.Sync)
            {
                foreach (var actInstId in actInstIds)
                {
                    var assign = Approvals.Assigns.LastOrDefault(a => a.ProcessInstanceId == procInstId && a.ActivityInstanceId == actInstId);
                    var policy = assign == null ? null : Approvals.Policies.LastOrDefault(p => p.AssignId == assign.AssignId);
                    if (policy != null) return policy.ApprovalAssignId;
                }
            }
            return string.Empty;
        }

        /// <summary>The reject-return activity carried by the process's earlier approvals.</summary>
        public int GetLastRejectReturnActId(Context ctx, Assign assign, ApprovalAssign approvalAssign)
        {
            lock (Approvals.Sync)
            {
                var assignIds = Approvals.Assigns.Where(a => a.ProcessInstanceId == assign.ProcessInstanceId).Select(a => a.AssignId).ToList();
                return Approvals.Policies.Where(p => assignIds.Contains(p.AssignId) && p.RejectReturnAct > 0).Select(p => p.RejectReturnAct).LastOrDefault();
            }
        }

        public void CreateApprovalAssign(Context ctx, Assign assign, ApprovalAssign approvalAssign)
        {
            if (string.IsNullOrEmpty(assign.AssignId)) assign.AssignId = Platform.NextSequence().ToString();
            if (string.IsNullOrEmpty(approvalAssign.ApprovalAssignId)) approvalAssign.ApprovalAssignId = Platform.NextSequence().ToString();
            approvalAssign.AssignId = assign.AssignId;
            lock (Approvals.Sync)
            {
                Approvals.Assigns.Add(assign);
                Approvals.Policies.Add(approvalAssign);
            }
            Approvals.Store(assign);
            Approvals.Store(approvalAssign);
        }

        public ApprovalAssign GetApprovalAssignById(Context ctx, string approvalAssignId) { return Approvals.FindPolicy(approvalAssignId); }

        public long GetAutoExecutePostId(Context ctx, long receiverId, string assignId)
        {
            var receiver = Approvals.FindAssign(assignId)?.Receivers.FirstOrDefault(r => r.ReceiverId == receiverId);
            long postId = receiver?.ReceiverPosts.Select(p => p.ReceiverPostId).FirstOrDefault(p => p > 0) ?? 0;
            HostUser user;
            if (postId == 0 && Platform.Users.TryGetValue(receiverId, out user)) postId = user.PostIds.FirstOrDefault();
            return postId;
        }

        /// <summary>
        /// Counts the votes, this item's included. Without a countersign or serial rule the first vote
        /// decides. A countersign decides for DesideResult once it has its votes; else it completes
        /// with the other result once enough receivers voted, or once DesideResult can no longer win.
        /// A serial rule goes on to the next receiver while the votes are for DesideResult.
        /// </summary>
        public bool CheckApprovalPolicy(Context ctx, ApprovalItem item, ApprovalAssign policy, ref string resultId, ref string disposition, bool isAutoExecute)
        {
            var rule = policy.Rule?.FirstOrDefault();
            if (rule == null || (!rule.IsCountersign && !rule.IsSerialModel))
            {
                resultId = item.ActionResult;
                return true;
            }
            int receivers = Math.Max(1, Approvals.FindAssign(policy.AssignId)?.Receivers.Count ?? 1);
            var votes = Approvals.ItemsOf(policy.ApprovalAssignId)
                .Where(i => i.Status == ApprovalItemStatus.APPROVED && i.ReceiverId != item.ReceiverId)
                .Select(i => i.ActionResult).ToList();
            votes.Add(item.ActionResult);
            if (!rule.IsCountersign)
            {
                bool goesOn = votes.Count < receivers && (string.IsNullOrEmpty(rule.DesideResult) || item.ActionResult == rule.DesideResult);
                resultId = item.ActionResult;
                return !goesOn;
            }
            int decide = Needed(rule.DesideType, rule.DetermineDeside, rule.PercentDeside, receivers);
            int pass = Needed(rule.PassType, rule.DeterminePass, rule.PercentPass, receivers);
            int forDecide = votes.Count(v => v == rule.DesideResult);
            if (forDecide >= decide)
            {
                resultId = rule.DesideResult;
                return true;
            }
            if (votes.Count >= Math.Min(pass, receivers) || forDecide + receivers - votes.Count < decide)
            {
                resultId = votes.Where(v => v != rule.DesideResult).GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? item.ActionResult;
                return true;
            }
            return false;
        }

        private static int Needed(VoteType type, int number, decimal percent, int receivers)
        {
            return type == VoteType.Num ? number : (int)Math.Ceiling(percent * receivers);
        }

        public void SaveApprovalItem(Context ctx, ApprovalItem item)
        {
            if (string.IsNullOrEmpty(item.ApprovalItemId)) item.ApprovalItemId = Platform.NextSequence().ToString();
            if (string.IsNullOrEmpty(item.AssignId)) item.AssignId = Approvals.FindPolicy(item.ApprovalAssignId)?.AssignId;
            lock (Approvals.Sync)
            {
                Approvals.Items.RemoveAll(i => i.ApprovalItemId == item.ApprovalItemId);
                Approvals.Items.Add(item);
            }
            Approvals.Store(item);
        }

        public void Finish(Context ctx, string assignId)
        {
            var assign = Approvals.FindAssign(assignId);
            if (assign == null) return;
            assign.Status = AssignStatus.Completed;
            Approvals.Store(assign);
        }

        public void FinishApprovalAssign(Context ctx, string approvalAssignId, string resultId, LocaleValue resultName, string disposition)
        {
            var policy = Approvals.FindPolicy(approvalAssignId);
            if (policy == null) return;
            policy.Result = resultId;
            policy.ResultName = resultName;
            policy.Disposition = disposition;
        }

        /// <summary>Writes node name, opinion, result, approver and time into the named fields of the bill.</summary>
        public void SubmitWriteBack(Context ctx, WfWriteBackDefine define, Assign assign, ApprovalAssign approvalAssign, ApprovalItem item)
        {
            FormMetadata meta;
            if (approvalAssign.ObjectTypeId == null || !Platform.Forms.TryGetValue(approvalAssign.ObjectTypeId, out meta)) return;
            var bill = Platform.LoadBill(approvalAssign.ObjectTypeId, approvalAssign.KeyValue);
            if (bill == null) return;
            var info = meta.BusinessInfo;
            Action<string, object> write = (key, value) =>
            {
                var field = string.IsNullOrWhiteSpace(key) ? null : info.GetField(key);
                if (field != null && field.Entity.IsHead) field.DynamicProperty.SetValue(bill, value);
            };
            HostUser user;
            write(define.NodeNameField, assign.ActivityName?.ToString());
            write(define.IdeaField, item.Disposition);
            write(define.IdeaTypeField, item.ResultName?.ToString());
            write(define.UserField, Platform.Users.TryGetValue(item.ReceiverId, out user) ? user.Name : item.ReceiverId.ToString());
            write(define.IdeaTimeField, item.CompletedTime);
            Platform.SaveBill(bill);
        }
    }

    internal partial class AssignmentService : IAssignmentService, ICalendarService, IWFInvokeOperationService, IShareCenterService
    {
        private static IEnumerable<ApprovalItem> ItemsOfProcess(string procInstId)
        {
            lock (Approvals.Sync)
            {
                var assignIds = Approvals.Assigns.Where(a => a.ProcessInstanceId == procInstId).Select(a => a.AssignId).ToList();
                return Approvals.Items.Where(i => assignIds.Contains(i.AssignId)).OrderBy(i => i.CompletedTime).ToList();
            }
        }

        public List<long> GetCompletedReceiversByApprovalItemId(Context ctx, string approvalAssignId)
        {
            return Approvals.ItemsOf(approvalAssignId).Where(i => i.Status == ApprovalItemStatus.APPROVED).Select(i => i.ReceiverId).Distinct().ToList();
        }

        public string GetLastRejectActInstId(Context ctx, string procInstId)
        {
            return GetRejectActInstList(ctx, procInstId).Select(t => t.Item1).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>The activity instances whose approval was a reject, newest first.</summary>
        public List<Tuple<string, bool>> GetRejectActInstList(Context ctx, string procInstId)
        {
            return ItemsOfProcess(procInstId).Where(i => i.ActionResultType == AssignResultApprovalType.SelectTypeReject)
                .Select(i => Tuple.Create(Approvals.FindAssign(i.AssignId).ActivityInstanceId, false)).Reverse().ToList();
        }

        public AssignResultApprovalType GetLastApprovalType(Context ctx, string procInstId, long userId)
        {
            var last = ItemsOfProcess(procInstId).LastOrDefault(i => i.ReceiverId == userId && i.Status == ApprovalItemStatus.APPROVED);
            return last == null ? AssignResultApprovalType.None : last.ActionResultType;
        }

        /// <summary>The receivers who approved (consented) in one of the given activity instances.</summary>
        public bool IsAutoExcuteByBackActinstId(Context ctx, List<string> backActInstIds, List<long> receiverIds, out List<long> handlers)
        {
            lock (Approvals.Sync)
            {
                var assignIds = Approvals.Assigns.Where(a => backActInstIds.Contains(a.ActivityInstanceId)).Select(a => a.AssignId).ToList();
                handlers = Approvals.Items.Where(i => assignIds.Contains(i.AssignId) && i.Status == ApprovalItemStatus.APPROVED
                        && i.ActionResultType == AssignResultApprovalType.SelectTypeApprove && receiverIds.Contains(i.ReceiverId))
                    .Select(i => i.ReceiverId).Distinct().ToList();
            }
            return handlers.Count > 0;
        }

        /// <summary>The required head fields of the bills that are empty.</summary>
        public List<ValidationErrorInfo> ValidateMustInput(Context ctx, BusinessInfo businessInfo, object[] pkValues, OperateOption option)
        {
            var errors = new List<ValidationErrorInfo>();
            foreach (var pk in pkValues)
            {
                var bill = Platform.LoadBill(businessInfo.GetForm().Id, ObjectUtils.Object2String(pk));
                foreach (var field in businessInfo.GetFields().Where(f => f.MustInput && f.Entity.IsHead))
                    if (bill == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(field.DynamicProperty.GetValue(bill)))
                        errors.Add(new ValidationErrorInfo(field.Name + "是必录项"));
            }
            return errors;
        }

        public void WriteActionEventErrorLog(Context ctx, IOperationResult result, string actInstId, string title)
        {
            if (result != null && result.IsSuccess) return;
            var messages = result == null ? new string[0] : result.ValidationErrors.Select(e => e.Message).Concat(result.OperateResult.Where(r => !r.SuccessStatus).Select(r => r.Message));
            ServiceProvider.LogService.WriteLog(ctx, new WfLog
            {
                LogType = LogType.Error,
                Module = WorkflowModule.Action,
                ActInstId = actInstId,
                Description = string.Join(";", new[] { title }.Concat(messages)),
            }, false);
        }

        public string CreateApprovalUrl(Context ctx, string userId, string assignId, ProcessType processType, int localeId)
        {
            return Platform.WebUrl + "approval?assignid=" + assignId + "&userid=" + userId + "&type=" + processType + "&lcid=" + localeId;
        }

        public object GetObjectActivityInstances(Context ctx, string formId, string keyValue, Assign assign, ApprovalAssign approvalAssign, ApprovalItem item)
        {
            return new[] { assign.ActivityInstanceId };
        }

        public long GetCalendarByTemplate(Context ctx, long templateId) { return 1; }

        public long GetCalendarByOrg(Context ctx, long orgId)
        {
            long calendarId;
            lock (Approvals.Sync) return Approvals.OrgCalendars.TryGetValue(orgId, out calendarId) ? calendarId : 1;
        }

        public double GetPredictWorkHours(Context ctx, long calendarId, DateTime dealTime)
        {
            double[] hours;
            lock (Approvals.Sync)
                if (Approvals.Calendars.TryGetValue(calendarId, out hours)) return hours[(int)dealTime.DayOfWeek];
            return dealTime.DayOfWeek == DayOfWeek.Saturday || dealTime.DayOfWeek == DayOfWeek.Sunday ? 0 : 8;
        }

        public IOperationResult InvokeService(Context ctx, string operationKey, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, bool isAutoExecute)
        {
            return Platform.DoOperation(ctx, businessInfo, operationKey, dataEntities);
        }

        public long GetShareCenterOrgId(Context ctx, string formId, long consignorOrgId)
        {
            long centerId;
            lock (Approvals.Sync) return Approvals.ShareCenterEntrusts.TryGetValue(consignorOrgId, out centerId) ? centerId : 0;
        }

        public void AddAssign(Context ctx, UnDistAssignInfo info)
        {
            lock (Approvals.Sync) Approvals.ShareCenterAssigns.Add(info);
        }
    }
}
