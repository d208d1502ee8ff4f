/*
 * Reseller dump object. Outside conflict dumps, it builds the APS bundle from the client
 * subscription's properties and exports the reseller's branding theme. When the client is assigned
 * to the reseller, the bundle is copied onto the reseller preferences.
 */
using psa100dumpagent;
using psa9dumpagent;
using psadumpschema;

namespace psa101dumpagent
{
	public class PSAResellerObject : psa100dumpagent.PSAResellerObject
	{
		public PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
			: base(dumpAgent, owner, reseller, clientNames, domainNames) {}

		protected override void dumpClientExtra()
		{
			base.dumpClientExtra();
            if (!DumpEnv.Params.ForConflicts)
            {
                var properties = new SubscriptionProperties(DumpAgent).ByObjectId(Client.id, "client");
                Client.preferences.apsBundle = new psa101dumpagent.Dumpers.ApsBundleDumper(DumpAgent).dumpApsBundle(properties);

                dumpSkin();
            }
		}

		/// <summary>
		/// Virtual, so subclasses can change or skip the skin export.
		/// </summary>
		protected virtual void dumpSkin()
		{
			var brandingDumper = new psa101dumpagent.Dumpers.BrandingDumper(DumpAgent);
			brandingDumper.dumpBrandingTheme(Reseller, Reseller);
		}

		protected override void assignClientToReseller()
		{
			base.assignClientToReseller();

			Reseller.preferences.apsBundle = Client.preferences.apsBundle;
		}
	}
}
