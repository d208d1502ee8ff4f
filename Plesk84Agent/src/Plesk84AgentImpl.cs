/*
 * Prepares a migration dump through the IAgent interface. Initialize stores the parameters,
 * creates the shared quick-info object and sets the status to Idle, so it must run before the dump
 * and XML calls that read that object. GetQuickInfoXml and GetIPAddressesXml pass straight through
 * to it. PrepareDump builds new dump engines around it and hands the description to
 * DumpWriter.GetDump, moving the status from Busy to Ready, or back to Idle on failure.
 */
using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using PleskBackup811;
using PleskBackupMigratorCore;

namespace Plesk84Agent
{
    public class Plesk84AgentImpl : IAgent
    {
#region Local private members

        /// <summary>
        /// Holds the default AgentStatus value until Initialize sets it to Idle; only Initialize
        /// and PrepareDump change it.
        /// </summary>
        private AgentStatus m_status;

        private MigrationParameters m_migrParams;

        private PleskBackup811.AgentQuickInfo m_agentQuickInfo;

        private PleskBackupDump m_backupDump;

        private DumpWriter m_dumpWriter;

#endregion Local private members

        private void initQuickInfoEngine()
        {
            m_agentQuickInfo = new PleskBackup811.AgentQuickInfo();
        }
        
        /// <summary>
        /// Both engines get m_agentQuickInfo, so before Initialize has run they are handed null.
        /// </summary>
        private void initDumpEngine()
        {
            m_backupDump     = new PleskBackupDump(m_agentQuickInfo);
            m_dumpWriter     = new DumpWriter(m_agentQuickInfo, m_backupDump);
        }
        
        public Plesk84AgentImpl()
        {
            MisaTec.PsaUtils.InitBackup();
        }

        public DumpDescription InitializeDump(DumpDescription dumpDesc)
        {
            if (null == dumpDesc)
            {
                throw new ArgumentNullException("dumpDesc");
            }

            // Stamps a fixed format ID, format version 8.4.0 and file name onto the caller's
            // object, then returns that same object.
            dumpDesc.m_FormatID               = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
            dumpDesc.m_FormatVersion          = new Version(8, 4, 0);
            dumpDesc.m_LocalNativeDumpFileName = "psaDump.zip";

            Logger.Debug(string.Format(
                "Plesk84AgentImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})", 
                dumpDesc.m_FormatID, dumpDesc.m_FormatVersion));

            return dumpDesc;
        }

        public Version AgentVersion
        {
            get
            {
                // This is the version of the assembly holding this class, not the 8.4.0 format
                // version set in InitializeDump.
                return this.GetType().Assembly.GetName().Version;
            }
        }

        public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts)
        {
            if (null == dumpDesc)
            {
                throw new ArgumentNullException("dumpDesc");
            }
            
            Logger.Debug(string.Format("Plesk84AgentImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));
            
            m_status = AgentStatus.Busy;
            
            // A new PleskBackupDump and DumpWriter are built on each call, while the quick-info
            // object from Initialize is shared across calls.
            initDumpEngine();
            
            // If GetDump throws, the exception passes to the caller and Status goes back to Idle.
            try
            {
                // The description returned by GetDump replaces the one passed in and is what the
                // caller gets back.
                dumpDesc = m_dumpWriter.GetDump(dumpDesc, selectedAccounts);
            }
            catch
            {
                // A failed dump leaves the agent idle, not busy.
                m_status = AgentStatus.Idle;
                throw;
            }
            
            // Ready is reached only when GetDump returns without throwing.
            m_status = AgentStatus.Ready;

            Logger.Debug("Plesk84AgentImpl::PrepareDump finished");

            return dumpDesc;
        }

        public string PlatformID
        {
            get
            {
                return "{9F933F03-FBF1-4058-816B-D531946C3D22}";
            }
        }

        public bool Initialize(MigrationParameters param)
        {
            if (null == param)
            {
                throw new ArgumentNullException("param");
            }
            
            Logger.Debug("Plesk84AgentImpl::Initialize");
            m_migrParams = param;
            // Calling Initialize again replaces the quick-info object, and later dumps use the new
            // one.
            initQuickInfoEngine();
            
            m_status = AgentStatus.Idle;
            
            return true;
        }
        
        public AgentStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public string GetQuickInfoXml()
        {
            Logger.Debug("Plesk84AgentImpl::GetQuickInfoXml");
            // Throws NullReferenceException if Initialize has not run, because m_agentQuickInfo is
            // still null.
            return m_agentQuickInfo.GetQuickInfoXml();
        }
        
        public string GetIPAddressesXml(string selectedAccounts)
        {
            Logger.Debug("Plesk84AgentImpl::GetIPAddressesXml");
            return m_agentQuickInfo.GetIPAddressesXml(selectedAccounts);
        }
    }
}
