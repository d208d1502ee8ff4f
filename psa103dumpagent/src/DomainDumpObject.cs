/*
 * Adapts the 10.2 domain dump object so that site applications of a domain or webspace are dumped
 * by this layer's SiteAppDumpObject; both constructors only pass their arguments to the base.
 */
using psa9dumpagent;
using psa9dumpagent.Dumpers;

using psa102dumpagent;

using psa103dumpagent.Dumpers;

using psadumpschema;
using psadumpagent;

namespace psa103dumpagent
{
    public class DomainDumpObject : psa102dumpagent.PSADomainObject
    {
        public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Domain domain)
            : base(dumpAgent, owner, domain)
        { }

		public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace)
			: base(dumpAgent, owner, site, webspace)
		{
		}

        protected override psa9dumpagent.SiteAppDumpObject createSiteAppDumpObject()
        {
            return new SiteAppDumpObject(DumpAgent, Domain);
        }
    }
}
