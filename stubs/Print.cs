// Stand-in for the platform's bill view and print export (host): a bill opened in a view by its
// form and key, and the print renderer, which is not rebuilt: it records what it was asked to
// export and writes a plain-text file built from the bill's fields. Not the product's code; only
// what src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Import;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.Metadata
{
    public enum OperationStatus { ADDNEW, EDIT, VIEW }

    public enum CreateFrom { Default }

    /// <summary>The layout of a form; the stand-in's forms have one, named after the form.</summary>
    public class LayoutInfo
    {
        public string Id { get; set; }
    }

    public static class FormMetadataExtensions
    {
        public static LayoutInfo GetLayoutInfo(this FormMetadata metadata) { return new LayoutInfo { Id = metadata.Id }; }

        /// <summary>The services a view of the form runs with; the stand-in's forms have none beyond the bill's own.</summary>
        public static FormServiceProvider GetFormServiceProvider(this Kingdee.BOS.Core.Metadata.FormElement.Form form, bool isList) { return new FormServiceProvider(form.Id); }

        /// <summary>The plug-ins of the form; the stand-in's forms have none.</summary>
        public static List<object> CreateFormPlugIns(this Kingdee.BOS.Core.Metadata.FormElement.Form form) { return new List<object>(); }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public static class FormConst
    {
        public const string PlugIns = "PlugIns";
    }

    public class FormServiceProvider
    {
        public FormServiceProvider(string formId) { FormId = formId; }
        public string FormId { get; }
    }

    /// <summary>A bill opened in a view.</summary>
    public interface IDynamicFormView
    {
        string PageId { get; }
        BusinessInfo BillBusinessInfo { get; }
    }

    /// <summary>What the platform does with a view: open, load, print and export.</summary>
    public interface IDynamicFormViewService : IDisposable
    {
        void Initialize(BillOpenParameter param, FormServiceProvider provider);
        void LoadData();
        void ExportNotePrintWithOption(PrintExportInfo info, object option);
        /// <summary>Exports by an Excel template; returns the file's path relative to the application's folder.</summary>
        string GetExcelExportFile(LoginExcelPrintParam param);
    }
}

namespace Kingdee.BOS.Core.Import
{
    /// <summary>A view opened without a page: it is registered as a session while it prints.</summary>
    public interface IImportView
    {
        void AddViewSession();
        void RemoveViewSession();
    }
}

namespace Kingdee.BOS.Core.Bill
{
    /// <summary>How a bill is opened in a view.</summary>
    public class BillOpenParameter
    {
        private readonly Dictionary<string, object> _custom = new Dictionary<string, object>();

        public BillOpenParameter(string formId, string layoutId)
        {
            FormId = formId;
            LayoutId = layoutId;
        }

        public string FormId { get; }
        public string LayoutId { get; }
        public Context Context { get; set; }
        public string PageId { get; set; }
        public OperationStatus Status { get; set; }
        public CreateFrom CreateFrom { get; set; }
        public string DefaultBillTypeId { get; set; }
        public object PkValue { get; set; }
        public FormMetadata FormMetaData { get; set; }
        public string ServiceName { get; set; }

        public void SetCustomParameter(string key, object value) { _custom[key] = value; }
    }
}

namespace Kingdee.BOS.Core.NotePrint
{
    public enum ExportFileType { PDF, XLS, XLSX }

    public enum ExportType { FromView }

    public enum ExportSourceType { Normal, ViewMessage }

    public enum ExcelPrintAction { ExportFile }

    public class ExportFileInfo
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }

    /// <summary>A request to print bills with note templates and export the prints to a file.</summary>
    public class PrintExportInfo
    {
        public string PageId { get; set; }
        public string FormId { get; set; }
        public List<string> BillIds { get; set; }
        public List<string> TemplateIds { get; set; }
        public List<string> SortStrs { get; set; }
        public ExportFileType FileType { get; set; }
        public ExportType ExportType { get; set; }
        public ExportSourceType SourceType { get; set; }
        /// <summary>Where to write the export.</summary>
        public string FilePath { get; set; }
        /// <summary>The files written, filled in by the export.</summary>
        public List<ExportFileInfo> ExportFileInfos { get; set; }

        public override string ToString()
        {
            return FormId + " " + string.Join(",", BillIds ?? new List<string>()) + " by note template " + string.Join(",", TemplateIds ?? new List<string>()) + " as " + FileType + " -> " + Path.GetFileName(FilePath);
        }
    }

    /// <summary>A request to print by an Excel template.</summary>
    public class LoginExcelPrintParam
    {
        public string ActionNumber { get; set; }
        public ExcelPrintAction ActionType { get; set; }
        public int EnableWps { get; set; }
        public string PageId { get; set; }
        public string FormId { get; set; }
        public JSONObject PrintParam { get; set; }

        public override string ToString()
        {
            return FormId + " by Excel template " + KDObjectConverter.SerializeObject(PrintParam);
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class SequentialGuid
    {
        public static Guid NewGuid() { return Guid.NewGuid(); }
    }
}

namespace Kingdee.BOS.Web.Import
{
    /// <summary>
    /// The bill view that prints without a page (src/ looks it up by its assembly-qualified name).
    /// It loads the bill from the host's store; printing writes the bill's head fields as text.
    /// </summary>
    public class ImportBillView : IDynamicFormViewService, IDynamicFormView, IImportView
    {
        private BillOpenParameter _param;
        private DynamicObject _bill;

        public string PageId { get { return _param?.PageId; } }
        public BusinessInfo BillBusinessInfo { get { return _param?.FormMetaData.BusinessInfo; } }
        /// <summary>Whether the view is registered as a session (while it prints).</summary>
        public bool InSession { get; private set; }

        public void Initialize(BillOpenParameter param, FormServiceProvider provider) { _param = param; }

        public void LoadData()
        {
            _bill = global::Host.Platform.LoadBill(_param.FormId, ObjectUtils.Object2String(_param.PkValue));
        }

        public void AddViewSession() { InSession = true; }

        public void RemoveViewSession() { InSession = false; }

        public void ExportNotePrintWithOption(PrintExportInfo info, object option)
        {
            Write(info.FilePath, "note template " + string.Join(",", info.TemplateIds));
            info.ExportFileInfos = new List<ExportFileInfo> { new ExportFileInfo { FileName = Path.GetFileName(info.FilePath), FilePath = info.FilePath } };
            global::Host.Printing.Record(new global::Host.PrintRequest { UserId = _param.Context.UserId, Request = info.ToString(), FilePath = info.FilePath, InSession = InSession });
        }

        public string GetExcelExportFile(LoginExcelPrintParam param)
        {
            var name = (param.PrintParam["JSONObject"] as Newtonsoft.Json.Linq.JObject)?["CustomExportFileName"]?.ToString() ?? param.FormId;
            var relative = Path.Combine(KeyConst.TEMPFILEPATH, PathUtils.GetValidFileName(name + "_" + Guid.NewGuid().ToString("N")) + ".xlsx");
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative);
            Write(path, "Excel template " + KDObjectConverter.SerializeObject(param.PrintParam["Data"]));
            global::Host.Printing.Record(new global::Host.PrintRequest { UserId = _param.Context.UserId, Request = param.ToString(), FilePath = path, InSession = InSession });
            return relative;
        }

        /// <summary>The print: the form, the template, then one "name,value" line per head field.</summary>
        private void Write(string path, string template)
        {
            var info = BillBusinessInfo;
            var text = new StringBuilder();
            text.AppendLine(info.GetForm().Name + " (" + info.GetForm().Id + "), " + template);
            foreach (var field in info.GetFields().Where(f => f.Entity.IsHead))
            {
                object value = _bill == null ? null : field.DynamicProperty.GetValue(_bill);
                if (value is DynamicObject obj) value = obj.DynamicObjectType.Properties.Contains("Name") ? obj["Name"] : obj["Id"];
                text.Append(field.Name ?? field.Key).Append(',').AppendLine(ObjectUtils.Object2String(value));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
        }

        public void Dispose() { _bill = null; }
    }
}

namespace Host
{
    /// <summary>What the print renderer was asked to export, and as whom.</summary>
    public class PrintRequest
    {
        public long UserId { get; set; }
        public string Request { get; set; }
        public string FilePath { get; set; }
        public bool InSession { get; set; }

        public override string ToString() { return "as user " + UserId + ": " + Request; }
    }

    /// <summary>The host's print templates and the print renderer's outbox.</summary>
    public static class Printing
    {
        public static readonly List<PrintRequest> Outbox = new List<PrintRequest>();

        /// <summary>Adds a print template of a form: a note template, or an Excel template.</summary>
        public static void AddTemplate(string templateId, bool isExcel = false)
        {
            Database.Upsert(isExcel ? "T_BOS_EXCELPRINT" : "T_META_OBJECTTYPE", "FID", new Dictionary<string, object> { { "FID", templateId } });
        }

        internal static void Record(PrintRequest request)
        {
            lock (Outbox) Outbox.Add(request);
        }
    }
}
