/*
 * Extends the server dump with admin permissions, the UI mode, update settings, the technical
 * domain and the subdomain-own-zones DNS flag. Most values come from the inherited serverParams
 * map under the constants below, while automaticUpdates is read from m_smbSettings. The UI mode
 * flags must equal "true" exactly, whereas the update and DNS flags are matched without regard to
 * case. Admin permissions are read after the base server dump has finished.
 */
using System;
using System.Diagnostics.Contracts;
using System.Collections.Generic;

using psa103dumpagent;
using psadumpschema;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Commands;
using psadumpschema.Types;
using psa100dumpagent;
using psa101dumpagent;

namespace psa104dumpagent
{
    public class ServerDumpObject : psa103dumpagent.ServerDumpObject
    {
        private const String MISC_CLASSIC_PANEL = "classic_panel";
        private const String MISC_SIMPLE_PANEL = "simple_panel";
        private const String MISC_SIMPLE_PANEL_LOCK = "simple_panel_lock";
        private const String MISC_PREVIEW_ZONE_DOMAIN_ID = "preview_zone_domain_id";
        private const String MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME = "preview_zone_external_domain_name";
        private const String MISC_AUTOMATIC_UPDATES = "automaticUpdates";
        private const String MISC_AUTOUPGRADE_TO_STABLE = "autoupgrade_to_stable";
        private const String MISC_AUTOUPGRADE_BRANCH = "autoupgrade_branch";
        private const String MISC_SUBDOMAIN_OWN_ZONES = "subdomain_own_zones";

        public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, psadumpschema.Server server) : base(dumpAgent, owner, server) { }

        protected override void doServerDump()
        {
            base.doServerDump();
            
            dumpAdminPermissions();
        }

        private void dumpAdminPermissions()
        {
           String permissionsId;
            // Uses the first admin row; if there is none, the method returns without touching the
            // admin.
            using (PSASQLRecordSet rs = Db.query("SELECT perm_id from clients where type = 'admin'"))
            {
                if (!rs.next()) return;
                permissionsId = rs["perm_id"];
            }

            List<Permission> permissions = new List<Permission>();

            if (!String.IsNullOrEmpty(permissionsId))
                permissions.AddRange(getPermissions(permissionsId));
           
            // limitsAndPermissions is replaced only when at least one permission was found;
            // otherwise the base value stays.
            if (permissions.Count > 0)
            {
                Admin.limitsAndPermissions = new AdminLimitsAndPermissions();
                Admin.limitsAndPermissions.permission = permissions;
            }
        }

        protected override void dumpInterfacePreferences()
        {
            base.dumpInterfacePreferences();

            UiModeEntity mode = null;
            // In power user mode the order is: lock flag gives Simple_Locked, then simple flag
            // gives Simple, else null, so the lock wins over the simple flag. Otherwise the
            // classic flag gives Classic, else Smb.
            if (isPowerUserMode())
            {
                if (serverParams.ContainsKey(MISC_SIMPLE_PANEL_LOCK) && serverParams[MISC_SIMPLE_PANEL_LOCK] == "true")
                {
                    mode = new UiModeEntity(UiModeType.Simple_Locked);
                }
                else if (serverParams.ContainsKey(MISC_SIMPLE_PANEL) && serverParams[MISC_SIMPLE_PANEL] == "true")
                {
                    mode = new UiModeEntity(UiModeType.Simple);
                }
            }
            else
            {
                if (serverParams.ContainsKey(MISC_CLASSIC_PANEL) && serverParams[MISC_CLASSIC_PANEL] == "true")
                {
                    mode = new UiModeEntity(UiModeType.Classic);
                }
                else
                {
                    mode = new UiModeEntity(UiModeType.Smb);
                }
            }

            // Always assigned, so in power user mode with neither flag set, any earlier uiMode is
            // replaced by null.
            Server.interfacePreferences.uiMode = mode;
        }

        protected override ServerPreferences dumpServerPreferences()
        {
            ServerPreferences serverPrefs = base.dumpServerPreferences();
            
            dumpTechnicalDomain(serverPrefs);
            dumpUpdateSettings(serverPrefs);

            return serverPrefs;
        }

        private void dumpUpdateSettings(ServerPreferences serverPrefs)
        {
            try
            {
                // A missing key counts as false. Values are compared with "True" ignoring case, so
                // "true" and "TRUE" match but "1" does not.
                bool automaticUpdates = m_smbSettings.ContainsKey(MISC_AUTOMATIC_UPDATES) &&
                        String.Equals(m_smbSettings[MISC_AUTOMATIC_UPDATES], Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
                bool autoupgradeToStable = serverParams.ContainsKey(MISC_AUTOUPGRADE_TO_STABLE) &&
                        String.Equals(serverParams[MISC_AUTOUPGRADE_TO_STABLE], Boolean.TrueString, StringComparison.OrdinalIgnoreCase);

                // The branch defaults to "release" when the key is absent.
                string branch = serverParams.ContainsKey(MISC_AUTOUPGRADE_BRANCH) ? serverParams[MISC_AUTOUPGRADE_BRANCH] : "release";

                serverPrefs.updateSettings = new UpdateSettings(automaticUpdates, autoupgradeToStable, branch);
            }
            catch (Exception ex)
            {
                // Any exception leaves updateSettings unset by this method, and the server dump
                // carries on.
                DumpEnv.ignoreException(ex);
            }
        }

        private void dumpTechnicalDomain(ServerPreferences serverPrefs)
        {
            // With neither key present, technicalDomain is left as the base set it.
            if (!serverParams.ContainsKey(MISC_PREVIEW_ZONE_DOMAIN_ID) &&
                !serverParams.ContainsKey(MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME))
                return;

            string domainName = null;

            if (serverParams.ContainsKey(MISC_PREVIEW_ZONE_DOMAIN_ID))
            {
                domainName = PsaStructure.GetDomainFromId(serverParams[MISC_PREVIEW_ZONE_DOMAIN_ID]);
            }

            // When both keys exist, the external name wins, because it is assigned second. An
            // empty result leaves technicalDomain unchanged.
            if (serverParams.ContainsKey(MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME))
            {
                domainName = serverParams[MISC_PREVIEW_ZONE_EXTERNAL_DOMAIN_NAME];
            }

            if (!String.IsNullOrEmpty(domainName))
            {
                serverPrefs.technicalDomain = domainName;
            }
        }

        protected override DnsSettings dumpDnsSettings()
        {
            DnsSettings dnsSettings = base.dumpDnsSettings();

            bool subdomainOwnZones = false;

            // A missing key or an unparsable value leaves subdomainOwnZones false. TryParse
            // accepts "true" in any letter case.
            if (serverParams.ContainsKey(MISC_SUBDOMAIN_OWN_ZONES))
            {
                Boolean.TryParse(serverParams[MISC_SUBDOMAIN_OWN_ZONES], out subdomainOwnZones);
            }
            dnsSettings.subdomainOwnZones = new CBoolean(subdomainOwnZones);
            
            return dnsSettings;
        }
    }
}
