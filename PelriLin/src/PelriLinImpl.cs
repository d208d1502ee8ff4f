/*
 * Implements the agent the migrator drives. Initialize stores the parameters, creates the
 * quick-info object and sets status to Idle. The quick-info and IP-address queries pass straight
 * to that object, so they need Initialize first. PrepareDump builds a fresh dump engine from the
 * same object, marks the agent Busy, then sets Ready on success or Idle on failure. InitializeDump
 * only stamps a format ID, format version and local archive name onto the given description.
 */
using System;

using ForeignMigratorCore.Logger;
using PleskBackupMigratorCore;
using PleskBackup811;

namespace PelriLin
{
	public class PelriLinImpl : ForeignMigratorCore.IAgent
	{
		#region fields
		/// <summary>
		/// Idle after Initialize, Busy while PrepareDump runs, then Ready or Idle depending on how
		/// GetDump ends.
		/// </summary>
		ForeignMigratorCore.AgentStatus m_status;
		ForeignMigratorCore.MigrationParameters m_migrParams;

		/// <summary>
		/// Set only in Initialize and shared with the dump engine, so every method that reads it
		/// needs Initialize to have run.
		/// </summary>
		PleskBackup811.AgentQuickInfo m_agentQuickInfo;
		PleskBackupDump m_backupDump;
		DumpWriter m_dumpWriter;

		void initQuickInfoEngine()
		{
			m_agentQuickInfo = new PleskBackup811.AgentQuickInfo();
		}

		/// <summary>
		/// Each call replaces the previous dump and writer with new ones built on the shared
		/// quick-info object.
		/// </summary>
		void initDumpEngine()
		{
			m_backupDump = new PleskBackupDump(m_agentQuickInfo);
			m_dumpWriter = new DumpWriter(m_agentQuickInfo, m_backupDump);
		}
		#endregion

		public PelriLinImpl()
		{
			// Runs on construction, before Initialize.
			MisaTec.PsaUtils.InitBackup();
		}

#region IAgent Members

		public ForeignMigratorCore.DumpDescription InitializeDump(ForeignMigratorCore.DumpDescription dumpDesc)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");

			dumpDesc.m_FormatID = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
			dumpDesc.m_FormatVersion = new Version(8, 2, 0);
			dumpDesc.m_LocalNativeDumpFileName = "psaDump.zip";

			Logger.Debug(String.Format("PelriLinImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})",
							   dumpDesc.m_FormatID, dumpDesc.m_FormatVersion));
		
			return dumpDesc;
		}

		public Version AgentVersion
		{
			// Reports the version of the assembly holding this class.
			get { return this.GetType().Assembly.GetName().Version; }
		}

		public ForeignMigratorCore.DumpDescription PrepareDump(ForeignMigratorCore.DumpDescription dumpDesc, string selectedAccounts)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");

			Logger.Debug(String.Format("PelriLinImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));
			m_status = ForeignMigratorCore.AgentStatus.Busy;

			// Rebuilt on every call, so nothing from an earlier dump is carried over.
			initDumpEngine();
			try
			{
				dumpDesc = m_dumpWriter.GetDump(dumpDesc, selectedAccounts);
			}
			catch
			{
				// A failed dump leaves the agent idle, not busy.
				m_status = ForeignMigratorCore.AgentStatus.Idle;
				throw;
			}

			// Ready is set only when GetDump returns.
			m_status = ForeignMigratorCore.AgentStatus.Ready;

			Logger.Debug("PelriLinImpl::PrepareDump finished");

			return dumpDesc;
		}

		public string PlatformID
		{
			get { return "{0A418418-A638-4191-A7A5-AF46A8A4D6B3}"; }
		}

		public bool Initialize(ForeignMigratorCore.MigrationParameters param)
		{
			if(param == null)
				throw new ArgumentNullException("param");
			Logger.Debug("PelriLinImpl::Initialize");

			m_migrParams = param;
			initQuickInfoEngine();

			m_status = ForeignMigratorCore.AgentStatus.Idle;

			return true;
		}

		public ForeignMigratorCore.AgentStatus Status
		{
			get { return m_status; }
		}

		public string GetQuickInfoXml()
		{
			Logger.Debug("PelriLinImpl::GetQuickInfoXml");
			return m_agentQuickInfo.GetQuickInfoXml();
		}

		public string GetIPAddressesXml(string selectedAccounts)
		{
			Logger.Debug("PelriLinImpl::GetIPAddressesXml");
			return m_agentQuickInfo.GetIPAddressesXml(selectedAccounts);
		}
#endregion
	}
}
