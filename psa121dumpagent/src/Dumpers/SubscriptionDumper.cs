/*
 * Reads subscriptions by object id and type and adds the custom flag and external id to those
 * filled by the psa100 dumper.
 */
using psa9dumpagent;
using psa100dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa121dumpagent.Dumpers
{
   public class SubscriptionDumper : psa100dumpagent.Dumpers.SubscriptionDumper
   {
      #region Constructors
      public SubscriptionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
      {
      }
      #endregion

      #region Overrides
      protected override PSASQLRecordSet getSubscriptionsRecordSet(string objectId, string objectType)
      {
         // Selects every column of the Subscriptions rows for the given object id and object type.
         return Db.query("SELECT * FROM `Subscriptions` WHERE `object_id` = ? AND `object_type` = '?'",
            objectId, objectType);
      }

      protected override void fillSubscriptionFromRs(psadumpschema.Subscription subscription, PSASQLRecordSet rs)
      {
         base.fillSubscriptionFromRs(subscription, rs);

         // The custom flag is always set from its column; the external id only when non-empty.
         subscription.custom = new CBoolean(rs["custom"]);

         if (!string.IsNullOrEmpty(rs["external_id"]))
            subscription.externalId = rs["external_id"];
      }
      #endregion
   }
}
