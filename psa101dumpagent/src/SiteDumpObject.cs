/*
 * Site dump object that sets maintenanceMode from the maintenance_mode column on the hosting
 * settings and on each subdomain, after the inherited general settings are filled. The same pair
 * of overrides appears in PSADomainObject.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

using Subscription = psadumpschema.Subscription;
using ObjaccessImpl = psadumpschema.ObjaccessImpl;
using CBoolean = psadumpschema.Types.CBoolean;
using WebspaceReference = psadumpschema.Types.WebspaceReference;
using ContentBuilder = psadumpagent.ContentBuilder;

namespace psa101dumpagent
{
	public class SiteDumpObject : psa100dumpagent.SiteDumpObject
	{
		public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
			: base(dumpAgent, owner, site, webspace, webspaceSiteApps) { }

		protected override void fillPhostingGeneralSettings<T>(T phosting, PSASQLRecordSet rs)
		{
			base.fillPhostingGeneralSettings(phosting, rs);
			// The base settings are filled first, and the flag is then read from the same record
			// set row.
			phosting.maintenanceMode = new CBoolean(rs["maintenance_mode"]);
		}

		protected override void fillSubdomainGeneralSettings(Phosting phosting, Subdomain subdom, PSASQLRecordSet rs)
		{
			base.fillSubdomainGeneralSettings(phosting, subdom, rs);
			subdom.maintenanceMode = new CBoolean(rs["maintenance_mode"]);
		}
	}
}
