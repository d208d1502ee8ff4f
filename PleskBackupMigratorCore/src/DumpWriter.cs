using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using ForeignMigratorCore;

namespace PleskBackupMigratorCore
{
	/// <summary>
	/// One engine's backup of a selection into a dump folder.
	/// </summary>
	public interface IBackupDump
	{
		void PreProcessDump(string backupDir);
		string DumpSelected(string backupDir, ArrayList selectedClients, ArrayList selectedDomains, BackupSettings backupSettings);
		void PostProcessDump(string backupDir);
	}

	public class BackupSettings
	{
		/// <summary>
		/// Back up hosting only, leaving mail out.
		/// </summary>
		public bool OnlyHosting;
	}

	/// <summary>
	/// Prepares the dump of a selection (the quick-info form; null for everything) with a backup
	/// engine, in the dump folder of the description: m_RemoteNativeDumpDirectory.
	/// </summary>
	public class DumpWriter
	{
		private AgentQuickInfo m_quickInfo;
		private IBackupDump m_backupDump;

		public DumpWriter(AgentQuickInfo quickInfo, IBackupDump backupDump)
		{
			m_quickInfo = quickInfo;
			m_backupDump = backupDump;
		}

		public DumpDescription GetDump(DumpDescription dumpDesc, string selectedAccounts)
		{
			ArrayList clients, domains;
			m_quickInfo.ParseSelection(selectedAccounts, out clients, out domains);
			string dir = dumpDesc.m_RemoteNativeDumpDirectory;
			Directory.CreateDirectory(dir);
			m_backupDump.PreProcessDump(dir);
			m_backupDump.DumpSelected(dir, clients, domains, new BackupSettings());
			m_backupDump.PostProcessDump(dir);
			return dumpDesc;
		}
	}

	public class Transform
	{
		public static void XSLTransform(string inputXml, string outputXml, string xslFile)
		{
			XslCompiledTransform xsl = new XslCompiledTransform();
			xsl.Load(xslFile);
			xsl.Transform(inputXml, outputXml);
		}
	}
}
