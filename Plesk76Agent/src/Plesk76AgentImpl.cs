/*
 * Implements the migrator agent interface on top of a quick-info engine and a dump writer.
 * Initialize stores the parameters, creates the quick-info object and sets the status to Idle. The
 * quick-info and IP queries, and every dump engine built later, depend on that object, so
 * Initialize must run first. PrepareDump builds a new dump object and writer on each call, then
 * lets the writer fill in the description. Status moves to Busy, then to Ready on success or back
 * to Idle on failure.
 */
using System;
using ForeignMigratorCore;
using PleskBackup811;
using ForeignMigratorCore.Logger;
using PleskBackupMigratorCore;

namespace Plesk76Agent
{
    public class Plesk76AgentImpl : ForeignMigratorCore.IAgent
    {
        #region Init

        private void initQuickInfoEngine()
        {
            m_agentQuickInfo = new PleskBackup811.AgentQuickInfo();
        }

        private void initDumpEngine()
        {
            // Both objects are rebuilt on every PrepareDump call and share the quick-info instance
            // created by Initialize.
            m_backupDump = new PleskBackupDump(m_agentQuickInfo);
            m_dumpWriter = new DumpWriter(m_agentQuickInfo, m_backupDump);
        }

        public Plesk76AgentImpl()
        {
            MisaTec.PsaUtils.InitBackup();
        }
        #endregion

        #region IAgent members

        public ForeignMigratorCore.DumpDescription InitializeDump(ForeignMigratorCore.DumpDescription dumpDesc)
        {
            if (dumpDesc == null)
                throw new ArgumentNullException("dumpDesc");

            // Writes a fixed format ID, the PsaUtils backup version and the local file name into
            // the caller's object, then returns that same object.
            dumpDesc.m_FormatID = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
            dumpDesc.m_FormatVersion = MisaTec.PsaUtils.getPSABUVersion();
            dumpDesc.m_LocalNativeDumpFileName = "psaDump.zip";
            Logger.Debug(String.Format("Plesk76AgentImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})",
                dumpDesc.m_FormatID, dumpDesc.m_FormatVersion));
            return dumpDesc;
        }

        public Version AgentVersion
        {
            // Reports the version of the assembly that contains this class.
            get { return this.GetType().Assembly.GetName().Version; }
        }

        public ForeignMigratorCore.DumpDescription PrepareDump(ForeignMigratorCore.DumpDescription dumpDesc, string selectedAccounts)
        {
            if (dumpDesc == null)
                throw new ArgumentNullException("dumpDesc");

            Logger.Debug(String.Format("Plesk76AgentImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));
            // Status stays busy until GetDump returns or throws.
            m_status = AgentStatus.Busy;
            initDumpEngine();

            try
            {
                // The description returned by GetDump replaces the caller's object and becomes
                // this method's result.
                dumpDesc = m_dumpWriter.GetDump(dumpDesc, selectedAccounts);
            }
            catch
            {
                // A failed dump leaves the agent idle, not busy.
                m_status = AgentStatus.Idle;
                // The bare throw rethrows the original exception with its stack trace intact.
                throw;
            }

            m_status = AgentStatus.Ready;
            Logger.Debug("Plesk76AgentImpl::PrepareDump finished");
            return dumpDesc;
        }

        public string PlatformID
        {
            get { return "{F333F0EF-686B-4C55-9709-9F9CADC59510}"; }
        }

        public bool Initialize(ForeignMigratorCore.MigrationParameters param)
        {
            if (param == null)
                throw new ArgumentNullException("param");

            Logger.Debug("Plesk76AgentImpl::Initialize");
            m_migrParams = param;
            initQuickInfoEngine();
            m_status = AgentStatus.Idle;

            // Always returns true, because a null param throws instead of returning.
            return true;
        }

        public ForeignMigratorCore.AgentStatus Status
        {
            get { return m_status; }
        }

        public string GetQuickInfoXml()
        {
            Logger.Debug("Plesk76AgentImpl::GetQuickInfoXml");
            // Relies on Initialize having set m_agentQuickInfo.
            return m_agentQuickInfo.GetQuickInfoXml();
        }

        public string GetIPAddressesXml(string selectedAccounts)
        {
            Logger.Debug("Plesk76AgentImpl::GetIPAddressesXml");
            return m_agentQuickInfo.GetIPAddressesXml(selectedAccounts);
        }
        #endregion

        #region Common members

        /// <summary>
        /// Holds the enum's default value until Initialize sets it to Idle.
        /// </summary>
        private AgentStatus m_status;
        private MigrationParameters m_migrParams;

        private PleskBackup811.AgentQuickInfo m_agentQuickInfo;

        private PleskBackupDump m_backupDump;
        private DumpWriter m_dumpWriter;

        #endregion
    }
}
