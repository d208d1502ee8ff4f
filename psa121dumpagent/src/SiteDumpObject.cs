/*
 * After the base site extras, adds the site's configuration as a CONFIG backup object, passing the
 * domain's ascName for both name arguments.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psa100dumpagent;

namespace psa121dumpagent
{
   public class SiteDumpObject : psa120dumpagent.SiteDumpObject
   {
      #region Constructors
      public SiteDumpObject(Psa9DumpAgent dumpAgent,
         object owner,
         Site site,
         Domain webspace,
         psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
         : base(dumpAgent, owner, site, webspace, webspaceSiteApps)
      {
      }
      #endregion

      #region Overrides
      protected override void dumpDomainExtra()
      {
         base.dumpDomainExtra();
         getAndEmbedData(Domain, CommonEnv.BackupObjectType.CONFIG, Domain.ascName, Domain.ascName);
      }
      #endregion
   }
}
