/*
 * Couples an Activity with its Process and with the names already used by other nodes, so that
 * validating a node also checks that its name is unique. Validate first runs the activity's own
 * checks, then compares each stored name with the activity's display name, ignoring case.
 * ActivityView pairs a localized node name with a numeric id.
 */
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Scripting.Compiler;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends.Elements;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Kingdee.BOS.Workflow.Elements
{
    /// <summary>
    /// 节点环节对象
    /// </summary>
    [Serializable]
    [DataEntityType]
    public class ActivityExtend : BaseExtend, IValidate
    {
        public ActivityExtend()
        {
           
            // Starts empty, so a node with no recorded names passes the uniqueness check.
            ActivityNameList = new List<LocaleValueWrapper>();
        }

        [ComplexProperty()]
        public Process Process
        {

            get;
            set;
        }

        [ComplexProperty()]
        public Activity Activity
        {
            get;
            set;
        }

        [CollectionProperty()]
        public List<LocaleValueWrapper> ActivityNameList { get; set; }


        #region  Validate
        public void Validate(ValidationStream stream)
        {
            Activity.Validate(stream);
           // Null entries and entries without a value are skipped; both sides are converted with
           // ToString((CultureInfo)null) and upper-cased, so names that differ only in case, such
           // as Approve and APPROVE, count as duplicates.
           var duplicateNames = this.ActivityNameList.Where(n => n != null && n.LocaleValue != null && n.LocaleValue.ToString((CultureInfo)null).ToUpper() == this.Activity.DisplayName.ToString((CultureInfo)null).ToUpper());
            if(duplicateNames!=null && duplicateNames.Count() > 0)
            {
                stream.Append(this.Activity, ResManager.LoadKDString("节点名称", "002534030017104", SubSystemType.WF), ResManager.LoadKDString("节点名称已经存在不能重复!", "002534030017107", SubSystemType.WF));
            }
           
           
        }



    
        #endregion  
    }



    /// <summary>
    /// 节点环节显示对象
    /// </summary>
    [Serializable]
    [DataEntityType]
    public class ActivityView
    {
      
 
        [SimpleProperty()]
        public LocaleValue ActivityName
        {
            get;
            set;
        }

        [SimpleProperty()]
        public int ActivityId
        {
            get;
            set;
        }

      
    }
}
