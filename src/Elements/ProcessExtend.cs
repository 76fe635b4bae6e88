/*
 * Holds a process definition together with its model id, code, name and description, and checks
 * it. Validate runs the process's own checks, then adds one error for a blank FormId and another
 * for a blank Code, both attached to the Process. SingleBillProcess is a Process that keeps its
 * form id and form key as default values of two text variables declared by attributes, so they are
 * stored with the process's variables.
 */
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.Scripts;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Extends.Elements;
using System;
using System.Linq;
using Kingdee.BOS.Workflow.Constants;


namespace Kingdee.BOS.Workflow.Elements
{
    /// <summary>
    /// 流程扩展
    /// </summary>
    [Serializable]
    [DataEntityType]
    public class ProcessExtend : BaseExtend, IValidate
    {


    
        #region 属性
        /// <summary>
        /// 流程
        /// </summary>
        [ComplexProperty()]
        public Process Process
        {
            get;
            set;
        }

        /// <summary>
        /// 单据模式ID
        /// </summary>
        [SimpleProperty()]
        public string ModelId
        {
            get;
            set;
        }

        /// <summary>
        /// 流程定义编码
        /// </summary>
        [SimpleProperty()]
        public string Code
        {
            get;
            set;
        }

        /// <summary>
        /// 流程名称
        /// </summary>
        [SimpleProperty()]
        public LocaleValue DisplayName
        {
            get;
            set;
        }


        /// <summary>
        /// 描述
        /// </summary>
        [SimpleProperty()]
        public LocaleValue Description
        {
            get;
            set;
        }

        #endregion

        #region 方法
        #region Validate
        public void Validate(ValidationStream stream)
        {
           
            Process.Validate(stream);

            // Whitespace-only values count as blank; both checks always run, so one call can
            // report two errors.
            if ((string.IsNullOrWhiteSpace(FormId)))
            {
                stream.Append(Process, ResManager.LoadKDString("入口单据", "002534030017110", SubSystemType.WF), ResManager.LoadKDString("入口单据不能为空", "002534030017113", SubSystemType.WF));
            }

            if (string.IsNullOrWhiteSpace(Code))
            {
                stream.Append(Process, ResManager.LoadKDString("流程编码", "002534030017116", SubSystemType.WF), ResManager.LoadKDString("流程编码不能为空", "002534030017119", SubSystemType.WF));
            }
        }
        #endregion

        #endregion
    }


    /// <summary>
    /// The attributes declare the FormId and FormKey text variables that the properties below read
    /// and write through Variables.
    /// </summary>
    [Serializable]
    [AppendantVariable(VAR_FORM_ID, typeof(TextVariable))]
    [AppendantVariable(VAR_FORM_KEY, typeof(TextVariable))]
    [DataEntityType]
    public class SingleBillProcess : Process
    {
        public const string VAR_FORM_ID = "FormId";
        public const string VAR_FORM_KEY = "FormKey";

        /// <summary>
        /// Hides the inherited FormId; a null default reads back as an empty string, and writes go
        /// to the variable's default value rather than to a field.
        /// </summary>
        public new string FormId
        {
            get { return (Variables[VAR_FORM_ID].GetDefaultValue() ?? string.Empty).ToString(); }
            set { Variables[VAR_FORM_ID].SetDefaultValue(value); }
        }

        /// <summary>
        /// Same pattern as FormId, on the FormKey variable.
        /// </summary>
        public string FormKey
        {
            get { return (Variables[VAR_FORM_KEY].GetDefaultValue() ?? string.Empty).ToString(); ; }
            set { Variables[VAR_FORM_KEY].SetDefaultValue(value); }
        }

    }


}
