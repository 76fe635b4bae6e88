// Stand-in for the platform's participant members (host): users, roles, posts, departments,
// bill-field variables and combinations, and the user repository that resolves them to users.
// Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.Member;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.WorkflowMember;
using Newtonsoft.Json;

namespace Kingdee.BOS.WorkflowMember
{
    /// <summary>Something that resolves to users: a user, a role, a post, a variable ...</summary>
    public interface IMember
    {
        string Id { get; set; }
        string Name { get; set; }
        string MemberTypeName(Context ctx);
    }

    [Serializable]
    public abstract class MemberBase : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public virtual string MemberTypeName(Context ctx) { return GetType().Name.Replace("Memeber", "").Replace("Member", ""); }

        /// <summary>The ids of the users that this member stands for.</summary>
        internal abstract IEnumerable<long> Resolve(Context ctx);

        protected static IEnumerable<long> Users(Func<HostUser, bool> match)
        {
            return Platform.Users.Values.Where(match).OrderBy(u => u.Id).Select(u => u.Id);
        }
    }

    [Serializable]
    public class UserMember : MemberBase
    {
        public long PostId { get; set; }
        internal override IEnumerable<long> Resolve(Context ctx) { return Users(u => u.Id.ToString() == Id); }
    }
}

namespace Kingdee.BOS.Workflow.Models.Member
{
    /// <summary>A member whose value is read, at run time, from the participant context.</summary>
    public interface ISetMemberWrapper
    {
        void SetMemberWrapper(WorkflowParticipantContext pec);
        void SetPreMemberWrapper(WorkflowParticipantContext pec, long userId, long postId, int previousActId);
    }
}

namespace Kingdee.BOS.Workflow.Models.Members
{
    [Serializable]
    public class RoleMember : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Users(u => u.RoleIds.Any(r => r.ToString() == Id)); }
    }

    [Serializable]
    public class PostMemeber : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Users(u => u.PostIds.Any(p => p.ToString() == Id)); }
    }

    [Serializable]
    public class StaffMember : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Users(u => u.StaffId.ToString() == Id); }
    }

    /// <summary>A department; a variable department takes its id from the bill (IdWarpper).</summary>
    [Serializable]
    public class DepartmentMemeber : MemberBase
    {
        public string IdWarpper { get; set; }
        internal override IEnumerable<long> Resolve(Context ctx)
        {
            var ids = (IdWarpper ?? Id ?? "").Split(',');
            return Users(u => ids.Contains(u.DeptId.ToString()));
        }
    }

    /// <summary>The users named by a field of the bill, e.g. the applicant.</summary>
    [Serializable]
    public class VariableMember : MemberBase, ISetMemberWrapper
    {
        [JsonIgnore]
        private WorkflowParticipantContext _context;

        public void SetMemberWrapper(WorkflowParticipantContext pec) { _context = pec; }

        public void SetPreMemberWrapper(WorkflowParticipantContext pec, long userId, long postId, int previousActId) { _context = pec; }

        internal override IEnumerable<long> Resolve(Context ctx)
        {
            object value;
            if (_context == null || !_context.TryGetValue(Id + ".Id", out value)) return Enumerable.Empty<long>();
            var ids = ObjectUtils.Object2String(value).Split(',');
            return Users(u => ids.Contains(u.Id.ToString()));
        }
    }

    /// <summary>A reporting line; the stand-in keeps no reporting lines.</summary>
    [Serializable]
    public class ReportLineMemeber : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Enumerable.Empty<long>(); }
    }

    /// <summary>A workflow role; the stand-in keeps no workflow roles.</summary>
    [Serializable]
    public class WFRoleMember : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Enumerable.Empty<long>(); }
    }

    /// <summary>A workflow role group; the stand-in keeps no workflow roles.</summary>
    [Serializable]
    public class WFRoleGroupMember : MemberBase
    {
        internal override IEnumerable<long> Resolve(Context ctx) { return Enumerable.Empty<long>(); }
    }

    [Serializable]
    public class CombinationMemberRow
    {
        public string LeftBracket { get; set; }
        public IMember Member { get; set; }
        public string Participant { get; set; }
        public string Remark { get; set; }
        public string RightBracket { get; set; }
        /// <summary>How this row joins the rows before it: "And" (both) or "Or" (either).</summary>
        public string Logic { get; set; } = "And";
    }

    /// <summary>Members joined by And/Or, with brackets.</summary>
    [Serializable]
    public class CombinationMember : MemberBase, ISetMemberWrapper
    {
        public List<CombinationMemberRow> MemberRow { get; set; } = new List<CombinationMemberRow>();
        public int FlowDesignerVersion { get; set; }

        public void SetMemberWrapper(WorkflowParticipantContext pec)
        {
            foreach (var row in MemberRow) (row.Member as ISetMemberWrapper)?.SetMemberWrapper(pec);
        }

        public void SetPreMemberWrapper(WorkflowParticipantContext pec, long userId, long postId, int previousActId)
        {
            foreach (var row in MemberRow) (row.Member as ISetMemberWrapper)?.SetPreMemberWrapper(pec, userId, postId, previousActId);
        }

        internal override IEnumerable<long> Resolve(Context ctx)
        {
            int index = 0;
            return Group(ctx, ref index);
        }

        private HashSet<long> Group(Context ctx, ref int index)
        {
            HashSet<long> result = null;
            while (index < MemberRow.Count)
            {
                var row = MemberRow[index];
                HashSet<long> users;
                if (row.LeftBracket == "(")
                {
                    row.LeftBracket = null;
                    users = Group(ctx, ref index);
                    row.LeftBracket = "(";
                }
                else
                {
                    users = new HashSet<long>(((MemberBase)row.Member)?.Resolve(ctx) ?? Enumerable.Empty<long>());
                    index++;
                }
                if (result == null) result = users;
                else if (StringUtils.EqualsIgnoreCase(row.Logic, "Or")) result.UnionWith(users);
                else result.IntersectWith(users);
                if (row.RightBracket == ")") break;
            }
            return result ?? new HashSet<long>();
        }
    }
}

