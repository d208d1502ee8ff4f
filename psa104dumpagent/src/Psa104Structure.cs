/*
 * Domain queries: it lists the vhost domains of a subscription, and it picks the domains with
 * Apache error documents enabled from among the selected domains and their sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using psa102dumpagent;
using psa9dumpagent;
using psadumpagent;

namespace psa104dumpagent
{
    public class Psa104Structure : Psa102Structure
    {
        public Psa104Structure(PsaDumpAgent dumpAgent) : base(dumpAgent) {}

        public override IList<String> GetSubscriptionInternalVhosts(String domainName, bool ascName)
        {
            // Returns each 'vrt_hst' domain whose webspace_id is the given domain's id, as its
            // name or displayName depending on ascName. No match gives an empty list.
            List<String> result = new List<string>();

            using (PSASQLRecordSet rs = Env.db.query(
                "SELECT `name`, `displayName` from `domains` where `webspace_id` = ? and `htype` = 'vrt_hst'",
                    getDomainData(domainName).id))
            {
                while (rs.next())
                    result.Add(ascName ? rs["name"] : rs["displayName"]);
            }

            return result;
        }

        public override List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains)
        {
            var subdomains = selectedDomains.Select(d => GetDomainAscName(d));
            List<string> enabledErrordocsVhosts = new List<string>();

            using (PSASQLRecordSet rs = Env.db.query("SELECT name, webspace_id FROM domains INNER JOIN dom_param ON id = dom_id WHERE param = 'apacheErrorDocs' AND val = 'true'"))
            {
                while (rs.next())
                {
                    // A row is kept if its name is one of the selected domains, or if its
                    // webspace_id equals a selected domain's id. For example, selecting only a
                    // domain with id 5 keeps that domain plus every row with webspace_id 5.
                    if (!subdomains.Contains(rs["name"]) && !selectedDomains.Any(d => GetDomainId(d) == rs["webspace_id"]))
                        continue;
                    enabledErrordocsVhosts.Add(rs["name"]);
                }
            }
            return enabledErrordocsVhosts;
        }
    }
}
