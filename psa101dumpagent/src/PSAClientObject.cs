/*
 * Client dump object that runs the inherited extra client dump and then, outside conflict dumps,
 * sets the client preferences' APS bundle from the client's parameter map. The bundle is null when
 * no filter id is present.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema;

namespace psa101dumpagent
{
	public class PSAClientObject : psa100dumpagent.PSAClientObject
	{
		public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames)
			: base(dumpAgent, owner, client, domainNames) { }

		protected override void dumpClientExtra()
		{
			base.dumpClientExtra();
            if (!DumpEnv.Params.ForConflicts)
            {
                var apsBundleDumper = new psa101dumpagent.Dumpers.ApsBundleDumper(DumpAgent);
                Client.preferences.apsBundle = apsBundleDumper.dumpApsBundle(clientParams);
            }
		}
	}
}
