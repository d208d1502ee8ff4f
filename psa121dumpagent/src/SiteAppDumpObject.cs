/*
 * Subclasses the psa120dumpagent SiteAppDumpObject, passing the dump agent and site straight to
 * its constructor and adding no members.
 */
using psadumpschema;
using psa9dumpagent;

namespace psa121dumpagent
{
    public class SiteAppDumpObject : psa120dumpagent.SiteAppDumpObject
    {
        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
        {
        }

    }
}
