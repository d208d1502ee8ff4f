using System;
using System.Xml;
using System.IO;
using System.Reflection;

using ForeignMigratorCore;
using ForeignMigratorCore.Assistants;
using ForeignMigratorCore.Logger;

namespace DbMigrMng
{
	public class DbMigratorConfig
	{
		private const string DbMigratorDirectory = "DbMigrator";

		/// <summary>
		/// Configuration file name in base directory
		/// </summary>
		private static readonly string m_configFileName = "DB.config";


		/// <summary>
		/// Directory conaints database dump files
		/// </summary>
		private static bool m_copyODBCDatabaseFiles = true;
		private static string m_ODBCDatabaseDir = @"C:\ODBCDb";
		private static bool m_checkODBCFileExists = false;

		private static bool m_skipBackupExistsingDb = false;
		private static string m_backupExistingDbDir = @"C:\OldBackups";
		private static string m_backupDir = null;
		private static bool m_killProcess = true;

		private static bool m_migrateMSSQLLogins = true;
		private static bool m_migrateMySQLLogins = true;

		static DbMigratorConfig()
		{
			// Reading this property can trigger static initialization of MigratorConfig. The
			// config file is optional, and the defaults above apply without it.
			string cfgFile = Path.Combine(DbMigratorConfigDirectory, m_configFileName);
			
			// Read optional configuration file
			if (File.Exists(cfgFile))
			{
				DbLogger.Debug("Read config file", cfgFile);

				using (StreamReader sr = new StreamReader(cfgFile))
				{
					ReadConfig(sr.ReadToEnd());
				}
			}
		}

		/// <summary>
		/// A malformed value stops parsing at that point. Settings read before the error keep their
		/// new values, and the rest keep their defaults.
		/// </summary>
		public static void ReadConfig(string configString)
		{
			// this method must not thrown any exceptions - use try/cathc blocks
			try 
			{
				XmlDomAssistant xmlAssist = new XmlDomAssistant(configString, false);
				
				#region Load ODBC info
				XmlNode node = xmlAssist.SelectNode("/Platform/ODBC");
				
				if (node != null)
				{
					XmlAttribute attr = node.Attributes["DatabaseDir"];
					if (attr != null)
					{
						m_ODBCDatabaseDir = attr.Value;
					}

					attr = node.Attributes["CopyDatabaseFiles"];
					if (attr != null)
					{
						// Boolean.Parse accepts only "true" or "false" in any letter case. Any
						// other text throws and ends reading.
						m_copyODBCDatabaseFiles = Boolean.Parse( attr.Value);
					}

					attr = node.Attributes["CheckFileExists"];
					if (attr != null)
					{
						m_checkODBCFileExists = Boolean.Parse( attr.Value);
					}
				}
				#endregion Load ODBC info

				#region Load ExistingDb info
				node = xmlAssist.SelectNode("/Platform/ExistingDb");
				if (node != null)
				{
					// BackupDir
					XmlAttribute attr = node.Attributes["BackupDir"];
					if (attr != null)
					{
						m_backupExistingDbDir = attr.Value;
					}

					// SkipBackup
					attr = node.Attributes["SkipBackup"];
					if (attr != null)
					{
						m_skipBackupExistsingDb = Boolean.Parse( attr.Value);
					}	
					
					// KillProcess
					attr = node.Attributes["KillProcess"];
					if (attr != null)
					{
						m_killProcess = Boolean.Parse( attr.Value);
					}	
				}
				#endregion Load ExistingDb info

				#region MSSQL
				node = xmlAssist.SelectNode("/Platform/MSSQL");
				if (node != null)
				{
					// MigrateLogins
					XmlAttribute attr = node.Attributes["MigrateLogins"];
					if (attr != null)
					{
						m_migrateMSSQLLogins = Boolean.Parse( attr.Value);
					}
				}
				#endregion MSSQL

				#region MySQL
				node = xmlAssist.SelectNode("/Platform/MySQL");
				if (node != null)
				{
					// MigrateLogins
					XmlAttribute attr = node.Attributes["MigrateLogins"];
					if (attr != null)
					{
						m_migrateMySQLLogins = Boolean.Parse( attr.Value);
					}
				}
				#endregion MySQL
			}
			catch(Exception exception) 
			{ 
				Logger.IgnoreError(exception); 
			}
		}

