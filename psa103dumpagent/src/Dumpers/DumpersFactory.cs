/*
 * Makes the factory build the 10.3 ApsPackagesDumper; other dumpers come from the inherited 10.1
 * factory.
 */
using psa9dumpagent;

namespace psa103dumpagent.Dumpers
{
    public class DumpersFactory : psa101dumpagent.Dumpers.DumpersFactory
    {
        public DumpersFactory(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        { }

        protected override psa100dumpagent.Dumpers.ApsPackagesDumper createApsPackagesDumper(psadumpschema.Server server, psadumpschema.Admin admin)
        {
            return new ApsPackagesDumper(m_dumpAgent, server, admin);
        }
    }
}
