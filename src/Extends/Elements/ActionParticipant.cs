/*
 * Describes one participant of a workflow action: an id, a localized name, how its members are
 * chosen, an optional condition and the member list. SchemeType starts as Fixed, and both
 * constructors create an empty Receivers list.
 */
using Kingdee.BOS.LocaleValueDomainModel;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ParticipantMember;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Elements;
using System;
using System.Collections.Generic;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow.Elements.Diagram;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App;
using Kingdee.BOS.Workflow;


namespace Kingdee.BOS.Workflow.Extends.Elements
{
    /// <summary>
    /// 动作参与者
    /// </summary>
    [Serializable]   
    [DataEntityType]
    public class ActionParticipant 
    {
        /// <summary>
        /// Leaves Id and Name null; only the receiver list is created.
        /// </summary>
        public ActionParticipant()
        {
            _receivers = new List<IMember>();
        }

        /// <summary>
        /// Id first gets a GUID string, then is overwritten with the first value of a one-item
        /// sequence from the database service, so this constructor needs that service to be
        /// available.
        /// </summary>
        public ActionParticipant(LocaleValue name)
        {
            Id= Guid.NewGuid().ToString();

            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
          Id=dbService.GetSequenceString(1)[0];
          Name = name;
            _receivers = new List<IMember>();
        }

        [SimpleProperty()]
        public string Id
        {
            get;
            set;
        }
        [SimpleProperty()]
        public LocaleValue Name
        {
            get;
            set;
        }

        private ParticipantSchemeType _schemeType = ParticipantSchemeType.Fixed;

        [SimpleProperty()]
        public ParticipantSchemeType SchemeType
        {
            get { return _schemeType; }
            set { _schemeType = value; }
        }
  
        [ComplexProperty()]
        public RuleExpression Condition
        {
            get;
            set;
        }

        private List<IMember> _receivers = null;
        /// <summary>
        /// The setter accepts any list, including null, replacing the one built in the constructor.
        /// </summary>
        [CollectionProperty()]
        public List<IMember> Receivers
        {
            get { return _receivers; }
            set { _receivers = value; }
        }
    }
}
