/*
 * Dump agent that reports its dump version and supplies this namespace's domain, site, server and
 * SmbUser dump objects and its dumpers factory through the base's factory methods. Through these,
 * the inherited dump flow picks up the overrides defined alongside.
 */
using psa100dumpagent;
using psa102dumpagent;
using psa103dumpagent;
using psa104dumpagent.Dumpers;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;

namespace psa104dumpagent
{
    public class PsaDumpAgent: psa103dumpagent.Psa103DumpAgent
    {
        public PsaDumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator) { }

        public override string getDumpVersion()
        {
            return "10.4";
        }

        protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, psadumpschema.Domain domain)
        {
            return new DomainDumpObject(this, owner, domain);
        }
        
        public override psa100dumpagent.SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, object owner, psadumpschema.Site site, psadumpschema.Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
        {
            return new SiteDumpObject(dumpAgent, owner, site, webspace, webspaceSiteApps);
        }

        protected override psa9dumpagent.ServerDumpObject getServerDumpObject(psadumpschema.Admin admin, psadumpschema.Server server)
        {
            return new ServerDumpObject(this, admin, server);
        }

        /// <summary>
        /// DomainDumpObject calls this for each restricted user. The object it returns also fills
        /// the user's subscription name after the base dump.
        /// </summary>
        public override psa100dumpagent.SmbUserDumpObject createSmbUserDumpObject(psadumpschema.IUsersOwner usersOwner, psadumpschema.User user)
        {
            return new SmbUserDumpObject(this, usersOwner, user);
        }

        protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
        {
            return new psa104dumpagent.Dumpers.DumpersFactory(this);
        }
    }
}
