/*
 * Builds this namespace's dump agent and structure, and estimates the backup size by summing
 * disk_usage columns for each domain. The only-hosting, only-mail and only-database flags choose
 * which columns are summed, and the dump parameters choose the domains. Errors become warnings, so
 * a size is still returned, possibly lower than the real total.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;

namespace psa104dumpagent
{
    public class PsaDumpEnv: psa103dumpagent.PsaDumpEnv
    {
        public PsaDumpEnv(DumpParams _params) : base(_params) { }

        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
        {
            return new PsaDumpAgent(this, fsCreator);
        }

        public override ulong CalculateBackupSize()
        {
            // A configuration-only dump is estimated at 0 without running any query.
            if (ConfigurationOnly)
                return 0;

            ulong res = 0;
            try
            {
                List<string> fieldsList = new List<string>();

                // Each category is included unless a flag limits the dump to another one. For
                // example, OnlyMail alone gives mailboxes and maillists; with no flag set, all ten
                // columns are summed.
                if (!OnlyHosting && !OnlyDatabase)
                {
                    fieldsList.Add("mailboxes");
                    fieldsList.Add("maillists");
                }

                if (!OnlyHosting && !OnlyMail)
                {
                    fieldsList.Add("mysql_dbases");
                    fieldsList.Add("mssql_dbases");
                }

                if (!OnlyDatabase && !OnlyMail)
                {
                    fieldsList.Add("httpdocs");
                    fieldsList.Add("httpsdocs");
                    fieldsList.Add("subdomains");
                    fieldsList.Add("web_users");
                    fieldsList.Add("anonftp");
                    fieldsList.Add("webapps");
                }

                // A single query text serves every domain, with the domain id bound on each call.
                string query = String.Format("SELECT {0} FROM disk_usage WHERE dom_id = ?", String.Join(", ", fieldsList.ToArray()));

                foreach (string domain in getDomainsListForBackupSizeCalculatioin())
                {
                    try
                    {
                        using (PSASQLRecordSet recordSet = this.db.query(query, PsaStructure.GetDomainId(domain)))
                        {
                            // A domain with no disk_usage row adds nothing.
                            if (!recordSet.next())
                                continue;

                            foreach (string field in fieldsList)
                            {
                                try
                                {
                                    // Each column is parsed on its own, so a bad value loses only
                                    // that column. For example, mailboxes "100" and maillists "20"
                                    // add 120.
                                    res += Convert.ToUInt64(recordSet[field]);
                                }
                                catch (Exception ex)
                                {
                                    addWarning(String.Format("Unable to parse content of psa.disk_usage.{0} for domain {1}", field, domain), ex.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        addWarning(String.Format("Unable to get disk usage data for domain {0}", domain), ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                addWarning(String.Format("Unable to get disk usage data"), ex.ToString());
            }
            return res;
        }

        List<string> getDomainsListForBackupSizeCalculatioin()
        {
            List<string> list = new List<string>();
            // Full or admin dumps take every domain. Otherwise, domains are gathered from the
            // listed resellers (their own domains and their clients'), the listed clients and the
            // listed domains, and each reseller and client list is filtered first.
            if (Params.DumpAll || Params.m_dumpAdminInfo)
            {
                list.AddRange(PsaStructure.GetAllDomains());
            }
            else
            {
                if (Params.Resellers != null)
                {
                    List<string> resellers = new List<string>(Params.Resellers);
                    FilterReselers(resellers);
                    foreach (string reseller in resellers)
                    {
                        list.AddRange(PsaStructure.GetDomains(reseller));

                        List<string> clients = new List<string>(PsaStructure.GetClients(reseller));
                        FilterClients(clients);
                        foreach (string client in clients)
                        {
                            list.AddRange(PsaStructure.GetDomains(client));
                        }
                    }
                }
                if (Params.Clients != null)
                {
                    List<string> clients = new List<string>(Params.Clients);
                    FilterClients(clients);
                    foreach (string client in clients)
                    {
                        list.AddRange(PsaStructure.GetDomains(client));
                    }
                }
                if (Params.Domains != null)
                {
                    list.AddRange(Params.Domains);
                }
                // Removes duplicates, keeping the first-seen order. A domain can come from several
                // sources, such as a client listed directly and also under a listed reseller, and
                // without this step it would be counted twice.
                List<string> tempList = new List<string>();
                foreach(string d in list)
                {
                    if (!tempList.Contains(d))
                        tempList.Add(d);
                }
                list = tempList;
            }
            return list;
        }

        protected override PsaStructure getPsaStructure()
        {
            // getPsaDumpagent creates a new agent on each call, so the structure gets its own
            // agent. Init runs before the structure is returned.
            Psa104Structure newPsaStructure = new Psa104Structure((PsaDumpAgent)getPsaDumpagent(this.getFileStructureCreator()));
            newPsaStructure.Init();
            return newPsaStructure;
        }
    }
}
