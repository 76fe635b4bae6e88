/*
 * Base data entity for workflow design extensions, carrying the bound form id, a template flag and
 * six lists of items that can be offered as process context: system variables, process and
 * activity variables, form info, work item info and system functions. The constructor creates
 * every list empty, so derived classes such as ActionEventExtend can add to them at once without
 * null checks.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Models.Design;

namespace Kingdee.BOS.Workflow.Elements
{
    [Serializable]
    [DataEntityType]
    public class BaseExtend
    {
        public BaseExtend()
        {
            // The capacity of 10 is only a starting size; each list grows past it as items are
            // added.
            SystemVariables = new List<ProcessContextKeyValuePair>(10);
            ProcVariables = new List<VariableView>(10);
            CommonProcInfo = new List<ProcessContextKeyValuePair>(10);


            ActivityVariables = new List<VariableView>(10);
            ContextProcInfo = new List<ProcessContextKeyValuePair>(10);
            SystemFunctions = new List<ProcessContextKeyValuePair>(10);

        }



        /// <summary>
        /// 绑定的单据
        /// </summary>
        [SimpleProperty]
        public string FormId { get; set; }

        /// <summary>
        /// 模板标记
        /// </summary>
        [SimpleProperty]
        public bool IsTemplate { get; set; }



        /// <summary>
        /// 系统变量
        /// </summary>
        [CollectionProperty]
        public List<ProcessContextKeyValuePair> SystemVariables { get; set; }

        /// <summary>
        /// 流程变量
        /// </summary>
        [CollectionProperty]
        public List<VariableView> ProcVariables { get; set; }

        /// <summary>
        /// 活动变量
        /// </summary>
        [CollectionProperty]
        public List<VariableView> ActivityVariables { get; set; }

        /// <summary>
        /// 单据信息
        /// </summary>
        [CollectionProperty]
        public List<ProcessContextKeyValuePair> CommonProcInfo { get; set; }

        /// <summary>
        /// 工作项信息
        /// </summary>
        [CollectionProperty]
        public List<ProcessContextKeyValuePair> ContextProcInfo { get; set; }


        /// <summary>
        /// 系统函数
        /// </summary>
        [CollectionProperty]
        public List<ProcessContextKeyValuePair> SystemFunctions { get; set; }



    }




}
