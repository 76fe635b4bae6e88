/*
 * Flattened, serializable view of a workflow variable, copied from a Variable and tagged as
 * process or activity scope for display in lists such as VarList.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS;

namespace Kingdee.BOS.Workflow.Elements
{
    [Serializable]
    [DataEntityType]
    public class VariableView
    {
        public VariableView()
        {

        }

        /// <summary>
        /// Copies name, display name, description and type name from the variable; isProcess true
        /// gives Process scope, false gives Activity.
        /// </summary>
        public VariableView(Variable variable, bool isProcess)
        {
            VarName = variable.Name;
            DisplayName = variable.DisplayName;
            Description = variable.Description;
            Scope = isProcess ?  VariableScope.Process :VariableScope.Activity;
            var varValue = variable.GetDefaultValue();
            // A null default becomes an empty string, otherwise its ToString text is kept.
            VarDefValue = varValue != null ? varValue.ToString() : "";
            VarType = variable.TypeName;
        }

        [SimpleProperty]
        public string VarName { get; set; }

        [SimpleProperty]
        public LocaleValue DisplayName { get; set; }

        [SimpleProperty]
        public string VarType { get; set; }

        [SimpleProperty]
        public string VarDefValue { get; set; }

        /// <summary>
        /// Derived from Scope and carries no property attribute, so it is computed on each read
        /// rather than stored.
        /// </summary>
        public string ScopeName
        {
            get
            {
                return Scope ==VariableScope.Process
                    ?ResManager.LoadKDString("流程变量", "002534030017098", SubSystemType.WF)
                    : ResManager.LoadKDString("节点变量", "002534030017101", SubSystemType.WF);
            }
           
        }

        [SimpleProperty]
        public VariableScope Scope { get; set; }

        [SimpleProperty]
        public LocaleValue Description { get; set; }
    }
}
