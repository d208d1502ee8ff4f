/*
 * Records the parent domain name, the webdeploy scripting value and the PHP settings of a site,
 * following the same pattern as the domain dump object. The parent-domain lookup is best-effort:
 * any failure goes to ignoreException and the site dump continues without it.
 */
using psa102dumpagent;
using psa104dumpagent.Dumpers;
using psa9dumpagent;
using psadumpschema;
using psadumpagent;
using psadumpschema.Types;
using System;

namespace psa104dumpagent
{
    public class SiteDumpObject : psa102dumpagent.SiteDumpObject
    {
		public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps) 
            : base(dumpAgent, owner, site, webspace, webspaceSiteApps) {}

		protected override void dumpDomainExtra()
		{
			base.dumpDomainExtra();

            string parentDomainName = null;
            PSASQLRecordSet rs = null;
            try
            {
                // The left self-join gives null parent columns for a site without a parent, and in
                // that case parentDomainName is not set.
                rs = Db.query("SELECT d2.name AS parentDomainName, d2.displayName AS parentDomainDisplayName FROM domains d1 left join domains d2 on d1.parentDomainId = d2.id where d1.name = '?'", Domain.ascName);
                using (rs)
                {
                    rs.next();
                    parentDomainName = rs["parentDomainName"];
                    if (!String.IsNullOrEmpty(parentDomainName))
                    {
                        Domain.parentDomainName = parentDomainName;
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is not reported as an error; the site is dumped without a parent
                // name.
                DumpEnv.ignoreException(e);
                if (rs != null)
                    rs.Dispose();
            }
        }

		protected override Scripting dumpScriptingFromRS(PSASQLRecordSet rs, bool webuser, bool sbdOnSubFolder)
		{
			Scripting script = base.dumpScriptingFromRS(rs, webuser, sbdOnSubFolder);

			// Only non-web-user scripting records get the webdeploy value.
			if (!webuser)
				script.webdeploy = rs.getItemByName("webdeploy");

			return script;
		}

        protected override T dumpPhosting<T>()
        {
            T phosting = base.dumpPhosting<T>();

            // The id comes from the site's own parameters. DumpSettings may return null, which
            // leaves phosting.phpSettings null.
            if (domainParams.ContainsKey(PhpSettingsDumper.PHP_SETTING_ID))
            {
                PhpSettingsDumper phpSettingsDumper = new PhpSettingsDumper(DumpAgent);
                phosting.phpSettings = phpSettingsDumper.DumpSettings(domainParams[PhpSettingsDumper.PHP_SETTING_ID]);
            }

            return phosting;
        }
    }
}