		/// <summary>
		/// Directory for anchor file, NOT for downloaded data
		/// </summary>
		public static string DbMigratorConfigDirectory
		{
			get 
			{
				if(MigratorConfig.PlatformsDirectory != null)
				{
					return Path.Combine( MigratorConfig.PlatformsDirectory, DbMigratorDirectory);
				}
				
				if(MigratorConfig.ServiceDirectory != null)
				{
					return Path.Combine( MigratorConfig.ServiceDirectory, DbMigratorDirectory);
				}
				
				// This falls back to the location of the assembly that called this getter, which
				// may not be this one.
				return Path.GetDirectoryName( Assembly.GetCallingAssembly().Location);
			}
		}

		/// <summary>
		/// PMM directory wth external utilities and extracted downbloaded files
		/// </summary>
		public static string PMMDirectory
		{
			get
			{
				if (MigratorConfig.WorkDirectory != null)
				{
					return MigratorConfig.WorkDirectory;
				}
				return DbMigratorConfigDirectory;
			}
		}

	public static string DbMigratorLocaleDirectory
	{
		get
		{
			string localeDir = MigratorConfig.LocaleDirectory;
			if (localeDir == null)
			{
				// The fallback is a "locale" folder next to the calling assembly.
				localeDir = Path.Combine(
					Path.GetDirectoryName(Assembly.GetCallingAssembly().Location),
					"locale");
			}
			return localeDir;
		}
	}

	public static string DbMigratorExternalUtilsDirectory
	{
		get
		{
			return Path.Combine(PMMDirectory, "ExternalUtilities");
		}
	}


		#region Properties for ODBC parameters
		/// <summary>
		/// If True copies tree of database files from source to destination and recreates ODBC. If False does nothing
		/// </summary>
		public static bool CopyODBCDatabaseFiles
		{
			get { return m_copyODBCDatabaseFiles; }
		}

		/// <summary>
		/// Path to backup files fro odbc database
		/// </summary>
		public static string ODBCDatabaseDir
		{
			get { return m_ODBCDatabaseDir; }
		}

		/// <summary>
		/// Check that database file exists before creating odbc source
		/// </summary>
		public static bool CheckODBCFileExists
		{
			get { return m_checkODBCFileExists; }
		}
		#endregion Properties for ODBC parameters

		#region Properties for backup existing
		/// <summary>
		/// Skip backup previous existing databse before restoring
		/// </summary>
		public static bool SkipBackupExistingDb
		{
			get { return m_skipBackupExistsingDb; }
		}

		/// <summary>
		/// Directory to back up previous existing databse before restoring
		/// </summary>
		public static string ExistingDbBackupDir
		{
			get { return m_backupExistingDbDir; }
		}
		/// <summary>
		/// Skip killProcess before restoring previous existing databse
		/// </summary>
		public static bool ExistingDbKillProcess
		{
			get { return m_killProcess; }
		}

		public static bool MigrateMSSQLLogins
		{
			get { return m_migrateMSSQLLogins; }
		}
		public static bool MigrateMySQLLogins
		{
			get { return m_migrateMySQLLogins; }
		}

		#endregion Properties for backup existing

		public static string BackupUniqueDir
		{
			get
			{
				// Computed once per process and cached, so every existing-database backup in one
				// run goes under the same folder. The folder is not created here.
				if (m_backupDir == null)
				{
					// cretaer udir
					string udir = Path.Combine(ExistingDbBackupDir, DateTime.Now.ToString( "yyyy-MM-dd.HH.mm"));

					// check for unique ness
					string curdir = udir;
					int Index = 0;
					while(Directory.Exists(udir))
					{
						// Suffixes are nested under the stamp folder, not added beside it. For
						// example, if C:\OldBackups\2020-01-01.09.30 exists, the result is
						// C:\OldBackups\2020-01-01.09.30\[1].
						udir = Path.Combine(curdir, String.Format("[{0}]", ++Index));
					}

					m_backupDir = udir;
				}
				return m_backupDir;
			}
		}
	}
}
