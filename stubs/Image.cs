// Stand-in for the platform (host): the image (scan) system that a share centre works with. The
// image system is an outside server that is not rebuilt: what it was asked goes to an outbox and
// it answers success; its callback after a scan is a host call. The image process records
// (ASC_ProcInst) are kept as bills. Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.ShareCenter.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models.EnumStatus.ShareCenter;

namespace Kingdee.BOS.Workflow.Models.EnumStatus.ShareCenter
{
    /// <summary>The call made to the image system; the designer keeps it as its number in text.</summary>
    public enum ASCInvokeInterface { StartScan = 1, ReScan = 2, LockImage = 3, CancelScan = 4, ConvertBase64 = 5 }

    public enum ASCProcInstState { Started = 1, ReadyToArch = 2, ReArg = 3, Locked = 4, Canceled = 5, Finish = 6, Retry = 7 }

    public enum ASCActInstState { Started = 1, Finished = 2 }

    public enum ASCInterfaceGroup { Input = 1, Output = 2 }
}

namespace Kingdee.BOS.Workflow.Models.ShareCenter
{
    /// <summary>A call to the image system, stored as a record.</summary>
    public class ASCInterfaceLog : DynamicObject
    {
        public static readonly DynamicObjectType ASCInterfaceLogType = DynamicObjectType.Open("T_ASC_INTERFACELOG");

        public ASCInterfaceLog() : base(ASCInterfaceLogType) { }

        public long UserId { get { return (long)(this["UserId"] ?? 0L); } set { this["UserId"] = value; } }
        public DateTime CreateDate { get { return (DateTime)(this["CreateDate"] ?? DateTime.MinValue); } set { this["CreateDate"] = value; } }
        public ASCInterfaceGroup InterfaceGroup { get { return (ASCInterfaceGroup)(this["InterfaceGroup"] ?? ASCInterfaceGroup.Input); } set { this["InterfaceGroup"] = value; } }
        public string InterfaceNumber { get { return (string)this["InterfaceNumber"]; } set { this["InterfaceNumber"] = value; } }
        public string InterfaceName { get { return (string)this["InterfaceName"]; } set { this["InterfaceName"] = value; } }
        public string InArg { get { return (string)this["InArg"]; } set { this["InArg"] = value; } }
        public bool IsSuccess { get { return (bool)(this["IsSuccess"] ?? false); } set { this["IsSuccess"] = value; } }
    }
}

namespace Kingdee.BOS.Core.ShareCenter.PlugIn.Args
{
    /// <summary>Where a call comes from, so that the image system's callback finds the activity.</summary>
    public class ASCImageInContext
    {
        public string ObjectTypeId { get; set; }
        public string ObjectKeyValue { get; set; }
        public DynamicObject ObjectData { get; set; }
        public string ProcessVersionId { get; set; }
        public string ProcessInstanceId { get; set; }
        public string ActivityInstanceId { get; set; }
    }

    public class ASCImageBaseInArgs
    {
        public string Barcode { get; set; }
        public ASCImageInContext InContext { get; } = new ASCImageInContext();
    }

    public class ASCImageBaseOutArgs
    {
        public string Barcode { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }

    public abstract class ASCImageBaseEventArgs<In, Out> where In : ASCImageBaseInArgs where Out : ASCImageBaseOutArgs
    {
        public List<In> InList { get; } = new List<In>();
        public List<Out> OutList { get; } = new List<Out>();
    }

    /// <summary>The bill's data for the scan: number, scan point, user, date, amount, department ...</summary>
    public class ASCImageDynamicData
    {
        public string ObjectBillNo { get; set; }
        public string Scan { get; set; }
        public string User { get; set; }
        public string Date { get; set; }
        public string Amount { get; set; }
        public string Depart { get; set; }
        public string DataSource { get; set; }
        public string CompanyCode { get; set; }
    }

    public class ASCImageStartScanInArgs : ASCImageBaseInArgs
    {
        public ASCImageDynamicData DynamicData { get; } = new ASCImageDynamicData();
    }

    public class ASCImageReScanInArgs : ASCImageBaseInArgs { public string Remark { get; set; } }

    public class ASCImageCancelScanInArgs : ASCImageBaseInArgs { public string Remark { get; set; } }

    public class ASCImageGetScanUrlInArgs : ASCImageBaseInArgs { public string Remark { get; set; } }

    public class ASCImageLockImageInArgs : ASCImageBaseInArgs { }

    public class ASCImageStartScanEventArgs : ASCImageBaseEventArgs<ASCImageStartScanInArgs, ASCImageBaseOutArgs> { }

    public class ASCImageReScanEventArgs : ASCImageBaseEventArgs<ASCImageReScanInArgs, ASCImageBaseOutArgs> { }

    public class ASCImageCancelScanEventArgs : ASCImageBaseEventArgs<ASCImageCancelScanInArgs, ASCImageBaseOutArgs> { }

    public class ASCImageGetScanUrlEventArgs : ASCImageBaseEventArgs<ASCImageGetScanUrlInArgs, ASCImageBaseOutArgs> { }

