/*
 * Wraps a workflow Line as a designer element whose validation adds no errors.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends.Elements;
using System;


namespace Kingdee.BOS.Workflow.Elements
{
    /// <summary>
    /// 连接线对象
    /// </summary>
    [Serializable]
    [DataEntityType]
    public class LineExtend:BaseExtend,IValidate
    {
        public LineExtend()
        {

        }

        public LineExtend(Line line)
        { 
        this.Line=line;
        }
        [ComplexProperty()]
        public Line Line
        {
            get;
            set;
        }


        #region Validate
        /// <summary>
        /// The body is empty, so a line never appends anything to the stream.
        /// </summary>
        public  void Validate(ValidationStream stream)
        {
        }
        #endregion
    }
}
