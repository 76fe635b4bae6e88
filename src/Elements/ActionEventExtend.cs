/*
 * Holds the editing data for one action event of a workflow node, adding to the inherited context
 * lists the event itself, a flat variable list, the names of the node's other actions and target
 * settings. LoadVarList fills VarList from the activity and process variable collections, and
 * Validate checks the event and then rejects a display name already present in ActionNameList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.Models.Design;

namespace Kingdee.BOS.Workflow.Elements
{
    [Serializable]
    [DataEntityType]
    public class ActionEventExtend : BaseExtend,IValidate
    {
        public ActionEventExtend()
        {
            VarList = new List<VariableView>();
            ActionNameList = new List<LocaleValueWrapper>();
        }
        [ComplexProperty]
        public ActionEvent ActionEvent { get; set; }

        [CollectionProperty]
        public List<VariableView> VarList { get;  set; }

        /// <summary>
        /// 动作名称集合
        /// </summary>
        [CollectionProperty]
        public List<LocaleValueWrapper> ActionNameList { get;  set; }


        /// <summary>
        /// 目标节点
        /// </summary>
        [CollectionProperty]
        public List<ActivityView> TargetNodes { get; set; }

        /// <summary>
        ///  分配策略指定目标
        /// </summary>
        [CollectionProperty]
        public List<WFKeyValuePair> AssignTarget { get;  set; }


        /// <summary>
        /// Appends activity variables first, then process ones, tagging each with its scope;
        /// entries already in VarList are kept, so the list is added to rather than replaced.
        /// </summary>
        public void LoadVarList(VariableCollection actVars, VariableCollection procVars)
        {
            foreach (var actVar in actVars)
            {
                VarList.Add(new VariableView(actVar, false));
            }
            foreach (var procVar in procVars)
            {
                VarList.Add(new VariableView(procVar, true));
            }
        }



        public void Validate(ValidationStream stream)
        {
            ActionEvent.Validate(stream);
            // Matching ignores case by upper-casing both texts from ToString(null); for example a
            // listed name "approve" collides with an event named "Approve".
            var repeatActionNames = ActionNameList.Where(n => n != null && n.LocaleValue != null &&
                n.LocaleValue.ToString(null).ToUpper()== ActionEvent.DisplayName.ToString(null).ToUpper());
            if (repeatActionNames != null && repeatActionNames.Count() > 0)
            {
                stream.Append(ActionEvent, ResManager.LoadKDString("名称", "002534030017092", SubSystemType.WF), ResManager.LoadKDString("该节点中已存在相同“名称”的动作!", "002534030017095", SubSystemType.WF));
            }
        }

    }
}