    public class ASCImageLockImageEventArgs : ASCImageBaseEventArgs<ASCImageLockImageInArgs, ASCImageBaseOutArgs> { }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    public partial interface IShareCenterService
    {
        /// <summary>The image process record of a bill, or null.</summary>
        DynamicObject GetProcByFormKey(Context ctx, string objectTypeId, string objectKeyValue, bool loadActInst);
        void InvokeStartScan(Context ctx, ASCImageStartScanEventArgs args);
        void InvokeReScan(Context ctx, ASCImageReScanEventArgs args);
        void InvokeCancelScan(Context ctx, ASCImageCancelScanEventArgs args);
        void InvokeGetScanUrl(Context ctx, ASCImageGetScanUrlEventArgs args);
        void InvokeLockImage(Context ctx, ASCImageLockImageEventArgs args);
    }
}

namespace Host
{
    /// <summary>One call to the image system: the interface and what it was given.</summary>
    public class ImageCall
    {
        public string Interface { get; set; }
        public ASCImageBaseInArgs Args { get; set; }

        public override string ToString()
        {
            var data = (Args as ASCImageStartScanInArgs)?.DynamicData;
            string remark = (Args as ASCImageReScanInArgs)?.Remark ?? (Args as ASCImageCancelScanInArgs)?.Remark;
            return Interface + " barcode=" + Args.Barcode + " bill=" + Args.InContext.ObjectTypeId + "/" + Args.InContext.ObjectKeyValue
                + (data != null ? " no=" + data.ObjectBillNo + " scan=" + data.Scan + " user=" + data.User + " date=" + data.Date + " amount=" + data.Amount + " depart=" + data.Depart : "")
                + (remark != null ? " remark=" + remark : "");
        }
    }

    /// <summary>The image system: its outbox, the image process records, and its callback.</summary>
    public static class ImageSystem
    {
        public const string ProcFormId = "ASC_ProcInst";
        public static readonly List<ImageCall> Outbox = new List<ImageCall>();

        internal static void Register()
        {
            var info = new BusinessInfo(ProcFormId, "影像流程实例") { BillNoFieldKey = "FBillNo" };
            info.AddField(new Field("FBillNo", "BillNo"));
            info.AddField(new Field("FProcInstId", "ProcInstId"));
            info.AddField(new Field("FObjectTypeId", "ObjectTypeId_Id"));
            info.AddField(new Field("FObjectKeyValue", "ObjectKeyValue"));
            info.AddField(new Field("FState", "State"));
            info.AddField(new Field("FCreateDate", "CreateDate"));
            info.AddEntity(new EntryEntity { Key = "FEntity", EntryName = "ActInst" });
            info.AddField(new Field("FActInstId", "ActInstId"), "FEntity");
            info.AddField(new Field("FStatus", "Status"), "FEntity");
            info.AddField(new Field("FWakeupState", "WakeupState"), "FEntity");
            Platform.AddForm(info);
            Operations.NumberPrefixes[ProcFormId] = "IMG";
        }

        internal static void Record(string name, IEnumerable<ASCImageBaseInArgs> args)
        {
            lock (Outbox) foreach (var arg in args) Outbox.Add(new ImageCall { Interface = name, Args = arg });
        }

        /// <summary>The image process records, as stored.</summary>
        public static List<DynamicObject> Records()
        {
            System.Collections.Concurrent.ConcurrentDictionary<string, DynamicObject> bills;
            if (!Platform.Bills.TryGetValue(ProcFormId, out bills)) return new List<DynamicObject>();
            return bills.Keys.Select(id => Platform.LoadBill(ProcFormId, id)).Where(b => b != null).ToList();
        }

        /// <summary>
        /// The image system's callback once the bill is scanned: the record takes the state that the
        /// waiting activities asked for, their rows finish, and the activities are woken.
        /// </summary>
        public static int ScanDone(string barcode)
        {
            var record = Records().FirstOrDefault(r => ObjectUtils.Object2String(r["BillNo"]) == barcode);
            if (record == null) return 0;
            var waiting = ((DynamicObjectCollection)record["ActInst"]).Where(a => ObjectUtils.Object2Int(a["Status"]) == (int)ASCActInstState.Started).ToList();
            foreach (var row in waiting)
            {
                record["State"] = row["WakeupState"];
                row["Status"] = (int)ASCActInstState.Finished;
            }
            Platform.SaveBill(record);
            return waiting.Count(row => WorkflowEngine.Wakeup(ObjectUtils.Object2String(row["ActInstId"])));
        }
    }

    internal partial class AssignmentService
    {
        public DynamicObject GetProcByFormKey(Context ctx, string objectTypeId, string objectKeyValue, bool loadActInst)
        {
            return ImageSystem.Records().FirstOrDefault(r => ObjectUtils.Object2String(r["ObjectTypeId_Id"]) == objectTypeId && ObjectUtils.Object2String(r["ObjectKeyValue"]) == objectKeyValue);
        }

        /// <summary>
        /// Like the four Invoke methods below, this only adds each entry of InList to the Outbox.
        /// No request leaves the host and OutList stays empty, so no success or message comes back
        /// for any barcode. The platform's service passes these calls on to the outside image
        /// system instead.
        /// </summary>
        public void InvokeStartScan(Context ctx, ASCImageStartScanEventArgs args) { ImageSystem.Record("StartScan", args.InList); }

        public void InvokeReScan(Context ctx, ASCImageReScanEventArgs args) { ImageSystem.Record("ReScan", args.InList); }

        public void InvokeCancelScan(Context ctx, ASCImageCancelScanEventArgs args) { ImageSystem.Record("CancelScan", args.InList); }

        public void InvokeGetScanUrl(Context ctx, ASCImageGetScanUrlEventArgs args) { ImageSystem.Record("GetScanUrl", args.InList); }

        public void InvokeLockImage(Context ctx, ASCImageLockImageEventArgs args) { ImageSystem.Record("LockImage", args.InList); }
    }
}
