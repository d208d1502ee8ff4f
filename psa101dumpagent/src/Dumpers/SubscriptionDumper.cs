/*
 * Narrows the inherited subscription lookup to non-custom subscriptions of one object and type,
 * selecting only the id, locked and synchronized columns.
 */
using psa100dumpagent.Dumpers;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;

using Subscription = psadumpschema.Subscription;

namespace psa101dumpagent.Dumpers
{
	public class SubscriptionDumper : psa100dumpagent.Dumpers.SubscriptionDumper
	{
		public SubscriptionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{}

		protected override PSASQLRecordSet getSubscriptionsRecordSet(string objectId, string objectType)
		{
			return Db.query(@"SELECT `id`, `locked`, `synchronized` FROM `Subscriptions` WHERE `custom` = 'false' AND `object_id` = ? AND `object_type` = '?'", objectId, objectType);
		}
	}
}
