/*
 * Wraps a quick-info object and a dump writer behind the agent interface so a caller can query
 * account data and produce a dump. Initialize must be called first, because it creates the
 * quick-info object that the XML queries and the dump writer all use. PrepareDump builds a fresh
 * dump engine on each call and moves Status from Busy to Ready, or back to Idle if the writer
 * throws.
 */
using System;
using ForeignMigratorCore.Logger;
using ForeignMigratorCore;
using PleskBackupMigratorCore;
using PleskBackup811;

namespace Plesk83Agent
{
	public class Plesk83AgentImpl :IAgent
	{
		AgentStatus m_status;
		MigrationParameters m_migrParams;
		PleskBackup811.AgentQuickInfo m_agentQuickInfo;

		PleskBackupDump m_backupDump;
		DumpWriter m_dumpWriter;

		private void initQuickInfoEngine()
		{
			m_agentQuickInfo = new PleskBackup811.AgentQuickInfo();
		}

		private void initDumpEngine()
		{
			m_backupDump = new PleskBackupDump(m_agentQuickInfo);
			// The writer gets the same quick-info object and the dump built on the line above.
			m_dumpWriter = new DumpWriter(m_agentQuickInfo, m_backupDump);
		}

		public Plesk83AgentImpl()
		{
			MisaTec.PsaUtils.InitBackup();
		}

		#region IAgent

		public DumpDescription InitializeDump(DumpDescription dumpDesc)
		{
			if (dumpDesc == null)
			{
				throw new ArgumentNullException("dumpDesc");
			}

			// These values are fixed; InitializeDump only stamps them on the description and
			// leaves agent state unchanged.
			dumpDesc.m_FormatID = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
			dumpDesc.m_FormatVersion = new Version(8, 3, 0);
			dumpDesc.m_LocalNativeDumpFileName = "psaDump.zip";

			Logger.Debug(string.Format("Plesk83AgentImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})",
										dumpDesc.m_FormatID, dumpDesc.m_FormatVersion));

			return dumpDesc;
		}

		public Version AgentVersion
		{
			// Read from the assembly metadata, so it can differ from the 8.3.0 format version.
			get { return GetType().Assembly.GetName().Version; }
		}

		public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts)
		{
			if (dumpDesc == null) {
				throw new ArgumentNullException("dumpDesc");
			}

			Logger.Debug(string.Format("Plesk83AgentImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));

			m_status = AgentStatus.Busy;
			// Rebuilt on every call, so no dump state carries over from an earlier call.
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
			m_status = AgentStatus.Ready;

			Logger.Debug("Plesk83AgentImpl::PrepareDump finished");
			
			return dumpDesc;
		}

		public string PlatformID
		{
			get { return "{9F933F03-FBF1-4058-816B-D531946C3D22}"; }
		}

		public bool Initialize(MigrationParameters param)
		{
			if (param == null) {
				throw new ArgumentNullException("param");
			}

			Logger.Debug("Plesk83AgentImpl::Initialize");

			m_migrParams = param;
			initQuickInfoEngine();
			m_status = AgentStatus.Idle;

			return true;
		}

		public AgentStatus Status
		{
			get	{ return m_status; }
		}

		public string GetQuickInfoXml()
		{
			Logger.Debug("Plesk83AgentImpl::GetQuickInfoXml");
			// Needs Initialize to have run, since m_agentQuickInfo is created only there.
			return m_agentQuickInfo.GetQuickInfoXml();
		}

		public string GetIPAddressesXml(string selectedAccounts)
		{
			Logger.Debug("Plesk83AgentImpl::GetIPAddressesXml");
			return m_agentQuickInfo.GetIPAddressesXml(selectedAccounts);
		}

		#endregion IAgent
	}
}
