/*
 * Connects this namespace's classes to the dump: its factory methods return the local
 * DumpersFactory, ServerDumpObject, DomainDumpObject, SiteDumpObject and VHostContentBuilder, each
 * constructed with this agent. It also reports "12.1" as the dump version.
 */
using psadumpagent;
using psadumpschema;

namespace psa121dumpagent
{
   public class PsaDumpAgent : psa120dumpagent.PsaDumpAgent
   {
      #region Constructors
      public PsaDumpAgent(DumpEnv dumpEnv, psadumpschema.FileNameStructureCreator fsCreator)
         : base(dumpEnv, fsCreator)
      {
      }
      #endregion

      #region Methods
      public override string getDumpVersion()
      {
         // The module version (must be consistent with what has been written to the module signature).
         return "12.1";
      }

      protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
      {
         // Returns a new factory on each call; the factory supplies the local mail, database, DNS,
         // subscription and scheduled task dumpers.
         return new Dumpers.DumpersFactory(this);
      }

      protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
      {
         return new ServerDumpObject(this, admin, server);
      }

      protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
      {
         // Domain dump objects created here use the constructor without a site.
         return new DomainDumpObject(this, owner, domain);
      }

      public override psa100dumpagent.SiteDumpObject
         CreateSiteDumpObject(psa9dumpagent.Psa9DumpAgent dumpAgent,
         object owner,
         Site site,
         Domain webspace,
         psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
      {
         return new SiteDumpObject(this, owner, site, webspace, webspaceSiteApps);
      }

      public override psa9dumpagent.VHostContentBuilder CreateVHostContentBuilder()
      {
         return new VHostContentBuilder(this);
      }
      #endregion
   }
}
