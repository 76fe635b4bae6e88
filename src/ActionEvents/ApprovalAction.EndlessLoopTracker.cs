/*
 * Guards approval dispatch against workflow routing loops, and defines a submit-modify action that
 * reruns approval only when the flow has come back to it. CheckEndlessLoop records each call as a
 * (receiver, activity instance) pair in a list kept in the action event context under
 * "ActionInvokeLinks", so calls that share one context share one history. When the same user
 * reaches the same map state more times than the configured maximum, it builds a readable call
 * chain, resets the history and throws. OriginatorModifyAction is a form-level ApprovalAction
 * whose Execute does nothing on first arrival.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Common;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Workflow.ActionEvents.Providers;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine.Exceptions;
using Kingdee.BOS.Workflow.Engine.Impl;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using System.Collections;
using System.Data;
using System.Transactions;


namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 审核任务元素
    /// </summary>
    public partial class ApprovalAction : ActionEvent, ISupportInitialize
    {
        #region Methods

        /// <summary>
        /// Holds no fields of its own; all tracking state lives in the ActionEventContext passed to
        /// CheckEndlessLoop.
        /// </summary>
        private class ActionEndlessLoopTracker
        {
            private class TrackObject
            {
                public Kingdee.BOS.WorkflowMember.UserMember User { get; set; }

                public Kingdee.BOS.Workflow.Engine.ActivityInstance ActivityInstance { get; set; }
            }

            /// <summary>
            /// Any failure inside the try, such as an empty intersectReceivers list making index 0
            /// throw, is swallowed and the check is skipped. Only the loop error built below can
            /// escape.
            /// </summary>
            public static void CheckEndlessLoop(ActionEventContext ctx, IList<UserMember> receivers, List<long> intersectReceivers)
            {
                var errMsg = string.Empty;
                try
                {
                    // A maximum of zero or less turns loop detection off.
                    if (KDConfiguration.Current.EndlessLoopMaxTimes <= 0)
                    {
                        return;
                    }

                    // Only the first intersecting receiver is tracked; its long id is turned into
                    // a string to match UserMember.Id.
                    var currentUserId = intersectReceivers[0].ToString();
                    var currentUser = receivers.FirstOrDefault(o => o.Id == currentUserId);
                    if (currentUser == null)
                    {
                        return;
                    }

                    object links = null;
                    List<TrackObject> userLinks;
                    // The type test keeps the method from reusing some other value stored under
                    // the same key; in that case the value is replaced with a new list.
                    if (ctx.TryGetValue("ActionInvokeLinks", out links) && (links is List<TrackObject>))
                    {
                        userLinks = (List<TrackObject>)links;
                    }
                    else
                    {
                        userLinks = new List<TrackObject>();
                        ctx.TrySetValue("ActionInvokeLinks", userLinks);
                    }

                    userLinks.Add(new TrackObject
                    {
                        User = currentUser,
                        ActivityInstance = ctx.ActivityInstance,
                    });

                    // Visits are matched by user id and MapStateId, not by instance, so new
                    // instances of the same node still count. With a maximum of 3, the fourth
                    // matching entry gives rows 4 > 3 and raises the error.
                    var rows = userLinks.Count(o => o.User.Id == currentUserId && o.ActivityInstance.MapStateId == ctx.ActivityInstance.MapStateId);
                    if (rows > KDConfiguration.Current.EndlessLoopMaxTimes)
                    {
                        var linksText = "";
                        // The chain runs from the first matching visit to the second, both ends
                        // included. For example, entries A(u1), B(u2), A(u1) give
                        // "A(u1)-->B(u2)-->A(u1)".
                        var firstVisit = userLinks.FindIndex(o => o.User.Id == currentUserId && o.ActivityInstance.MapStateId == ctx.ActivityInstance.MapStateId);
                        if (firstVisit >= 0)
                        {
                            var secondVisit = userLinks.FindIndex(firstVisit + 1, o => o.User.Id == currentUserId && o.ActivityInstance.MapStateId == ctx.ActivityInstance.MapStateId);
                            if (secondVisit > firstVisit)
                            {
                                var linkObjects = userLinks.Skip(firstVisit).Take(secondVisit - firstVisit + 1).ToArray();
                                linksText = string.Join("-->", linkObjects.Select(o => string.Format("{0}({1})", o.ActivityInstance.ActivityName, o.User.Name)));
                            }
                        }
                        errMsg = string.Format(ResManager.LoadKDString("流程路线中有死循环存在，请终止流程并修改流程设计，流程发布后再重新提交流程！\r\n可能存在死循环的调用链：\r\n{0}", "002529030049125", SubSystemType.BOS), linksText);
                        // The history is emptied and the context key cleared, so a later
                        // submission starts counting from zero.
                        userLinks.Clear();
                        ctx.TrySetValue("ActionInvokeLinks", null);
                    }
                }
                catch
                {

                }
                // The throw sits outside the try so the empty catch cannot swallow the loop error.
                if (!string.IsNullOrWhiteSpace(errMsg))
                {
                    throw new Exception(errMsg);
                }
            }
        }

        #endregion

        #region ActInst
        private class ActInstInfo
        {
            public string ActId { get; set; }

            public string ActInstId { get; set; }
        }
        #endregion
    }

    /// <summary>
    /// 提交修改事件
    /// </summary>
    [Kingdee.BOS.Orm.DataEntity.DataEntityType()]
    [Serializable]
    [ActionEventType(ActionEventType.SystemAction)]
    public class OriginatorModifyAction : ApprovalAction
    {
        /// <summary>
        /// Sets the level to Form at construction, matching the DefaultValue declared on the
        /// property below.
        /// </summary>
        public OriginatorModifyAction()
        {
            this.ApprovalLevel = EnumApprovalLevel.Form;
        }

        /// <summary>
        /// Overridden only to attach the Form default and the SimpleProperty attribute; get and set
        /// pass straight through to the base.
        /// </summary>
        [DefaultValue(EnumApprovalLevel.Form)]
        [Kingdee.BOS.Orm.DataEntity.SimpleProperty()]
        public override EnumApprovalLevel ApprovalLevel { get => base.ApprovalLevel; set => base.ApprovalLevel = value; }

        /// <summary>
        /// 初始化显示名称
        /// </summary>
        protected override void InitDisplayName()
        {
            this.DisplayName = MultiLangUtil.LoadUseLanguageValue(this.BOSContext, "发起人修改", "002534030023893", SubSystemType.WF);
        }

        /// <summary>
        /// Runs the inherited approval logic only when BackActivityInstanceIds is non-empty; on a
        /// first pass through this node nothing is executed.
        /// </summary>
        protected override void Execute(ActionEventContext ctx)
        {
            //如果流程走回来
            if (!string.IsNullOrEmpty(ctx.ActivityInstance.BackActivityInstanceIds))
            {
                base.Execute(ctx);
            }
        }

        /// <summary>
        /// No blank test element is offered for this action.
        /// </summary>
        protected override ActionEvent CreateBlankTestElement()
        {
            return null;
        }
    }
}
