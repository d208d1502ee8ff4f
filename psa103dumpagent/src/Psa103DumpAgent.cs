/*
 * Dump agent for version 10.3: it reports its version string and overrides the creator functions
 * so that domains, the server, dumpers, SMB users and SMB roles are handled by the 10.3 classes,
 * while the remaining dump logic is inherited from the 10.2 agent. Each creator passes this agent
 * to the object it builds.
 */
using psadumpagent;

using psadumpschema;
using psadumpschema.Types;

using psa9dumpagent;
using psa9dumpagent.Dumpers;

using psa100dumpagent;
using psa103dumpagent.Dumpers;

namespace psa103dumpagent
{
	/// <summary>
	/// Psa 10.3 version dump agent interface class
	/// </summary>
	public class Psa103DumpAgent : psa102dumpagent.Psa102DumpAgent
	{
		public Psa103DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
			: base(dumpEnv, fsCreator)
		{ }

		public override string getDumpVersion()
		{
			// Returned as the dump version label.
			return "10.3";
		}

		#region Class creator function overrided
		protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
		{
            return new DomainDumpObject(this, owner, domain);
		}

		protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
		{
			return new ServerDumpObject(this, admin, server);
		}

	    protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
	    {
	        return new Dumpers.DumpersFactory(this);
	    }

		public override psa100dumpagent.SmbUserDumpObject createSmbUserDumpObject(IUsersOwner usersOwner, User user)
		{
			return new SmbUserDumpObject(this, usersOwner, user);
		}

		public override psa100dumpagent.SmbRoleDumpObject createSmbRoleDumpObject(IRolesOwner rolesOwner, Role role) 
		{
			return new SmbRoleDumpObject(this, rolesOwner, role);
		}
		#endregion
		
	}
}
