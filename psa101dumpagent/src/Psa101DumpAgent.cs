/*
 * Top-level dump agent that reports version 10.1 and plugs the psa101 types into the inherited
 * dump flow by overriding its factory methods. It supplies the server, reseller, client, domain
 * and site dump objects and the dumpers factory. The client and domain name lists are converted to
 * arrays for the constructors. Other code casts DumpAgent.DumpersFactory to the psa101
 * DumpersFactory, and that cast holds because getDumpersFactory returns that type.
 */
using System.Collections.Generic;
using psadumpschema;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psa100dumpagent;
using psa101dumpagent.Dumpers;


namespace psa101dumpagent
{
	public class Psa101DumpAgent : Psa100DumpAgent
	{
		public Psa101DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator) { }

		public override string getDumpVersion()
		{
			return "10.1";
		}

		protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
		{
			return new psa101dumpagent.ServerDumpObject(this, admin, server);
		}

		protected override psa9dumpagent.PSAResellerObject getPSAResellerObject(object owner, psadumpschema.Reseller reseller, List<string> clients, List<string> domains)
		{
			return new psa101dumpagent.PSAResellerObject(this, owner, reseller, clients.ToArray(), domains.ToArray());
		}

		protected override psa9dumpagent.PSAClientObject getPSAClientObject(object owner, psadumpschema.Client client, List<string> domains)
		{
			return new psa101dumpagent.PSAClientObject(this, owner, client, domains.ToArray());
		}

		protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, psadumpschema.Domain domain)
		{
			return new psa101dumpagent.PSADomainObject(this, owner, domain);
		}

		protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
		{
			return new psa101dumpagent.Dumpers.DumpersFactory(this);
		}

		/// <summary>
		/// Unlike the other overrides, this builds the site object for the dumpAgent passed in
		/// rather than for this agent.
		/// </summary>
		public override psa100dumpagent.SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
		{
			return new psa101dumpagent.SiteDumpObject(dumpAgent, owner, site, webspace, webspaceSiteApps);
		}
	}
}
