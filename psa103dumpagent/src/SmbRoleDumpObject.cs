/*
 * Adds service permissions to an SMB role dump, except in conflict-only dumps. One query joins
 * providers, instances and permissions with the role's permission links, and each row becomes a
 * permission passed true as its last argument. A failure logs a warning and leaves the role
 * without these permissions instead of failing the dump.
 */
using System;
using System.Collections.Generic;

using psa9dumpagent;

using psadumpschema;
using psadumpagent;

namespace psa103dumpagent
{
    public class SmbRoleDumpObject : psa100dumpagent.SmbRoleDumpObject
    {
        public SmbRoleDumpObject(Psa9DumpAgent dumpAgent, IRolesOwner owner, Role role)
            : base(dumpAgent, owner, role)
        { }

        public override void dump()
        {
            base.dump();

            if (DumpEnv.Params.ForConflicts)
            {
                return;
            }

            List<RoleServicePermission> servicePerms = new List<RoleServicePermission>();
            try
            {
                PSASQLRecordSet rs = DumpEnv.db.query(
@"SELECT 
smb_serviceProviders.classname, 
smb_serviceInstances.description, 
smb_serviceInstances.externalId, 
smb_servicePermissions.serviceInstanceId, 
smb_servicePermissions.permissionCode, 
smb_servicePermissions.class 
FROM smb_serviceProviders 
INNER JOIN smb_serviceInstances ON smb_serviceInstances.serviceProviderId = smb_serviceProviders.id 
INNER JOIN smb_servicePermissions ON smb_servicePermissions.serviceInstanceId = smb_serviceInstances.id AND smb_servicePermissions.serviceProviderId = smb_serviceProviders.id 
INNER JOIN smb_roleServicePermissions ON smb_roleServicePermissions.servicePermissionId = smb_servicePermissions.id 
WHERE smb_roleServicePermissions.roleId = ?", _role.id);

                using (rs)
                {
                    while (rs.next())
                    {
                        // Column indices follow the SELECT list: classname, permissionCode, class,
                        // externalId and description, in the order the constructor takes them.
                        servicePerms.Add(new RoleServicePermission(rs[0], rs[4], rs[5], rs[2], rs[1], true));
                    }
                    // Assigned even when no rows match, giving an empty list.
                    _role.limitsAndPermissions.servicePermission = servicePerms;
                }
            }
            catch (Exception e)
            {
                DumpEnv.addWarning("Unable to backup service permissions for role " + _role.name);
                DumpEnv.ignoreException(e);
            }
        }
    }
}
