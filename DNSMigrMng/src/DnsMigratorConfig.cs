/*
 * Holds the DNS migration settings as static state. The static constructor loads them once from
 * DNS.config in the DNS migrator directory, and ReadConfig can reload them later. ReadConfig fills
 * the provider table and default provider names from /Platform/Providers, the merge flags from
 * /Platform/DNS, and the backup options from /Platform/ExistingDNS. Settings absent from the XML
 * keep their current values, and the setters let callers change flags at run time. Parse failures
 * are logged, not thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using System.Xml;
using System.Net.Sockets;


namespace DNSMigrMng
{
	public class DnsMigratorConfig
	{
		private const string DnsMigratorDirectory = "DnsMigrator";
		private static readonly string m_configFileName = "DNS.config";

		private static bool m_overwriteExistingRecords = false;
		private static bool m_useZalnotorDNStemplate = false;
		private static bool m_addPrimaryDNStoMasterServer = false;
		private static bool m_addSecondaryDNStoAllowTransfer = false;
		private static bool m_skipDNSBackup = false;
		private static string m_dnsBackupFolder = @"C:\OldBackups";
		private static bool m_mapAllIpAdressesToDomainIpAddress = false;

		/// <summary>
		/// Runs after all static field initializers, so m_providerParams, declared at the bottom,
		/// already exists when readProviders clears it. Without the file, the defaults above stay
		/// in effect.
		/// </summary>
		static DnsMigratorConfig()
		{
			string path = Path.Combine( DnsMigratorConfigDirectory, m_configFileName );
			if ( File.Exists( path ) )
			{
				DnsLogger.Debug( "Read config file", path );
				using ( StreamReader sr = new StreamReader( path ) )
				{
					ReadConfig( sr.ReadToEnd() );
				}
			}
		}

		public static void ReadConfig( string configStrings )
		{
			try
			{
				ForeignMigratorCore.XmlDomAssistant xml = new ForeignMigratorCore.XmlDomAssistant( configStrings, false );
				// Providers are read first and catch their own errors, so a bad provider entry
				// does not stop the DNS flags below from being read.
				readProviders( xml );
				XmlNode node;
				//--------------------------------------------------------------------------
				node = xml.SelectNode( "/Platform/DNS" );
				if ( node != null )
				{
					XmlAttribute at;
					// Boolean.Parse accepts only true or false, in any case. Any other value
					// throws and jumps to the catch, leaving every later attribute unread while
					// earlier ones keep their new values.
					at = node.Attributes["AddSecondaryDNStoAllowTransfer"];
					if ( at != null )
						m_addSecondaryDNStoAllowTransfer = Boolean.Parse( at.Value );
					at = node.Attributes["AddPrimaryDNStoMasterServer"];
					if ( at != null )
						m_addPrimaryDNStoMasterServer = Boolean.Parse( at.Value );
					at = node.Attributes["UseZalnotorDNSTempate"];
					if ( at != null )
						m_useZalnotorDNStemplate = Boolean.Parse( at.Value );
					at = node.Attributes["OverwriteExistingRecords"];
					if ( at != null )
						m_overwriteExistingRecords = Boolean.Parse( at.Value );
				}
				//--------------------------------------------------------------------------
				node = xml.SelectNode( "/Platform/ExistingDNS" );
				if ( node != null )
				{
					XmlAttribute at;
					at = node.Attributes["BackupDir"];
					if ( at != null )
						m_dnsBackupFolder = at.Value;
					at = node.Attributes["SkipBackup"];
					if ( at != null )
						m_skipDNSBackup = Boolean.Parse( at.Value );
				}
			}
			catch (Exception exc)
			{
				DnsLogger.HandleException(exc, false, true);
			}
		}

		private static void readProviders( ForeignMigratorCore.XmlDomAssistant xml )
		{
			try
			{
				// Clearing first makes each read replace the provider table. The default provider
				// names are overwritten only when their attributes are present.
				m_providerParams.Clear();
				XmlNode providersNode = xml.SelectNode( "/Platform/Providers" );
				if ( providersNode != null )
				{
					XmlAttribute at;
					at = providersNode.Attributes["backupProvider"];
					if ( at != null )
						m_backupProvider = at.Value;
					at = providersNode.Attributes["restoreProvider"];
					if ( at != null )
						m_restoreProvider = at.Value;
				}
				XmlNodeList providers = xml.SelectNodes( "/Platform/Providers/Provider" );
				if ( providers != null && providers.Count > 0 )
				{
					for (int i = 0; i < providers.Count; i++)
					{
						providersNode = providers[i];
						XmlAttribute IdString = providersNode.Attributes["idString"];
						// Provider elements without idString are skipped, and every other
						// attribute becomes a parameter keyed by attribute name. A second Provider
						// with the same idString makes Hashtable.Add throw, and the providers
						// after it are then not read.
						if ( IdString != null )
						{
							string providerIdString = IdString.Value;
							Hashtable provparams = new Hashtable();
							foreach ( XmlAttribute at in providersNode.Attributes )
							{
								if ( at.Name != IdString.Name )
								{
									provparams.Add( at.Name, at.Value );
								}
							}
							m_providerParams.Add( providerIdString, provparams );
						}
					}
				}
			}
			catch (Exception exc)
			{
				DnsLogger.HandleException(exc, false, true);
			}
		}

		/// <summary>
		/// Uses the DnsMigrator subfolder of the platforms directory, then of the service
		/// directory, and otherwise the folder of the calling assembly.
		/// </summary>
		public static string DnsMigratorConfigDirectory
		{
			get
			{
				if ( ForeignMigratorCore.MigratorConfig.PlatformsDirectory != null )
					return Path.Combine( ForeignMigratorCore.MigratorConfig.PlatformsDirectory, DnsMigratorDirectory );
				if ( ForeignMigratorCore.MigratorConfig.ServiceDirectory != null )
					return Path.Combine( ForeignMigratorCore.MigratorConfig.ServiceDirectory, DnsMigratorDirectory );
				return Path.GetDirectoryName( Assembly.GetCallingAssembly().Location );
			}
		}
		public static string PMMDirectory
		{
			get
			{
				if ( ForeignMigratorCore.MigratorConfig.WorkDirectory != null )
					return ForeignMigratorCore.MigratorConfig.WorkDirectory;
				return DnsMigratorConfigDirectory;
			}
		}

		public static string DnsMigratorExternalUtilsDirectory
		{
			get
			{
				return Path.Combine( PMMDirectory, "ExternalUtilities" );
			}
		}

		public static string DnsMigratorLocaleDirectory
		{
			get
			{
				// Falls back to a locale folder beside the calling assembly when the core config
				// gives none.
				string result = ForeignMigratorCore.MigratorConfig.LocaleDirectory;
				if ( result == null )
					result = Path.Combine( Path.GetDirectoryName( Assembly.GetCallingAssembly().Location ), "locale" );
				return result;
			}
		}

		public static bool OverwriteExistingRecords
		{
			get
			{
				return m_overwriteExistingRecords;
			}

			set
			{
				m_overwriteExistingRecords = value;
			}
		}

		public static bool UseZalnotorDNSTempate
		{
			get
			{
				return m_useZalnotorDNStemplate;
			}

			set
			{
				m_useZalnotorDNStemplate = value;
			}
		}

		public static bool AddPrimaryDNStoMasterServer
		{
			get
			{
				return m_addPrimaryDNStoMasterServer;
			}

			set
			{
				m_addPrimaryDNStoMasterServer = value;
			}
		}

		public static bool AddSecondaryDNStoAllowTransfer
		{
			get
			{
				return m_addSecondaryDNStoAllowTransfer;
			}

			set
			{
				m_addSecondaryDNStoAllowTransfer = value;
			}
		}

		/// <summary>
		/// Each read has side effects: it creates the backup root if needed and a new timestamped
		/// folder under it, so read it once per backup. Returns null when backups are skipped.
		/// </summary>
		public static string BackupUniqueFolder
		{
			get
			{
				string path = null;
				if ( !m_skipDNSBackup )
				{
					if ( !Directory.Exists( m_dnsBackupFolder ) )
						Directory.CreateDirectory( m_dnsBackupFolder );
					// The name has minute precision. If that folder exists, a counter is appended,
					// e.g. name[1], then name[2], until an unused name is found.
					path = Path.Combine( m_dnsBackupFolder, DateTime.Now.ToString( "yyyy-MM-dd.hh.mm" ) );
					string name = path;
					int i = 0;
					while ( Directory.Exists( path ) )
					{
						path = name + String.Format( "[{0}]", ++i );
					}
					Directory.CreateDirectory( path );
				}
				return path;
			}
		}

		public static Hashtable GetProviderParameters( String ProviderIdString ) 
		{
			if ( m_providerParams.Contains( ProviderIdString ) )
				return (Hashtable)m_providerParams[ProviderIdString];
			return null;
		}

		public static string DefaultBackupProvider
		{
			get
			{
				// An empty attribute value is reported as null, the same as a missing attribute.
				if ( m_backupProvider == String.Empty )
					return null;
				return m_backupProvider;
			}
		}

		public static string DefaultRestoreProvider
		{
			get
			{
				if ( m_restoreProvider == String.Empty )
					return null;
				return m_restoreProvider;
			}
		}

		public static bool AllIpAdressesToDomainIpAddress
		{
			get
			{
				return m_mapAllIpAdressesToDomainIpAddress;
			}

			set
			{
				m_mapAllIpAdressesToDomainIpAddress = value;
			}
		}

		/// <summary>
		/// Maps every A record to the domain address (see DnsZone.ApplyIpMap) and turns all other
		/// merge options off. The backup folder and skip settings are left unchanged.
		/// </summary>
		public static void SetPropertiesAsDefaultToRestoreToZalnotorAsDNSComponentBackup()
		{
			AllIpAdressesToDomainIpAddress = true;
			OverwriteExistingRecords = false;
			UseZalnotorDNSTempate = false;
			AddPrimaryDNStoMasterServer = false;
			AddSecondaryDNStoAllowTransfer = false;
		}

		private static string m_backupProvider;
		private static string m_restoreProvider;

		private static Hashtable m_providerParams = new Hashtable();
	}
}
