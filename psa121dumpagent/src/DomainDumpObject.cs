/*
 * Extends the domain dump with data from the panel database and from an embedded XML document:
 * external ids on FTP users and databases, database-user privileges, scheduled tasks of the
 * hosting system user, the sites that last selected a database, and ICP parameters for domains and
 * aliases. Each override calls its base first and then adds fields to the object the base
 * produced, so the base dump shape is kept. Statistics reporting reads the domain's disk_usage row
 * and pairs each raw size with packed sizes summed from content files already attached to the
 * dumped domain. ICP data is read only when the panel version is at least 12.5.28.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa121dumpagent
{
   public class DomainDumpObject : psa120dumpagent.DomainDumpObject
   {
      #region Constructors
      public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Domain domain)
         : base(dumpAgent, owner, domain)
      {
      }

      public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace)
         : base(dumpAgent, owner, site, webspace)
      {
      }
      #endregion

      #region Methods
      protected override FtpUser dumpFtpUser(PSASQLRecordSet rs)
      {
         FtpUser ftpUser = base.dumpFtpUser(rs);

         // An empty or null column leaves externalId as the base set it.
         if (!string.IsNullOrEmpty(rs["external_id"]))
            ftpUser.externalId = rs["external_id"];

         return ftpUser;
      }

      protected override void embedData(object obj, XmlDocument data)
      {
         // Scheduled tasks are embedded only when the whole phosting.preferences.sysuser chain
         // exists; any missing link skips them.
         base.embedData(obj, data);
         DomainPhosting phosting = ((Domain)Domain).phosting;
         if (phosting != null && phosting.preferences != null && phosting.preferences.sysuser != null)
            embedSysUserData(phosting.preferences.sysuser, data);
      }
      protected override void embedDbUserData(DbUser dbUser, XmlDocument data)
      {
         base.embedDbUserData(dbUser, data);

         // Replaces any existing list with privileges from the privilege elements of the user
         // element whose id attribute equals dbUser.id.
         dbUser.privileges = new List<DbUserPrivilege>();
         foreach (XmlElement privilege in data.DocumentElement.SelectNodes("database-users/user[@id = '" + dbUser.id + "']/privileges/privilege"))
         {
            // A privilege whose construction throws is logged at debug and warning level and
            // skipped, so one bad element does not stop the rest.
            try
            {
               dbUser.privileges.Add(new DbUserPrivilege()
               {
                  name = privilege.GetAttribute("name"),
                  granted = new CBoolean(privilege.GetAttribute("granted"))
               });
            }
            catch (Exception ex)
            {
               DumpEnv.addDebug(string.Format("Unable to dump the priveledge of database user '{0}'", dbUser.name), ex.ToString());
               DumpEnv.addWarning(string.Format("Unable to dump the priveledge of database user '{0}'", dbUser.name), ex.Message);
            }
         }
      }
      protected virtual void embedSysUserData(SysUser sysUser, XmlDocument data)
      {
         // Tasks come from the sysuser element whose name attribute equals sysUser.name; the cast
         // requires the agent's factory to be this namespace's DumpersFactory.
         sysUser.scheduledTasks = new List<ScheduledTask>();
         foreach (XmlElement scheduledTaskNode in data.DocumentElement.SelectNodes("sysuser[@name = '" + sysUser.name + "']/scheduled-tasks/scheduled-task"))
            sysUser.scheduledTasks.Add(((Dumpers.DumpersFactory)((Psa9DumpAgent)DumpAgent).DumpersFactory).ScheduledTaskDumper.dumpScheduledTask(scheduledTaskNode));
      }
      protected override Database dumpDatabase(
         object contentOwner,
         string ownerGuid,
         string dbId,
         string dbName,
         string dbType,
         string dbServerId,
         string defaultUserId)
      {
         Database db = base.dumpDatabase(contentOwner, ownerGuid, dbId, dbName, dbType, dbServerId, defaultUserId);

         // Looks up by db.id as returned by the base dump, not by the dbId argument.
         using (PSASQLRecordSet rs = Db.query("SELECT external_id FROM data_bases WHERE `id` = ?", db.id))
         {
            if (rs.next() && !string.IsNullOrEmpty(rs["external_id"]))
               db.externalId = rs["external_id"];
         }

         // Matches the webspace by guid, then the webspace itself (same id) and its sites
         // (webspace_id), keeping those whose lastDatabaseSelectedId parameter equals dbId;
         // relatedSites is an empty list when none match.
         using(PSASQLRecordSet rs = Db.query(@"SELECT d.displayName AS siteName FROM domains AS w
                INNER JOIN domains AS d ON d.id = w.id OR d.webspace_id = w.id
                INNER JOIN dom_param AS p ON p.dom_id = d.id AND p.param = 'lastDatabaseSelectedId' AND p.val = ?
                WHERE w.guid = '?'",
            dbId, ownerGuid))
         {
            db.relatedSites = new List<RelatedSite>();
            while (rs.next())
            {
               db.relatedSites.Add(new RelatedSite()
               {
                  name = rs["siteName"]
               });
            }
         }

         return db;
      }

      /// <summary>
      /// Cron settings are not dumped here; scheduled tasks are taken from the embedded XML by
      /// embedSysUserData instead.
      /// </summary>
      protected override string dumpCronSettings(string sysUserName)
      {
         return null;
      }

      protected override void ReportDomainStatistics()
      {
         // Statistics are skipped entirely in migration mode.
         if (DumpEnv.Params.MigrationMode)
            return;

         // Columns are web size (httpdocs plus httpsdocs), database size (MySQL plus MSSQL) and
         // mail size; long.Parse throws if a value is not numeric.
         using (PSASQLRecordSet rs = Db.query(
            "SELECT httpdocs + httpsdocs, mysql_dbases + mssql_dbases, mailboxes FROM disk_usage WHERE dom_id = ?", Domain.id))
         {
            while (rs.next())
            {
               reportVhostStatistics(long.Parse(rs[0]));
               reportDbStatistics(long.Parse(rs[1]));
               reportMailStatistics(long.Parse(rs[2]));
            }
         }
      }

      private void reportVhostStatistics(long vhostSize)
      {
         DomainPhosting phosting = ((Domain)Domain).phosting;
         if (phosting == null || phosting.content == null)
            return;

         // Only VHOST-type content counts toward the web packed size.
         long packedSize = getContentPackedSize(phosting.content.cid, (int)CidType.VHOST);
         DumpEnv.Statistics.AddVhostStatistics(packedSize, vhostSize);
      }

      private void reportDbStatistics(long dbSize)
      {
         if (Domain.databases == null || Domain.databases.database == null)
            return;

         // Sums packed sizes of all database content of any cid type; the statistic is reported
         // only when the total is non-zero.
         long packedSize = 0;
         foreach (Database db in Domain.databases.database)
         {
            if (db.content != null)
               packedSize += getContentPackedSize(db.content.cid, -1);
         }

         if (packedSize != 0)
            DumpEnv.Statistics.AddDbStatistics(packedSize, dbSize);
      }

      private void reportMailStatistics(long mailSize)
      {
         if (Domain.mailsystem == null || Domain.mailsystem.content == null)
            return;

         long packedSize = getContentPackedSize(Domain.mailsystem.content.cid, -1);
         DumpEnv.Statistics.AddMailStatistics(packedSize, mailSize);
      }

      /// <summary>
      /// An includeFilter of -1 counts every cid; otherwise only cids whose type equals it.
      /// Example: VHOST cids with files of 10 and 20 bytes plus another cid with 5 give 30 for the
      /// VHOST filter and 35 for -1.
      /// </summary>
      private long getContentPackedSize(List<Cid> cids, int includeFilter)
      {
         long size = 0;
         foreach (Cid cid in cids)
         {
            if (includeFilter != -1 && (int)cid.type.Value != includeFilter)
               continue;

            foreach (ContentFile file in cid.ContentFile)
               size += file.size.Value;
         }

         return size;
      }
      protected override DomainAlias getDomainAlias(PSASQLRecordSet rs)
      {
         DomainAlias alias = base.getDomainAlias(rs);
         // Aliases get ICP parameters only on panel 12.5.28 or later.
         if (ixvarel.Config.getPSAVersion() >= new Version("12.5.28"))
            alias.icp = getIcp(rs);
         return alias;
      }

      protected override void dumpDomainExtra()
      {
         base.dumpDomainExtra();

         if (ixvarel.Config.getPSAVersion() < new Version("12.5.28"))
            return;

         using (PSASQLRecordSet rs = Db.query(
            "SELECT icpStatus, icpPermit FROM `domains` WHERE `name` = '?'", Domain.ascName))
         {
            // A domain missing from the domains table aborts with BUException.
            if (!rs.next())
               throw new BUException(string.Format("Could not found domain '{0}' in the database!", Domain.ascName));

            Domain domain = (Domain)Domain;
            domain.icp = getIcp(rs);
         }
      }

      /// <summary>
      /// Returns null when status is 0 and the permit is empty; otherwise the status becomes a
      /// CBoolean and the permit is UTF-8 encoded then Base64, so "AB" becomes "QUI=".
      /// </summary>
      private IcpParams getIcp(PSASQLRecordSet rs)
      {
         int icpStatus = rs.getInt32("icpStatus");
         string icpPermit = rs.getItemByName("icpPermit");

         if (icpStatus != 0 || !string.IsNullOrEmpty(icpPermit))
         {
            return new IcpParams()
            {
               status = new CBoolean(icpStatus),
               permit = Convert.ToBase64String(Encoding.UTF8.GetBytes(icpPermit))
            };
         }

         return null;
      }
      #endregion
   }
}
