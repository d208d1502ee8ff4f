/*
 * Loads into a dictionary the name/value properties of the subscriptions owned by one object,
 * joining through Subscriptions on object id and object type.
 */
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psa9dumpagent.Dumpers;

namespace psa101dumpagent
{
	public class SubscriptionProperties : Dumper
	{
		public SubscriptionProperties(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

		public IDictionary<string, string> ByObjectId(string objectId, string subscriptionType)
		{
			var dict = new Dictionary<string, string>();

			using(var rs = Db.query("SELECT `name`, `value` FROM SubscriptionProperties INNER JOIN Subscriptions ON SubscriptionProperties.subscription_id = Subscriptions.id WHERE Subscriptions.object_id = ? AND Subscriptions.object_type = '?'", objectId, subscriptionType))
			{
				while (rs.next())
				{
					// Dictionary.Add throws on a repeated name, for example when two matching
					// subscriptions share a property name.
					dict.Add(rs["name"], rs["value"]);
				}
			}

			return dict;
		}
	}
}
