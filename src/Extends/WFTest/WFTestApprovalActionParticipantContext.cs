/*
 * Resolves bill values for a workflow test participant by splitting the key on dots, sending
 * two-part keys to the base context and three-part keys to a base-data property lookup on the
 * stored action event context.
 */
using System;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Extends.ActionEvents.Providers;
using Kingdee.BOS.Workflow.WFTest;

namespace Kingdee.BOS.Workflow.Extends.WFTest
{
    class WFTestApprovalActionParticipantContext : WFTestParticipantContext
    {

        public WFTestApprovalActionParticipantContext(ActionEventContext ctx) : base(ctx)
        {
            _actionEventContext = ctx;
        }

        private ActionEventContext _actionEventContext;

        protected override bool TryGetBillValue(string key, out object value)
        {
            string[] keys = key.Split('.');
            if (keys.Length == 2)
            {
                return base.TryGetBillValue(key, out value);
            }else if (keys.Length == 3)
            {
                string result = MemeberProvider.GetBasePropertyObject(_actionEventContext, keys);
                // An empty or whitespace lookup result becomes the string "0", and the call still
                // reports success.
                if (string.IsNullOrWhiteSpace(result))
                {
                    value = "0";
                }
                else {
                    value = result;
                }
                return true;
            }
            // Keys of other lengths, such as "a" or "a.b.c.d", find no value.
            value = null;
            return false;
        }
    }
}
