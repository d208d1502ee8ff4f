/*
 * Server dump object. Outside conflict dumps, it adds all plan items to the server's account
 * templates and exports the admin's branding theme. It also extends the mail settings with the
 * list of external webmails.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;

namespace psa101dumpagent
{
	public class ServerDumpObject : psa100dumpagent.ServerDumpObject
	{
		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server)
			: base(dumpAgent, owner, server) {}

		protected override void doServerDump()
		{
			base.doServerDump();

			if (!DumpEnv.Params.ForConflicts)
			{
				var planItemsDumper = ((psa101dumpagent.Dumpers.DumpersFactory)DumpAgent.DumpersFactory).PlanItemsDumper;
				// Owner is passed on so that custom button icon content is attached under the
				// server's owner.
				Server.accountTemplates.planItem = planItemsDumper.getPlanItems(Owner);

                dumpSkin();
            }

		}

		protected virtual void dumpSkin()
		{
			var brandingDumper = new psa101dumpagent.Dumpers.BrandingDumper(DumpAgent);
			brandingDumper.dumpBrandingTheme(Admin, Server);
		}

        protected override MailSettings dumpMailSettings()
        {
            MailSettings result = base.dumpMailSettings();
            try
            {
                var webmails = new List<ExternalWebmail>();
                // A query failure only adds a warning, and the inherited mail settings are
                // returned without externalWebmails.
                using (var rs = Db.query("SELECT `name`, `url`, `enabled` FROM `externalWebmails`"))
                {
                    while (rs.next())
                    {
                        // A webmail counts as enabled only when the column is exactly "1".
                        webmails.Add(new ExternalWebmail(rs["name"], rs["url"], rs["enabled"] == "1"));
                    }
                }
                result.externalWebmails = webmails;
            }
            catch (Exception e)
            {
                DumpEnv.addWarning("Unable to dump external webmails", e.Message);
            }
            return result;
        }
    }
}
