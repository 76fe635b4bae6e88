/*
 * Drives an external image-scanning service from a workflow step for the current bill, and records
 * its progress in a process-instance record with one activity row per step. Execute can first run
 * the configured bill operation through the base class, then calls Invoke. Invoke checks that the
 * image system is enabled, finds or creates the record for the bill's form id and key, and uses
 * the configured interface type and the record's state to decide whether to call the service and
 * whether to wait. Each InvokeX helper builds event args, fills them through BuildInParam and
 * calls the service that Execute stored in _ascService. When Invoke returns true, Execute suspends
 * the activity until a callback wakes it.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ElementExtend;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.Contracts;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.EnumStatus.ShareCenter;
using Kingdee.BOS.Workflow.Models.ShareCenter;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Kingdee.BOS.Scripting;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    /// <summary>
    /// 影像扫描对接
    /// </summary>
    [Serializable]
    [ActionEventType(default(ActionEventType))]
    [PropertyForm("WF_D_ImageInteractAction")]
    [Kingdee.BOS.Orm.DataEntity.DataEntityType]
    public class ImageInteractAction : InvokeOperationAction
    {
        /// <summary>
        /// 调用影像的接口
        /// </summary>
        [ComplexProperty]
        public InArgument<ASCInvokeInterface> InvokeInterface { get; set; }

        /// <summary>
        /// 内容扫描点{字段名或内容}
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillScanKey { get; set; }

        /// <summary>
        /// 内容扫描点{字段名}显示
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillScanName { get; set; }


        /// <summary>
        /// 单据责任部门{字段名或内容}
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillDepartKey { get; set; }

        /// <summary>
        /// 单据责任部门{字段名}显示
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillDepartName { get; set; }

        /// <summary>
        /// 单据责任人{字段名或内容}
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillUserKey { get; set; }

        /// <summary>
        /// 单据责任人{字段名}显示
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillUserName { get; set; }

        /// <summary>
        /// 单据金额{字段名或内容}
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillAmountKey { get; set; }

        /// <summary>
        /// 单据金额{字段名}显示
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillAmountName { get; set; }

        /// <summary>
        /// 单据日期{字段名或内容}
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillDateKey { get; set; }

        /// <summary>
        /// 单据日期{字段名}显示
        /// </summary>
        [ComplexProperty]
        public InArgument<String> BillDateName { get; set; }

        /// <summary>
        /// 是否重新扫描
        /// </summary>
        [ComplexProperty]
        public InArgument<bool> IsRescan { get; set; }

        /// <summary>
        /// Set at the start of every Execute and read by every InvokeX helper, so those helpers
        /// only work after Execute has assigned it.
        /// </summary>
        private IShareCenterService _ascService;

        public ImageInteractAction()
        {

        }

        /// <summary>
        /// 赋值方法
        /// </summary>
        /// <param name="consultElement"></param>
        /// <returns></returns>
        public override void Assign(WorkflowElement consultElement)
        {
            base.Assign(consultElement);

            var element = consultElement as ImageInteractAction;
            // Every image-specific argument, including IsRescan, is copied here after the
            // inherited settings; a new argument property must also be copied here or it is lost
            // when the element is assigned from another one.
            this.InvokeInterface = element.InvokeInterface;
            this.BillScanKey = element.BillScanKey;
            this.BillScanName = element.BillScanName;
            this.BillAmountKey = element.BillAmountKey;
            this.BillAmountName = element.BillAmountName;
            this.BillDateKey = element.BillDateKey;
            this.BillDateName = element.BillDateName;
            this.BillDepartKey = element.BillDepartKey;
            this.BillDepartName = element.BillDepartName;
            this.BillUserKey = element.BillUserKey;
            this.BillUserName = element.BillUserName;
            this.IsRescan = element.IsRescan;
        }

        /// <summary>
        /// 效验方法
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public override void Validate(ValidationStream stream)
        {
            base.Validate(stream);

            // The image check runs only below level 99; at 99 or above, only the base validation
            // applies.
            int level = (int)stream.ValidateLevel;
            if (level < 99)
            {
                // 启动扫描
                string invokeInterfaceType = this.InvokeInterface == null ? ((int)ASCInvokeInterface.StartScan).ToString() : this.InvokeInterface.GetConstValue<string>();
                if (invokeInterfaceType == ((int)ASCInvokeInterface.StartScan).ToString())
                {
                    // Only the scan point's display name is checked, not its key; when it is
                    // missing or empty a validation entry is added against this element instead of
                    // throwing.
                    string billScanName = this.BillScanName != null ? this.BillScanName.GetConstValue<string>() : "";
                    if (string.IsNullOrEmpty(billScanName))
                    {
                        var src = ResManager.LoadKDString("调用接口", "002529030032057", SubSystemType.WF);
                        var desc = ResManager.LoadKDString("调用启动单据扫描接口，必须配置扫描点。", "002529030032058", SubSystemType.WF);
                        stream.Append(this, src, desc);
                    }
                }
            }
        }

        protected override void Execute(ActionEventContext ctx)
        {
            // The service is fetched on every run, so each execution uses the service for the
            // current context.
            this._ascService = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<IShareCenterService>(ctx.BOSContext);
            bool executeInvoke = true;
            // When no operation is configured, or its number is blank, the image call runs
            // directly; otherwise it runs only if the base operation reports success.
            if (this.OperationNumber != null)
            {
                var operationNumber = this.OperationNumber.GetValue(ctx);
                if (!string.IsNullOrWhiteSpace(operationNumber))
                {
                    // 由于影像扫描对象执行需要在单据业务数据保存后才合理，因此如果存在调用操作的要求需要先执行操作后，再执行影像。
                    base.Execute(ctx);
                    executeInvoke = _invokeOperationSuccess;
                }
            }

            if (executeInvoke)
            {
                // A true result means the step must wait for an image callback, so the activity is
                // put to sleep; false lets the workflow carry on at once.
                bool isSleep = Invoke(ctx);

                if (isSleep)
                {
                    ctx.Sleep();
                }
            }

        }

        /// <summary>
        /// Returns whether to wait. It starts from "call the service and wait", then lets the
        /// record's State and the interface type narrow that. It may rewrite the interface type,
        /// which also sets the wake state stored on the activity row. When shouldInvokeService is
        /// true, it dispatches to one helper.
        /// </summary>
        private bool Invoke(ActionEventContext ctx)
        {
            var systemParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISystemParameterService>(ctx.BOSContext);
            var paramValue = systemParameterService.GetParamter(ctx.BOSContext, 0L, 0L, "ASC_SysParameter", "FUseImageSystem", 0L);
            // A null parameter, or any value other than "True" ignoring case, returns false before
            // any record is read or written, so the step neither calls the service nor sleeps.
            if (paramValue == null || !(paramValue.ToString()).EqualsIgnoreCase("True"))
            {
                // 未启用影像系统，不处理
                return false;
            }

            string invokeInterfaceType = this.InvokeInterface == null ? ((int)ASCInvokeInterface.StartScan).ToString() : this.InvokeInterface.GetConstValue<string>();
            // The configured value must be an integer string; a non-numeric value makes int.Parse
            // throw.
            int invokeInterfaceTypeInt = int.Parse(invokeInterfaceType);
            bool waitForCallback = true;
            bool shouldInvokeService = true;
            // reScan marks the single case where the record's State must be saved as Locked once
            // the rescan call succeeds.
            bool reScan = false;

            DynamicObject ascProc = null;
            string barcode = string.Empty;// 影像号

            #region 构建数据体

            string objectTypeId = ctx.BusinessInfo.GetForm().Id;
            // The form id and key pair identifies the bill here, in the lookup below and in the
            // lock table used by CreateProcInstAndActInst.
            string objectKeyValue = this.FormKey.GetValue(ctx);

            var metaService = ServiceHelper.GetService<IMetaDataService>();
            // The metadata is loaded once and reused to build activity rows and to save the
            // record.
            FormMetadata ascProcMeta = metaService.Load(ctx.BOSContext, "ASC_ProcInst", true) as FormMetadata;

            //查询流程实例体 仅为了获取单据号
            ascProc = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetShareCenterService(ctx.BOSContext).GetProcByFormKey(ctx.BOSContext, objectTypeId, objectKeyValue, true);
            if (ascProc != null)
            {
                // The image number comes from the record's BillNo, not from the bill itself; it
                // stays empty when no record exists yet.
                barcode = Convert.ToString(ascProc["BillNo"]);
                // A record with a process instance id was written by an earlier workflow step. A
                // record without one existed before the workflow reached this step.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(ascProc["ProcInstId"])))
                {
                    // 如果流程实例已记录（特殊处理时流程实例可能存在但没有记录流程实例编号，需要判断影像状态）
                    int currState = 0;
                    // If State does not parse as an integer, none of the branches run, and the
                    // defaults stand: the service is called with the configured type and the step
                    // waits.
                    if (int.TryParse(Convert.ToString(ascProc["State"]), out currState))
                    {
                        // 如果重新扫描参数为True，改为重新扫描，并将流程实例状态改为已锁定
                        if (invokeInterfaceTypeInt == (int)ASCInvokeInterface.StartScan
                            && this.IsRescan != null && this.IsRescan.GetValue(ctx)
                            && (currState == (int)ASCProcInstState.ReadyToArch || currState == (int)ASCProcInstState.ReArg))
                        {
                            // Example: StartScan is configured, IsRescan is true and State is
                            // ReadyToArch. The type becomes ReScan, the rescan is sent, the step
                            // waits, and after the call the record is saved as Locked.
                            shouldInvokeService = true;
                            waitForCallback = true;
                            reScan = true;
                            invokeInterfaceTypeInt = (int)ASCInvokeInterface.ReScan;
                        }
                        // 启动扫描时，如果已锁定则按重新扫描处理
                        else if (invokeInterfaceTypeInt == (int)ASCInvokeInterface.StartScan)
                        {
                            // A Locked record means a rescan is already pending, so StartScan
                            // becomes ReScan without calling the service again; shouldInvokeService is false.
                            // The step still sleeps for the result.
                            if (currState == (int)ASCProcInstState.Locked)
                            {
                                shouldInvokeService = false;
                                waitForCallback = true;
                                invokeInterfaceTypeInt = (int)ASCInvokeInterface.ReScan;
                            }
                            else if (currState != (int)ASCProcInstState.Canceled && currState != (int)ASCProcInstState.Started)
                            {
                                shouldInvokeService = false;
                                waitForCallback = false;
                            }
                        }
                        else if (invokeInterfaceTypeInt == (int)ASCInvokeInterface.ReScan)
                        {
                            // For a configured ReScan, Started or Locked means a scan is already
                            // in progress, so nothing is sent and the step waits. Started also
                            // turns the type back into StartScan, so the new activity row gets the
                            // ReadyToArch wake state instead of ReArg.
                            if (currState == (int)ASCProcInstState.Started
                                || currState == (int)ASCProcInstState.Locked)
                            {
                                shouldInvokeService = false;
                                waitForCallback = true;
                                if (currState == (int)ASCProcInstState.Started)
                                {
                                    invokeInterfaceTypeInt = (int)ASCInvokeInterface.StartScan;
                                }
                            }
                            else if (currState != (int)ASCProcInstState.ReadyToArch
                                && currState != (int)ASCProcInstState.ReArg
                                && currState != (int)ASCProcInstState.Finish)
                            {
                                // 其它状态都不允许
                                shouldInvokeService = false;
                                waitForCallback = false;
                            }
                        }
                    }
                }
                else
                {
                    // 启动前已扫描
                    int currState = 0;
                    // Only a configured StartScan with a parseable State is considered here; every
                    // other combination keeps the defaults.
                    if (int.TryParse(Convert.ToString(ascProc["State"]), out currState)
                        && invokeInterfaceTypeInt == (int)ASCInvokeInterface.StartScan)
                    {

                        // With rescan off and the images already at ReadyToArch or ReArg, a bill
                        // handled as FPY skips both the call and the wait. Other scan points still
                        // send the start scan.
                        if (this.IsRescan == null || !this.IsRescan.GetValue(ctx))// 未选择重新扫描
                        {
                            if (currState == (int)ASCProcInstState.ReadyToArch
                                || currState == (int)ASCProcInstState.ReArg)
                            {
                                // FPY 不能自动获取OCR
                                if (IsFPY(ctx))
                                {
                                    shouldInvokeService = false;
                                    waitForCallback = false;
                                }
                            }
                        }
                    }
                }
                // 完善实例体、活动体信息
                ascProc["ProcInstId"] = ctx.ProcessInstanceId;
                // Both branches bind the record to this process instance and append and save an
                // activity row, even when the service call is then skipped. The row's wake state
                // follows the possibly rewritten interface type.
                CreateActInst(ctx, ascProcMeta, ascProc, invokeInterfaceTypeInt);
            }
            else
            {
                // 构建流程实例体和活动实例体
                if (invokeInterfaceTypeInt == (int)ASCInvokeInterface.StartScan)
                {
                    // Only a start scan creates a new record. The image number is read back from
                    // it, and if it is empty the barcode check below throws.
                    ascProc = this.CreateProcInstAndActInst(ctx, ascProcMeta, invokeInterfaceTypeInt);
                    barcode = Convert.ToString(ascProc["BillNo"]);
                }
                else if (invokeInterfaceTypeInt == (int)ASCInvokeInterface.ReScan)
                {
                    // ReScan and CancelScan without a record still call the service, with an empty
                    // image number, and do not wait. No record or activity row is written for
                    // them.
                    shouldInvokeService = true;
                    waitForCallback = false;
                }
                else if (invokeInterfaceTypeInt == (int)ASCInvokeInterface.CancelScan)
                {
                    shouldInvokeService = true;
                    waitForCallback = false;
                }
                else
                {
                    // Any other type, for example LockImage, needs an existing record and fails
                    // here if the bill was never started.
                    var message = ResManager.LoadKDString("单据对应的影像号不存在！请确保前置节点已启动单据扫描。", "002529030032046", SubSystemType.WF);
                    throw new WorkflowException(message);
                }
            }

            if (shouldInvokeService)
            {
                // An empty image number is allowed only for CancelScan and ReScan, which matches
                // the no-record branches above.
                if (string.IsNullOrEmpty(barcode) && invokeInterfaceTypeInt != (int)ASCInvokeInterface.CancelScan && (invokeInterfaceTypeInt != (int)ASCInvokeInterface.ReScan))
                {

                    var message = ResManager.LoadKDString("影像号不能为空！", "002529030031803", SubSystemType.WF);
                    throw new WorkflowException(message);
                }

                // Types without a case, such as ConvertBase64, make no call, and the return value
                // keeps whatever was decided above.
                switch (invokeInterfaceTypeInt)
                {
                    case (int)ASCInvokeInterface.StartScan:
                        {
                            this.InvokeStartScan(ctx, barcode);
                            break;
                        }
                    case (int)ASCInvokeInterface.ReScan:
                        {
                            this.InvokeReScan(ctx, barcode);
                            if (reScan == true)
                            {
                                // The Locked state is saved only after InvokeReScan returns, so a
                                // failed call leaves the record unchanged. A later StartScan that
                                // finds Locked then waits without calling the service again.
                                ascProc["State"] = (int)ASCProcInstState.Locked;
                                var saveService = ServiceHelper.GetService<ISaveService>();
                                saveService.Save(ctx.BOSContext, ascProcMeta.BusinessInfo, new DynamicObject[] { ascProc });
                            }
                            break;
                        }
                    case (int)ASCInvokeInterface.LockImage:
                        {
                            // 归档影像
                            this.InvokeLockImage(ctx, barcode);
                            waitForCallback = false; // NOTE： 框架要求非原子操作均为false
                            break;
                        }
                    case (int)ASCInvokeInterface.CancelScan:
                        {
                            // 取消影像
                            this.InvokeCancelScan(ctx, barcode);
                            // Cancellation does not wait for a callback; the workflow continues as
                            // soon as the call returns.
                            waitForCallback = false;
                            break;
                        }
                    default:
                        break;
                }

            }

            #endregion
            // True only when the step must sleep until the image service reports back.
            return waitForCallback;
        }

        /// <summary>
        /// Returns true when the scan point, resolved with base-data numbers, equals FPY ignoring
        /// case. If it does not, the result depends on the FImageClass system parameter containing
        /// the fixed module string. A missing or blank scan key skips straight to the parameter
        /// check.
        /// </summary>
        private bool IsFPY(ActionEventContext ctx)
        {
            var scanDot = this.BillScanKey != null ? this.BillScanKey.GetValue(ctx) : String.Empty;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(scanDot))
            {
                var dynamicData = new WorkflowDynamicContext(ctx) { GetBaseNumber = true };
                // GetBaseNumber makes a base-data field resolve to its number rather than its
                // name, so a scan point field matches on its code.
                var scanDotValue = base.GetDynamicText(ctx, scanDot, dynamicData);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(scanDotValue) && scanDotValue.EqualsIgnoreCase("FPY"))
                {
                    return true;
                }
            }
            // 老版本的发票影像通过参数区分
            var systemParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISystemParameterService>(ctx.BOSContext);
            var paramValue = systemParameterService.GetParamter(ctx.BOSContext, 0L, 0L, "ASC_SysParameter", "FImageClass", 0L);
            var scanModule = ObjectUtils.Object2String(paramValue);
            // Object2String turns the parameter into text; the text is trimmed and checked for the
            // module string anywhere within it.
            if (scanModule.Trim().Contains("Kingdee.BOS.Workflow.ImageCenter.FPY"))
            {
                // FPY 在ASC_SysParameter中配置
                return true;
            }
            return false;
        }

        /// <summary>
        /// 启动影像扫描
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barcode"></param>
        private void InvokeStartScan(ActionEventContext ctx, string barcode)
        {
            // The bill's own number is separate from the image number passed in. Without a
            // bill-number field, a loaded bill or a non-blank value, the method throws before any
            // service call.
            var billNo = string.Empty;
            var field = ctx.BusinessInfo.GetBillNoField();
            if (field != null && ctx.BOSBill != null)
            {
                billNo = Convert.ToString(field.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject));
            }
            if (string.IsNullOrWhiteSpace(billNo))
            {
                throw new Exception(ResManager.LoadKDString("传入参数错误，单据编码不能为空。", "002529000004416", SubSystemType.WF));
            }
            // Each key is either a field name or literal text; an unset argument becomes an empty
            // string, which later selects the default value.
            string scanDot = this.BillScanKey != null ? this.BillScanKey.GetValue(ctx) : "";
            string depart = this.BillDepartKey != null ? this.BillDepartKey.GetValue(ctx) : "";
            string user = this.BillUserKey != null ? this.BillUserKey.GetValue(ctx) : "";
            string date = this.BillDateKey != null ? this.BillDateKey.GetValue(ctx) : "";
            string amount = this.BillAmountKey != null ? this.BillAmountKey.GetValue(ctx) : "";
            var dynamicDataCtx = new WorkflowDynamicContext(ctx);
            // Two resolution contexts are used. The base-number one is for the scan point and the
            // department, so base-data fields give their numbers. User, date and amount resolve
            // with the plain context.
            var dynamicDataBaseNumberCtx = new WorkflowDynamicContext(ctx) { GetBaseNumber = true };
            ASCImageStartScanInArgs imageStartScanInArgs = new ASCImageStartScanInArgs();

            var scanDotValue = base.GetDynamicText(ctx, scanDot, dynamicDataBaseNumberCtx);
            DateTime systemDateTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext);

            #region 校验数据体
            // An empty resolved scan point falls back to FPY when FImageClass contains the module
            // string. Otherwise the method throws, naming the configured key so the setting can be
            // found.
            if (string.IsNullOrWhiteSpace(scanDotValue))
            {
                var systemParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetService<ISystemParameterService>(ctx.BOSContext);
                var paramValue = systemParameterService.GetParamter(ctx.BOSContext, 0L, 0L, "ASC_SysParameter", "FImageClass", 0L);
                var scanModule = Convert.ToString(paramValue);
                if (scanModule.Trim().Contains("Kingdee.BOS.Workflow.ImageCenter.FPY"))
                {
                    // 兼容老版本发票影像,FPY在ASC_SysParameter中配置
                    scanDotValue = "FPY";
                }
                else
                {
                    var emptyScanDotMessage = string.Format(ResManager.LoadKDString("传入参数错误，扫描点不能为空。配置的扫描点字段是[{0}]", "002529000004417", SubSystemType.WF), scanDot);
                    throw new Exception(emptyScanDotMessage);
                }
            }
            imageStartScanInArgs.Barcode = barcode;
            imageStartScanInArgs.DynamicData.ObjectBillNo = billNo;
            imageStartScanInArgs.DynamicData.Scan = scanDotValue;

            // NOTE 单据责任人、部门支持单据字段，如果是文本直接传递
            imageStartScanInArgs.DynamicData.User = !string.IsNullOrEmpty(user) ? base.GetDynamicText(ctx, user, dynamicDataCtx) : ctx.BOSContext.UserName;
            imageStartScanInArgs.DynamicData.Date = !string.IsNullOrEmpty(date) ? this.GetDynamicText(ctx, date, dynamicDataCtx) : systemDateTime.ToString("yyyy-MM-dd");
            imageStartScanInArgs.DynamicData.Amount = !string.IsNullOrEmpty(amount) ? this.GetDynamicText(ctx, amount, dynamicDataCtx) : "0";
            imageStartScanInArgs.DynamicData.Depart = !string.IsNullOrEmpty(depart) ? this.GetDynamicText(ctx, depart, dynamicDataBaseNumberCtx) : "";

            // 以下为非必填字段
            try
            {
                // Failing to read the data source is ignored, and the field keeps its default.
                imageStartScanInArgs.DynamicData.DataSource = ctx.BOSContext.DBId;
            }
            catch
            {
            }

            // 在影像中增加公司编码 以方便影像类进一步处理 如单据可能存在多级依赖
            try
            {
                // CompanyCode is cleared first, so any failure that follows leaves it empty.
                // Failures, including a missing bill, are logged rather than thrown. Only the main
                // organisation's own Number is sent, never the numbers of parent organisations.
                imageStartScanInArgs.DynamicData.CompanyCode = string.Empty;
                var primaryOrgField = ctx.BusinessInfo.MainOrgField;
                if (primaryOrgField != null)
                {
                    DynamicObject organize = primaryOrgField.DynamicProperty.GetValue(ctx.BOSBill.ActiveObject) as DynamicObject;
                    if (organize != null && organize.Contains("Number"))
                    {
                        // 对于多级组织也只取一层编码
                        imageStartScanInArgs.DynamicData.CompanyCode = (organize["Number"] ?? string.Empty).ToString();
                    }
                }
            }
            catch (Exception exc)
            {
                LoggerWithContext.Error(ctx.BOSContext, "WF", exc.Message + "\r\n" + exc.StackTrace, exc);
            }

            ASCImageStartScanEventArgs imageStartScanEventArgs = new ASCImageStartScanEventArgs();
            imageStartScanEventArgs.InList.Add(imageStartScanInArgs);
            // BuildInParam must run after the in-argument has been added, because it only fills
            // items already in InList.
            this.BuildInParam(ctx, imageStartScanEventArgs);

            #endregion
            _ascService.InvokeStartScan(ctx.BOSContext, imageStartScanEventArgs); // 是非原子操作
        }

        /// <summary>
        /// 归档影像
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barcode"></param>
        private void InvokeLockImage(ActionEventContext ctx, string barcode)
        {
            // The archive record is saved only after InvokeLockImage returns, so it is always
            // written as a success. If the call throws, no record is saved.
            ASCImageLockImageEventArgs imageLockImageEventArgs = new ASCImageLockImageEventArgs();
            imageLockImageEventArgs.InList.Add(new ASCImageLockImageInArgs
            {
                Barcode = barcode
            });
            this.BuildInParam(ctx, imageLockImageEventArgs);
            _ascService.InvokeLockImage(ctx.BOSContext, imageLockImageEventArgs);// 非原子操作

            // 归档影像时写一笔记录
            var log = new ASCInterfaceLog
            {
                UserId = ctx.BOSContext.UserId,
                CreateDate = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<ITimeService>(ctx.BOSContext).GetSystemDateTime(ctx.BOSContext),
                InterfaceGroup = ASCInterfaceGroup.Input,
                InterfaceNumber = "ASCLockImage",
                InterfaceName = ResManager.LoadKDString("工作流影像归档", "002529000004906", SubSystemType.WF),
                InArg = string.Empty,
                IsSuccess = true
            };

            Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<ISaveService>(ctx.BOSContext).Save(ctx.BOSContext, new DynamicObject[] { log });
        }

        /// <summary>
        /// 驳回影像
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barcode"></param>
        private void InvokeReScan(ActionEventContext ctx, string barcode)
        {
            // A rescan sends a fixed localized remark along with the image number, and the same
            // context fields as every other call.
            var defaultMsg = ResManager.LoadKDString("流程被驳回到扫描节点", "002529030031811", SubSystemType.WF);
            ASCImageReScanEventArgs imageReScanEventArgs = new ASCImageReScanEventArgs();
            imageReScanEventArgs.InList.Add(new ASCImageReScanInArgs
            {
                Barcode = barcode,
                Remark = defaultMsg
            });
            this.BuildInParam(ctx, imageReScanEventArgs);
            _ascService.InvokeReScan(ctx.BOSContext, imageReScanEventArgs);
        }

        /// <summary>
        /// 取消影像
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barcode"></param>
        private void InvokeCancelScan(ActionEventContext ctx, string barcode)
        {
            // The cancel request sends a fixed localized termination remark and no other details
            // from the bill.
            var defaultMsg = ResManager.LoadKDString("流程被终止", "002529030031819", SubSystemType.WF);
            ASCImageCancelScanEventArgs imageCancelScanEventArgs = new ASCImageCancelScanEventArgs();
            imageCancelScanEventArgs.InList.Add(new ASCImageCancelScanInArgs
            {
                Barcode = barcode,
                Remark = defaultMsg
            });
            this.BuildInParam(ctx, imageCancelScanEventArgs);
            _ascService.InvokeCancelScan(ctx.BOSContext, imageCancelScanEventArgs);
        }

        /// <summary>
        /// 获取影像URL
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barcode"></param>
        private void InvokeGetScanUrl(ActionEventContext ctx, string barcode)
        {
            // Builds a URL request with the same remark text as a rescan and returns nothing from
            // the service call.
            var defaultMsg = ResManager.LoadKDString("流程被驳回到扫描节点", "002529030031811", SubSystemType.WF);
            ASCImageGetScanUrlEventArgs imageGetScanUrlEventArgs = new ASCImageGetScanUrlEventArgs();
            imageGetScanUrlEventArgs.InList.Add(new ASCImageGetScanUrlInArgs
            {
                Barcode = barcode,
                Remark = defaultMsg
            });
            this.BuildInParam(ctx, imageGetScanUrlEventArgs);
            _ascService.InvokeGetScanUrl(ctx.BOSContext, imageGetScanUrlEventArgs);
        }

        /// <summary>
        /// 构建实例体和活动实例体
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ascProcMeta"></param>
        /// <param name="invokeInterfaceType"></param>
        /// <returns>返回流程实例体</returns>
        private DynamicObject CreateProcInstAndActInst(ActionEventContext ctx, FormMetadata ascProcMeta, int invokeInterfaceType)
        {
            // A lock row in its own table serialises record creation for one bill. The row is
            // inserted outside the ambient transaction. Inside a required transaction its counter
            // is then incremented, which holds a row lock until commit. The record is re-read
            // under that lock, so concurrent callers for the same bill reuse one record instead of
            // each creating one.
            string objectTypeId = ctx.BusinessInfo.GetForm().Id;
            string objectKeyValue = this.FormKey.GetValue(ctx);
            DateTime systemDateTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx.BOSContext);
            var saveService = ServiceHelper.GetService<ISaveService>();
            // 使用悲观锁
            var error = string.Empty;
            var fid = 0;
            try
            {
                // 对单据锁定（同一事务中单据操作禁止修改原锁定数据）
                using (new KDTransactionScope(TransactionScopeOption.Suppress))
                {
                    var dbServ = ServiceHelper.GetService<IDBService>();
                    fid = dbServ.GetSequenceInt32(ctx.BOSContext, "T_ASC_PROCINSTLOCKER", 1).FirstOrDefault();
                    List<SqlParam> sqlParamSaveLock = new List<SqlParam>()
                    {
                        new SqlParam("@FID", KDDbType.Int32, fid),
                        new SqlParam("@FOBJECTTYPEID", KDDbType.AnsiString, objectTypeId),
                        new SqlParam("@FOBJECTKEYVALUE", KDDbType.AnsiString, objectKeyValue)
                    };
                    DBUtils.Execute(ctx.BOSContext, "INSERT INTO T_ASC_PROCINSTLOCKER (FID,FOBJECTTYPEID, FOBJECTKEYVALUE, FCREATEDATE) VALUES (@FID, @FOBJECTTYPEID, @FOBJECTKEYVALUE, GETDATE())", sqlParamSaveLock);
                }
            }
            catch (Exception exc)
            {
                var kdException = exc as KDException;
                if (kdException == null)
                {
                    kdException = new KDException("ImageInteractAction", exc.Message, exc, true);
                }
                error = kdException.GetErrorInfo();
                SqlParam[] sqlParamCheckLock = new SqlParam[]{
                    new SqlParam("@FOBJECTTYPEID", KDDbType.AnsiString, objectTypeId),
                    new SqlParam("@FOBJECTKEYVALUE", KDDbType.AnsiString, objectKeyValue)
                };
                fid = DBUtils.ExecuteScalar<int>(ctx.BOSContext, "SELECT FID FROM T_ASC_PROCINSTLOCKER WHERE FOBJECTTYPEID = @FOBJECTTYPEID AND FOBJECTKEYVALUE = @FOBJECTKEYVALUE", 0, sqlParamCheckLock);

                if (fid <= 0)
                {
                    throw new KDException("WF", "CreateProcInstAndActInst.InsertLockInfo：" + error);
                }
            }

            using (KDTransactionScope tx = new KDTransactionScope(TransactionScopeOption.Required))
            {
                List<SqlParam> sqlParamLocking = new List<SqlParam>()
                {
                    new SqlParam("@FID", KDDbType.Int32, fid)
                };
                // The update takes a row lock that lasts until the transaction ends, so a second
                // caller for the same bill blocks here until the first commits. No updated row
                // means the lock row is missing.
                var result = DBUtils.Execute(ctx.BOSContext, "UPDATE T_ASC_PROCINSTLOCKER SET FSTATE = FSTATE + 1 WHERE FID = @FID", sqlParamLocking);
                if (result <= 0)
                {
                    throw new KDException("WF", "CreateProcInstAndActInst.UpdateLockInfo：" + error);
                }

                // The record is looked up again while the lock is held, so a record committed by
                // another caller in the meantime is reused.
                var ascProc = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetShareCenterService(ctx.BOSContext).GetProcByFormKey(ctx.BOSContext, objectTypeId, objectKeyValue, true);
                if (ascProc == null)
                {
                    ascProc = new DynamicObject(ascProcMeta.BusinessInfo.GetDynamicObjectType());
                }
                ascProc["ProcInstId"] = ctx.ProcessInstanceId;
                ascProc["ObjectTypeId_Id"] = ctx.BusinessInfo.GetForm().Id;
                ascProc["ObjectKeyValue"] = this.FormKey.GetValue(ctx);
                // Starting overwrites the state of a reused record, so earlier image progress on
                // it is reset to Started.
                ascProc["State"] = ASCProcInstState.Started;
                ascProc["CreateDate"] = systemDateTime;

                //构建活动实例体
                DynamicObjectType entityType = ascProcMeta.BusinessInfo.GetEntity("FEntity").DynamicObjectType;
                DynamicObject ascAct = new DynamicObject(entityType);
                ascAct["ActInstId"] = ctx.ActivityInstanceId;
                ascAct["Status"] = ASCActInstState.Started;
                // The wake state tells the later callback which state should resume this activity;
                // see GetActWakeupState.
                ascAct["WakeupState"] = GetActWakeupState(invokeInterfaceType);

                DynamicObjectCollection entityRows = ascProc["ActInst"] as DynamicObjectCollection;
                entityRows.Add(ascAct);

                saveService.Save(ctx.BOSContext, ascProcMeta.BusinessInfo, new DynamicObject[] { ascProc });
                // Without Complete, disposing the scope rolls back both the counter increment and
                // the saved record.
                tx.Complete();
                return ascProc;
            }
        }

        /// <summary>
        /// Builds the same activity row as CreateProcInstAndActInst, but without the lock or a
        /// transaction of its own. It saves the whole record, so the caller's change to ProcInstId
        /// is persisted too.
        /// </summary>
        private void CreateActInst(ActionEventContext ctx, FormMetadata ascProcMeta, DynamicObject ascProcInst, int invokeInterfaceType)
        {
            DynamicObjectType entityType = ascProcMeta.BusinessInfo.GetEntity("FEntity").DynamicObjectType;
            DynamicObject ascAct = new DynamicObject(entityType);
            ascAct["ActInstId"] = ctx.ActivityInstanceId;
            ascAct["Status"] = ASCActInstState.Started;
            ascAct["WakeupState"] = GetActWakeupState(invokeInterfaceType);

            DynamicObjectCollection entityRows = ascProcInst["ActInst"] as DynamicObjectCollection;
            entityRows.Add(ascAct);
            var saveService = ServiceHelper.GetService<ISaveService>();
            saveService.Save(ctx.BOSContext, ascProcMeta.BusinessInfo, new DynamicObject[] { ascProcInst });
        }

        /// <summary>
        /// 根据接口编码获取活动唤醒状态值
        /// </summary>
        /// <param name="invokeInterfaceType"></param>
        /// <returns></returns>
        private ASCProcInstState GetActWakeupState(int invokeInterfaceType)
        {
            // Maps the interface type to the wake state stored on the activity row: StartScan
            // gives ReadyToArch, ReScan gives ReArg, ConvertBase64 gives Retry, and both LockImage
            // and CancelScan give Canceled. Unlisted types keep ReadyToArch.
            ASCProcInstState actWakeupState = ASCProcInstState.ReadyToArch;
            switch (invokeInterfaceType)
            {
                case (int)ASCInvokeInterface.StartScan:
                    actWakeupState = ASCProcInstState.ReadyToArch;
                    break;
                case (int)ASCInvokeInterface.ReScan:
                    actWakeupState = ASCProcInstState.ReArg;
                    break;
                case (int)ASCInvokeInterface.ConvertBase64:
                    actWakeupState = ASCProcInstState.Retry;
                    break;
                case (int)ASCInvokeInterface.LockImage:
                    actWakeupState = ASCProcInstState.Canceled;
                    break;
                case (int)ASCInvokeInterface.CancelScan:
                    actWakeupState = ASCProcInstState.Canceled;
                    break;
                default:
                    break;
            }
            return actWakeupState;
        }

        /// <summary>
        /// 构建参数数据体
        /// </summary>
        /// <typeparam name="In"></typeparam>
        /// <typeparam name="Out"></typeparam>
        /// <param name="ctx"></param>
        /// <param name="arg"></param>
        private void BuildInParam<In, Out>(ActionEventContext ctx, ASCImageBaseEventArgs<In, Out> arg) where In : ASCImageBaseInArgs where Out : ASCImageBaseOutArgs
        {
            // A null InList is skipped. Every item gets the same form id, key, process version,
            // process instance and activity instance. ObjectData is null when no bill is loaded.
            if (arg.InList != null)
            {
                foreach (In item in arg.InList)
                {
                    ASCImageBaseInArgs imageMethodInArg = item;
                    imageMethodInArg.InContext.ObjectTypeId = ctx.BusinessInfo.GetForm().Id;
                    imageMethodInArg.InContext.ObjectKeyValue = this.FormKey.GetValue(ctx);

                    imageMethodInArg.InContext.ObjectData = ctx.BOSBill != null ? ctx.BOSBill.ActiveObject : null;

                    imageMethodInArg.InContext.ProcessVersionId = ctx.ProcessId;
                    imageMethodInArg.InContext.ProcessInstanceId = ctx.ProcessInstanceId;
                    imageMethodInArg.InContext.ActivityInstanceId = ctx.ActivityInstanceId;
                }
            }
        }

        /// <summary>
        /// The base execution log is used only when a non-blank operation number is set. Otherwise,
        /// or if the base returns null, a new object is used. Either way the entry is tagged with
        /// this action's type.
        /// </summary>
        protected override JSONObject GetExecuteLog(ActionEventContext ctx)
        {
            JSONObject log = null;
            //影像对接如果没有配置单据操作的情况下，不做日志信息记录
            if (this.OperationNumber != null)
            {
                var operationNumber = this.OperationNumber.GetValue(ctx);
                if (!string.IsNullOrWhiteSpace(operationNumber))
                {
                    log = base.GetExecuteLog(ctx);
                }
            }
            if (log == null)
            {
                log = new JSONObject();
            }

            log.Add("ActionType", "ImageInteractAction");
            return log;
        }
    }
}