namespace Kingdee.BOS.Workflow
{
    /// <summary>What participant members read at run time: the bill and the process of an action.</summary>
    public class WorkflowParticipantContext
    {
        public WorkflowParticipantContext(ActionEventContext ctx, bool isPreExecute = false)
        {
            ActionEventContext = ctx;
            IsPreExecute = isPreExecute;
        }

        public ActionEventContext ActionEventContext { get; }
        public bool IsPreExecute { get; }

        public bool TryGetValue(string key, out object value) { return TryGetBillValue(key, out value); }

        /// <summary>Reads "FField.Id" (a base-data field gives the referenced Id) from the bill.</summary>
        protected virtual bool TryGetBillValue(string key, out object value)
        {
            value = null;
            var ctx = ActionEventContext;
            if (ctx.BOSBill == null || ctx.BusinessInfo.GetField(key.Split('.')[0]) == null) return false;
            value = CalcExprParser.GetExpressionValue(ctx.BOSBill, ctx.BusinessInfo, null, ctx.BOSContext, key);
            return true;
        }
    }
}

namespace Kingdee.BOS.Workflow.Contracts.Repositories
{
    public interface IUserRepository
    {
        List<UserMember> GetUserList(Context ctx, IEnumerable<IMember> members);
        List<UserMember> GetUserList(Context ctx, IEnumerable<IMember> members, out string userNames);
        List<UserMember> GetUserListNoUpdateUserName(Context ctx, IEnumerable<IMember> members);
        List<UserMember> SetUserName(Context ctx, List<UserMember> users);
        string GetUserNames(Context ctx, IEnumerable<long> userIds);
        List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> members);
        /// <summary>The texts that variable e-mail and phone members read, as "{field}" placeholders of the bill.</summary>
        List<string> GetMessageVariableValues(Context ctx, IEnumerable<IMember> members);
    }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    public interface IMemberService
    {
        List<UserMember> GetUserMemebers(Context ctx, List<string> userIds);
    }
}

namespace Host
{
    using Kingdee.BOS;
    using Kingdee.BOS.Workflow.Contracts;
    using Kingdee.BOS.Workflow.Contracts.Repositories;

    /// <summary>Resolves members to the platform's users; departed (forbidden) users drop out.</summary>
    internal partial class UserRepository : IUserRepository, IMemberService, IWorkflowParticipantService
    {
        public List<long> GetPostByStaff(Context ctx, List<long> staffIds)
        {
            return Platform.Users.Values.Where(u => staffIds.Contains(u.StaffId)).SelectMany(u => u.PostIds).Distinct().ToList();
        }

        public List<KeyValuePair<int, string>> GetUserPostList(Context ctx, long userId)
        {
            HostUser user;
            if (!Platform.Users.TryGetValue(userId, out user)) return new List<KeyValuePair<int, string>>();
            return user.PostIds.Select(p => { string name; return new KeyValuePair<int, string>((int)p, Platform.Posts.TryGetValue(p, out name) ? name : p.ToString()); }).ToList();
        }

        public List<UserMember> GetUserList(Context ctx, IEnumerable<IMember> members)
        {
            return SetUserName(ctx, GetUserListNoUpdateUserName(ctx, members));
        }

        public List<UserMember> GetUserList(Context ctx, IEnumerable<IMember> members, out string userNames)
        {
            var users = GetUserList(ctx, members);
            userNames = string.Join(",", users.Select(u => u.Name));
            return users;
        }

        public List<UserMember> GetUserListNoUpdateUserName(Context ctx, IEnumerable<IMember> members)
        {
            var ids = new List<long>();
            foreach (var member in members ?? Enumerable.Empty<IMember>())
                foreach (var id in ((MemberBase)member).Resolve(ctx))
                    if (!ids.Contains(id)) ids.Add(id);
            return ids.Select(id => new UserMember { Id = id.ToString() }).ToList();
        }

        public List<UserMember> SetUserName(Context ctx, List<UserMember> users)
        {
            var result = new List<UserMember>();
            foreach (var user in users)
            {
                HostUser hostUser;
                if (!Platform.Users.TryGetValue(ObjectUtils.Object2Int64(user.Id), out hostUser) || hostUser.Forbidden) continue;
                user.Name = hostUser.Name;
                result.Add(user);
            }
            return result;
        }

        public string GetUserNames(Context ctx, IEnumerable<long> userIds)
        {
            var names = userIds.Select(id => { HostUser u; return Platform.Users.TryGetValue(id, out u) ? u.Name : null; }).Where(n => n != null);
            return string.Join(",", names) + ",";
        }

        /// <summary>Keeps the members that still stand for someone: users and roles that exist, and the rest.</summary>
        public List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> members)
        {
            return members.Where(m => !(m is UserMember || m is RoleMember) || ((MemberBase)m).Resolve(ctx).Any()).ToList();
        }

        public List<string> GetMessageVariableValues(Context ctx, IEnumerable<IMember> members)
        {
            return members.Where(m => m is EmailVariableMember || m is PhoneVariableMember).Select(m => "{" + m.Id + "}").ToList();
        }

        public List<UserMember> GetUserMemebers(Context ctx, List<string> userIds)
        {
            return SetUserName(ctx, userIds.Select(id => new UserMember { Id = id }).ToList());
        }
    }
}
