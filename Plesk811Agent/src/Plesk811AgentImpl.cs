/*
 * Exposes a migration agent that reports server quick info and produces a dump. Initialize stores
 * the parameters, creates the quick-info engine and sets the status to Idle. The quick-info and
 * IP-address methods and PrepareDump all build on that engine, so Initialize must run first.
 * PrepareDump builds a fresh dump object and writer, then runs the writer while the status moves
 * from Busy to Ready, or back to Idle if it throws. InitializeDump only stamps the format identity
 * and file name onto the caller's description.
 */
using System;
using Microsoft.Win32;
using PleskBackup811;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;


namespace Plesk811Agent
{
    public class Plesk811AgentImpl : IAgent
    {
        /// <summary>
        /// Holds the enum's default value until Initialize sets it to Idle; only PrepareDump later
        /// moves it to Busy, then Ready or Idle.
        /// </summary>
        AgentStatus m_status;
        MigrationParameters m_migrParams;

        AgentQuickInfo m_agentQuickInfo;

        PleskBackupDump m_backupDump;

        PleskBackupMigratorCore.DumpWriter m_dumpWriter;

        // *****************************************************************************
        void initQuickInfoEngine()
        {
            m_agentQuickInfo = new AgentQuickInfo();
        }
        // *****************************************************************************
        void initDumpEngine()
        {
            // Both dump objects share the quick-info instance from Initialize. Each PrepareDump
            // call replaces the previous pair with new ones.
            m_backupDump = new PleskBackupDump(m_agentQuickInfo);
            m_dumpWriter = new PleskBackupMigratorCore.DumpWriter(m_agentQuickInfo, m_backupDump);

        }

        // *****************************************************************************
        public Plesk811AgentImpl()
        {
            MisaTec.PsaUtils.InitBackup();
        }
        // *****************************************************************************
        public DumpDescription InitializeDump(DumpDescription dumpDesc)
        {
            if (dumpDesc == null)
                throw new ArgumentNullException("dumpDesc");

            // These fixed values overwrite whatever the caller put in the description, and the
            // same object is returned.
            dumpDesc.m_FormatID = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
            dumpDesc.m_FormatVersion = new Version(8, 1, 1);
            dumpDesc.m_LocalNativeDumpFileName = "psaDump.zip";

            Logger.Debug( String.Format("Plesk811AgentImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})",
                dumpDesc.m_FormatID, dumpDesc.m_FormatVersion) );
            return dumpDesc;
        }
        /// <summary>
        /// Comes from the assembly metadata, so it can differ from the 8.1.1 format version set in
        /// InitializeDump.
        /// </summary>
        public Version AgentVersion { get { return GetType().Assembly.GetName().Version; } }

        // *****************************************************************************
        public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts)
        {
            if (dumpDesc == null)
                throw new ArgumentNullException("dumpDesc");

            Logger.Debug(String.Format("Plesk811AgentImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));
            m_status = AgentStatus.Busy;

            initDumpEngine();
            try
            {
                dumpDesc = m_dumpWriter.GetDump(dumpDesc, selectedAccounts);
            }
            catch
            {
                // A failed dump leaves the agent idle, not busy.
                m_status = AgentStatus.Idle;
                throw;
            }

            // Reached only when GetDump returns without throwing. The description the writer
            // returns replaces the one passed in.
            m_status = AgentStatus.Ready;

            Logger.Debug("Plesk811AgentImpl::PrepareDump finished");
            return dumpDesc;
        }
        // *****************************************************************************
        public string PlatformID { get { return "{5867E902-745C-4986-999E-CD84B1CDE539}"; } }
        // *****************************************************************************
        public bool Initialize(MigrationParameters param)
        {
            if (param == null)
                throw new ArgumentNullException("param");

            Logger.Debug("Plesk811AgentImpl::Initialize");
            m_migrParams = param;
            initQuickInfoEngine();
            m_status = AgentStatus.Idle;
            return true;
        }

        // *****************************************************************************
        public AgentStatus Status { get { return m_status; } }
        // *****************************************************************************
        public string GetQuickInfoXml()
        {
            Logger.Debug("Plesk811AgentImpl::GetQuickInfoXml");
            // Requires a prior Initialize call, because the engine field is assigned only there.
            return m_agentQuickInfo.GetQuickInfoXml();
        }
        // *****************************************************************************
        public string GetIPAddressesXml(string selectedAccounts)
        {
            Logger.Debug("Plesk811AgentImpl::GetIPAddressesXml");
            // The account selection is passed through unchanged.
            return m_agentQuickInfo.GetIPAddressesXml(selectedAccounts);
        }
    }
}
