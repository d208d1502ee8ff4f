/*
 * Domain dump object that adds plan item values, an APS bundle and maintenance mode flags to the
 * inherited domain dump. When there is no webspace and the dump is not for conflicts, it loads the
 * domain subscription's properties once. Both the plan item values and the bundle filter id are
 * then read from that one map.
 */
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent
{
	public class PSADomainObject : psa100dumpagent.PSADomainObject
	{
		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Domain domain)
			: base(dumpAgent, owner, domain) {}

		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace)
			: base(dumpAgent, owner, site, webspace) {}

		protected override void dumpDomainExtra()
		{
			base.dumpDomainExtra();

			if (m_webspace == null && !DumpEnv.Params.ForConflicts)
			{
				var properties = new psa101dumpagent.SubscriptionProperties(DumpAgent).ByObjectId(Domain.id, "domain");

				var planItemsDumper = ((psa101dumpagent.Dumpers.DumpersFactory)DumpAgent.DumpersFactory).PlanItemsDumper;
				
				var names = planItemsDumper.PlanItemNames;
				var templatePlanItems = new List<TemplatePlanItem>();
				// Unlike the template dumper, this code leaves matched entries in the properties
				// map, so the filter id lookup below sees the same data.
				foreach (var name in names)
				{
					if (properties.ContainsKey(name))
					{
						templatePlanItems.Add(new TemplatePlanItem(name, properties[name]));
					}
				}
                Domain.preferences.templatePlanItem = templatePlanItems;

				var apsBundleDumper = new psa101dumpagent.Dumpers.ApsBundleDumper(DumpAgent);
				Domain.preferences.apsBundle = apsBundleDumper.dumpApsBundle(properties);
            }
		}

		protected override void fillPhostingGeneralSettings<T>(T phosting, PSASQLRecordSet rs)
		{
			base.fillPhostingGeneralSettings(phosting, rs);
			// The maintenance_mode column of the same row is stored as a CBoolean, here for
			// hosting and below for subdomains.
			phosting.maintenanceMode = new CBoolean(rs["maintenance_mode"]);
		}

		protected override void fillSubdomainGeneralSettings(Phosting phosting, Subdomain subdom, PSASQLRecordSet rs)
		{
			base.fillSubdomainGeneralSettings(phosting, subdom, rs);
			subdom.maintenanceMode = new CBoolean(rs["maintenance_mode"]);
		}
	}
}
