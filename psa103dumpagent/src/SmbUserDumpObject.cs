/*
 * Adds two SMB service details to a user dump: its file sharing account id and the external ids of
 * applications assigned to it. Unlike the role dump this also runs for conflict-only dumps, and a
 * query failure is not caught here but goes to the caller.
 */
using System;
using psa9dumpagent;

using psadumpschema;
using psadumpagent;

namespace psa103dumpagent
{
    public class SmbUserDumpObject : psa100dumpagent.SmbUserDumpObject
    {
        public SmbUserDumpObject(Psa9DumpAgent dumpAgent, object owner, User user)
            : base(dumpAgent, owner, user)
        { }

        public override void dump()
        {
            base.dump();
            PSASQLRecordSet rs = DumpEnv.db.query(
@"SELECT
smb_servicePermissionAccounts.externalId 
FROM smb_servicePermissionAccounts 
INNER JOIN smb_servicePermissions ON smb_servicePermissionAccounts.servicePermissionId = smb_servicePermissions.id 
INNER JOIN smb_serviceProviders ON smb_serviceProviders.id = smb_servicePermissions.serviceProviderId 
WHERE smb_serviceProviders.classname ='Smb_Service_Provider_FileSharing' AND smb_servicePermissions.permissionCode='sharing' AND smb_servicePermissionAccounts.userId = ?", _user.id);
            using (rs)
            {
                // Only the first row is read; a null or empty externalId leaves fileSharingId as
                // the base dump set it.
                if (rs.next() && !String.IsNullOrEmpty(rs["externalId"]))
                {
                    _user.fileSharingId = rs["externalId"];
                }
            }
            PSASQLRecordSet rs2 = DumpEnv.db.query(
@"SELECT
smb_serviceInstances.externalId 
FROM smb_serviceInstances 
INNER JOIN  smb_servicePermissions ON smb_serviceInstances.id = smb_servicePermissions.serviceInstanceId 
INNER JOIN smb_userServicePermissions ON smb_userServicePermissions.servicePermissionId = smb_servicePermissions.id 
WHERE smb_userServicePermissions.userId = ?", _user.id);
            using (rs2)
            {
                // Each matching row appends its instance externalId after whatever the base dump
                // already put in the list.
                while (rs2.next())
                {
                    _user.limitsAndPermissions.assignedApplication.Add(rs2["externalId"]);
                }
            }
        }
    }
}
