/*
 * Runs a configured list of business services when a process completes, and records those services
 * in the execution log. Execute and GetExecuteLog both read ServiceModel, and both treat a missing
 * model or an empty ServiceList as having nothing to do. Execute hands the model and the bill's
 * active object to IInvokeWorkflowService. GetExecuteLog goes through GetService, which loads the
 * service records from the WF_BusinessService form so that each one can be logged by its code.
 * Assign takes over ServiceModel from another action and then lets the base class copy the rest.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.WorkflowService;
using System;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 服务调用动作
    /// </summary>
    [Serializable]
    [Kingdee.BOS.Orm.DataEntity.DataEntityType]
    [PropertyForm("WF_D_ServiceInvokeAction")]
    [ActionEventType(ActionEventType.ProcessCompletion)]
    public class ServiceInvokeAction : ActionEvent
    {
        /// <summary>
        /// Form id of the business-service records; GetService loads its metadata to get the object
        /// type it needs to load services by key.
        /// </summary>
        const string WF_SERVICE_FORMID = "WF_BusinessService";
        /// <summary>
        /// 服务元数据
        /// </summary>
        [Kingdee.BOS.Orm.DataEntity.ComplexProperty]
        public InArgument<InvokeServiceModel> ServiceModel
        {
            get; set;
        }
        /// <summary>
        /// 执行动作
        /// </summary>
        protected override void Execute(ActionEventContext ctx)
        {
            if (this.ServiceModel == null)
            {
                return;
            }
            // The argument can be set while its value is null at run time, so the argument and its
            // value are checked separately.
            var model = this.ServiceModel.GetValue(ctx);
            if (model == null || model.ServiceList == null || model.ServiceList.Count == 0)
            {
                return;
            }
            var operationService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IInvokeWorkflowService>(ctx.BOSContext);
            // The services run against a single data object, the bill's active object, which the
            // business info from the context describes.
            var result = operationService.InvokeServices(ctx.BOSContext, model, ctx.BusinessInfo, new DynamicObject[] { ctx.BOSBill.ActiveObject }, null, false);
            // The error text comes from two sources, one line each: the messages of operation
            // results whose SuccessStatus is false, and every validation error.
            if (!result.IsSuccess)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in result.OperateResult)
                {
                    if (!item.SuccessStatus)
                    {
                        sb.AppendLine(item.Message);
                    }
                }
                foreach (var item in result.ValidationErrors)
                {
                    sb.AppendLine(item.Message);
                }
                // A failed result that carries no messages leaves the builder empty, so no
                // exception is thrown and the action ends without signalling an error.
                if (sb.Length > 0)
                {
                    throw new WorkflowException(sb.ToString());
                }
            }

        }
        
        /// <summary>
        /// 日志
        /// </summary>
        /// <param name="ctx">上下文</param>
        protected override Kingdee.BOS.JSON.JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            var jsonObject = new JSON.JSONObject();
            // Both empty cases log a single entry under the key "-1" with the not-configured
            // message.
            if (this.ServiceModel == null)
            {
                jsonObject.Add("-1", ResManager.LoadKDString("结束节点没有配置可执行的服务！", "002534030017083", SubSystemType.WF,new object[0]));
                return jsonObject;
            }
            var model = this.ServiceModel.GetValue(ctx);
            if (model == null || model.ServiceList == null || model.ServiceList.Count == 0)
            {
                jsonObject.Add("-1", ResManager.LoadKDString("结束节点没有配置可执行的服务！", "002534030017083", SubSystemType.WF, new object[0]));
            }
            else
            {
                // Each loaded service record adds one entry keyed by its FServiceCode, whose value
                // is the localized label followed by that code.
                var serviceObjs = GetService(ctx, model);
                foreach (var obj in serviceObjs)
                {
                    var serviceCode = (string)obj["FServiceCode"];
                    jsonObject.Add(serviceCode, ResManager.LoadKDString("执行服务内码：", "002534030017089", SubSystemType.WF, new object[0]) + serviceCode);
                }
            }
            return jsonObject;
        }

        /// <summary>
        /// Loads the WF_BusinessService metadata, then loads the records whose primary keys are the
        /// ServiceList entries; the keys are boxed to object because the view service takes an
        /// object array. For example, a ServiceList of two ids becomes a Load call with a
        /// two-element key array.
        /// </summary>
        DynamicObject[] GetService(ActionEventContext ctx,InvokeServiceModel model)
        {
            var metaDataService = Kingdee.BOS.Contracts.ServiceFactory.GetService<IMetaDataService>(ctx.BOSContext);
            var formMetaData = metaDataService.Load(ctx.BOSContext, WF_SERVICE_FORMID, true) as FormMetadata;
            var viewService = Kingdee.BOS.Contracts.ServiceFactory.GetService<IViewService>(ctx.BOSContext);
            var serviceCodes = model.ServiceList.Select(p => (object)p).ToArray();
            return viewService.Load(ctx.BOSContext, serviceCodes, formMetaData.BusinessInfo.GetDynamicObjectType());
        }

        public override void Validate(ValidationStream stream)
        {
            base.Validate(stream);
        }

        public override void InitDefault()
        {
            base.InitDefault();
        }

        protected override void InitDisplayName()
        {
            this.DisplayName = Kingdee.BOS.Core.Util.MultiLangUtil.LoadUseLanguageValue(this.BOSContext, "服务调用", "002534030023885", SubSystemType.WF, new object[0]);
        }

        public override void Assign(WorkflowElement consultElement)
        {
            ServiceInvokeAction consultAction = consultElement as ServiceInvokeAction;
            // The service model is taken over before base.Assign copies the inherited settings.
            this.ServiceModel = consultAction.ServiceModel;
            base.Assign(consultElement);
        }
    }
}
