/*
 * Writes FTP domain settings into an XML dump and reads them back, building on the Dumper base
 * class for the dump file, folder, writer and reader. During backup, callers pair
 * BeginBackupDomain and EndBackupDomain for each domain. Begin creates a folder for the domain and
 * keeps its path in m_domainpath. End either deletes that folder or records its name on the domain
 * and serializes the domain through FtpDomain.Write. During restore, NextDomain scans DumpReader
 * and hands each FtpDomain element to FtpDomain.Read.
 */
using System;
using System.IO;
using System.Xml;
using ForeignMigratorCore;

namespace FTPMigrMng
{
	public class FtpDumper : Dumper
	{
		public const string FTP_DOMAIN = "FtpDomain";
		public const string FTP_USER = "FtpUser";
		public const string FTP_FOLDER = "FtpFoder";
		public const string NAME = "Name";
		public const string PASSWORD = "Password";
		public const string VPATH = "VPath";
		public const string DUMPPATH = "DumpPath";
		public const string FTP_ACCESS = "AccessFlags";
		public const string FTP_MESSAGE ="ServerMessage";
		public const string MSG_CODE ="Code";
		public const string MSG_TEXT ="Text";
		public const string MSG_SHOW ="Display";
		public const string MAX_DISK_SPACE ="MaxDispSpace";
		public const string MAX_CONNECTIONS = "MaxConnections";
		public const string MAX_BANDWIDTH = "MaxBandWidth";
		public const string WINDOWSUSER = "WinUser";

		/// <summary>
		/// Path of the folder opened by BeginBackupDomain. It is null when no domain backup is in
		/// progress, which EndBackupDomain checks.
		/// </summary>
		private string m_domainpath=null;

		public FtpDumper(DumpDescription DumpDescription): base( DumpDescription )
		{
		}

		#region Implementation of Dumper abstract base class members 
		/// <summary>
		/// Returns name of backup file
		/// </summary>
		protected override string DumperFileName{get{return "FtpMigrator.xml";} }

		///<summary>
		/// Returns name of folder in which backup file will be stored.
		///</summary>
		protected override string DumperFolder{get{return "FtpMigrator";}}

		///<summary>
		/// Returns the name of root element of the backup file
		///</summary>
		protected override string DumperRootElement{get{return "Dump";}}

		///<summary>
		/// Returns unique prefix for each unique backup subfolder 
		///</summary>
		protected override string UniqueFolderPrefix{get{return FtpDumper.FTP_DOMAIN;}}

		#endregion

		#region FTP specific members
		public void BeginBackupDomain(FtpDomain domain)
		{
			if(domain==null)
				throw new ArgumentNullException("domain");

			// Calling Begin again before End replaces the stored path, so only one domain backup
			// is tracked at a time.
			m_domainpath = createUniqueFolderInDump();
		}

		public void EndBackupDomain(FtpDomain domain, bool Cancel)
		{
			if(domain==null)
				throw new ArgumentNullException("domain");
			if(m_domainpath==null)
				throw new Exception("Call BeginBackupDomain first!");
			// Both branches fall through to clearing m_domainpath, so a second End without a new
			// Begin throws.
			if(Cancel)
			{
				try
				{
					Directory.Delete(m_domainpath,true/*recursive*/);
				}
				catch(Exception ex){FtpLogger.IgnoreError(ex);}
			}
			else
			{
				// Only the last path segment is kept. It must be set before Write, because Write
				// emits it as the DumpPath attribute.
				domain.DumpFolder = Path.GetFileName(m_domainpath);
				domain.Write(DumpWriter);
			}
			m_domainpath = null;
		}

		public string CurrentDomainBackupFolder{get{return m_domainpath;}}

		public bool CanProcessDomain(string DomainName)
		{
			return DomainName!=null && DomainName!=string.Empty;
		}

		public FtpDomain NextDomain()
		{
			do
			{
				// The current node is checked before advancing. FtpDomain.Read can stop on the
				// start tag of the following domain, and reading first would skip that domain.
				if( this.DumpReader.NodeType==XmlNodeType.Element &&
					FtpDomain.IsFtpDomainNode( this.DumpReader ))
					return FtpDomain.Read( this.DumpReader );
			} while( this.DumpReader.Read() );
			return null;
		}
		#endregion
	}
}
