/*
 * Pairs an Id with a localized value so it can be stored as one entry in a data entity collection.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Workflow.Elements
{
    [Serializable]
    [DataEntityType]
    public class LocaleValueWrapper
    {

        [SimpleProperty(true)]
        public string Id { get; set; }

        [SimpleProperty]
        public LocaleValue LocaleValue { get; set; }
    }
}
