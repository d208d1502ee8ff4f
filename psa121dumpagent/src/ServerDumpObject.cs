/*
 * Extends the server-level dump with admin client parameters, ModSecurity rule set content, admin
 * scheduled tasks read from embedded XML, and the interface UI mode. Cron settings are not dumped
 * here.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa9dumpagent;
using psa121dumpagent.Dumpers;

namespace psa121dumpagent
{
   public class ServerDumpObject : psa120dumpagent.ServerDumpObject
   {
      #region Constructors
      public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server)
         : base(dumpAgent, owner, server)
      {
      }
      #endregion

      #region Overrides
      protected override void doServerDump()
      {
         base.doServerDump();
         // Replaces any admin properties from the base dump with a new object holding only the
         // client parameters read for the admin id.
         Admin.properties = new AdminProperties();
         Admin.properties.clParams = DumpAgent.DumpersFactory.ClientDumper.dumpClientParams(DumpAgent.DumpersFactory.ClientDumper.getClientParams(Admin.id));
         string baseDir;
         List<string> ruleSets;
         getModSecurityDirs(out baseDir, out ruleSets);
         // ModSecurity content is added only when the base directory is non-blank and exists and
         // at least one rule set was listed; if getModSecurityDirs fails, these checks skip it.
         if (!string.IsNullOrWhiteSpace(baseDir) && Directory.Exists(baseDir) && ruleSets != null && ruleSets.Count > 0)
         {
            m_contentBuilder.AddDirectoryToContent(Server, CidType.MODSECURITY, baseDir, Server, "modsecurity", ruleSets.ToArray(), null);
         }
      }
      protected override void embedData(object obj, XmlDocument data)
      {
         base.embedData(obj, data);
         Admin admin = Admin;
         if (admin != null)
            embedAdminData(admin, data);
      }
      protected virtual void embedAdminData(Admin admin, XmlDocument data)
      {
         // Tasks come from scheduled-tasks/scheduled-task under the document root and are embedded
         // only when the admin has preferences; the cast requires the local DumpersFactory.
         if (admin.preferences != null)
         {
            admin.preferences.scheduledTasks = new List<ScheduledTask>();
            foreach (XmlElement scheduledTaskNode in data.DocumentElement.SelectNodes("scheduled-tasks/scheduled-task"))
               admin.preferences.scheduledTasks.Add(((Dumpers.DumpersFactory)DumpAgent.DumpersFactory).ScheduledTaskDumper.dumpScheduledTask(scheduledTaskNode));
         }
      }

      protected override string dumpCronSettings(string sysUserName)
      {
         return null;
      }

      protected override void dumpInterfacePreferences()
      {
         base.dumpInterfacePreferences();

         // Classic mode is recorded unless power user mode is on; otherwise uiMode is set to null,
         // replacing any base value.
         UiModeEntity uiMode = null;
         if (!isPowerUserMode())
            uiMode = new UiModeEntity(UiModeType.classic);

         Server.interfacePreferences.uiMode = uiMode;
      }
      /// <summary>
      /// The first output line of --rules-base-dir is the base directory and each output line of
      /// --list-rulesets is a rule set. An exception is only logged, so outputs keep what was set
      /// before it, such as a base directory with null rule sets.
      /// </summary>
      protected void getModSecurityDirs(out string baseDir, out List<string> ruleSets)
      {
         baseDir = null;
         ruleSets = null;
         try
         {
            string[] res = DumpEnv.execUtil("modsecuritymng.exe", "--rules-base-dir");
            if (res.Length > 0)
            {
               baseDir = res[0];
            }
            ruleSets = new List<string>(DumpEnv.execUtil("modsecuritymng.exe", "--list-rulesets"));
         }
         catch (Exception ex)
         {
            DumpEnv.addDebug("Unable to get rules base dir and rule sets list from modsecuritymng", ex.ToString());
         }
      }
      #endregion
   }
}
