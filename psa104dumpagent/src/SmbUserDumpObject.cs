/*
 * After the base user dump, sets the user's subscription name to the display name of the user's
 * subscription domain. If the subscription id is not "0" but no display name is found, the name
 * becomes "removed". With an id of "0" or no user row, nothing is set.
 */
using psa103dumpagent;
using psa9dumpagent;
using psadumpschema;
using psadumpagent;
using psadumpschema.Types;
using System;

namespace psa104dumpagent
{
    public class SmbUserDumpObject: psa103dumpagent.SmbUserDumpObject
    {
        public SmbUserDumpObject(Psa9DumpAgent dumpAgent, object owner, User user) : base(dumpAgent, owner, user) { }


        public override void dump()
        {
            base.dump();
            using(PSASQLRecordSet rs = DumpEnv.db.query("SELECT domains.displayName, smb_users.subscriptionDomainId FROM smb_users LEFT OUTER JOIN domains ON smb_users.subscriptionDomainId = domains.id WHERE smb_users.id = ?", _user.id))
            {
                if (rs.next())
                {
                    if (!String.IsNullOrEmpty(rs["displayName"]))
                    {
                        _user.subscriptionName = rs["displayName"];
                    }
                    else if (rs["subscriptionDomainId"] != "0")
                    {
                        _user.subscriptionName = "removed";
                    }
                }
            }
        }
    }
}
