/*
 * Holds the FTP migrator settings and drives domain backups across the loaded FTP providers.
 * FtpMigratorConfig's static constructor reads FTP.config from the config directory on first use.
 * It parses the /Platform/FTP attributes into static fields, and each /Platform/Providers/Provider
 * element into a per-provider Hashtable. FtpProvider instances fetch that Hashtable by
 * ProviderName when they are constructed. FtpMigrMng loads the providers in its own static
 * constructor. It then collects domain lists into its FtpDomains instance and backs up named
 * domains. Each domain goes to a chosen provider, or to the first provider that accepts it, and is
 * written through one FtpDumper per batch.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections;
using ForeignMigratorCore;

namespace FTPMigrMng
{
	/// <summary>
	/// Parsed case-insensitively from the AnonymousFTP attribute; it stays CreateUser when the
	/// attribute is absent.
	/// </summary>
	public enum AnonymousFTPMigration
	{			
		ShareContent,

		CreateUser,

		Skip,

		Migrate,

		CreateFTPUser
	}

	/// <summary>
	/// Actions on FTP content migration
	/// </summary>
	public enum ExistingContentMigration
	{
		/// <summary>
		/// Remove data from target.
		/// </summary>
		Remove,

		/// <summary>
		/// Backup data from target.
		/// </summary>
		Backup,

		/// <summary>
		/// Leave as is and do not backup/restore it.
		/// </summary>
		Skip,

		Overwrite,

		NewFileName,

		NewFolderName
	}

	public class FtpMigratorConfig
	{
		/// <summary>
		/// This subfolder is appended to the platforms or service directory to find FTP.config and
		/// the provider assemblies.
		/// </summary>
		public const string FtpMigratorDirectory = "FtpMigrator";

		private static readonly string m_configFileName = "FTP.config";
		private static string m_ftpUsersDir = "FtpUsers";
		/// <summary>
		/// These defaults hold until ReadConfig finds the matching attribute. An attribute missing
		/// from a later ReadConfig call leaves the previous value in place.
		/// </summary>
		private static bool m_migrateAnonymous=true;
		private static bool m_mergeExistingUsers=true;
		private static AnonymousFTPMigration m_anonymousMigration=AnonymousFTPMigration.CreateUser;
		private static ExistingContentMigration m_existingContent=ExistingContentMigration.Skip;
        private static bool m_skipContentBackup = false;
		
		/// <summary>
		/// Stays null until a Providers element carries backupProvider. A later ReadConfig without
		/// that attribute does not reset it.
		/// </summary>
		private static string m_backupProvider;
		private static string m_restoreProvider;
		/// <summary>
		/// Maps a provider idString to a Hashtable. That Hashtable holds the provider's other
		/// attributes as strings, and each child element name as an ArrayList of attribute
		/// Hashtables.
		/// </summary>
		private static Hashtable m_providerParams=new Hashtable();

		/// <summary>
		/// Runs once, before the first member access. If no FTP.config exists, every setting keeps
		/// its default and no provider parameters are stored.
		/// </summary>
		static FtpMigratorConfig()
		{
			string file = Path.Combine( FtpMigratorConfigDirectory, m_configFileName );
			if (File.Exists(file))
			{
				FtpLogger.Debug("Read config file", file);
				using (StreamReader sr = new StreamReader(file))
				{					
					FtpMigratorConfig.ReadConfig(sr.ReadToEnd());				
				}
			}
		}

		/// <summary>
		/// Can be called again with new XML: provider parameters are cleared and rebuilt, while the
		/// scalar settings are only overwritten when their attribute is present. Any exception goes
		/// to HandleException with throwFurther false. Attributes read before the failing one stay
		/// applied; for example, a bad AnonymousFTP value leaves MigrateAnonymous already set.
		/// </summary>
		public static void ReadConfig(string configStrings)
		{
			try
			{
				XmlDomAssistant xml = new XmlDomAssistant(configStrings, false);

				// Provider parameters are read before the FTP element, and inside their own try
				// block.
				readProviders( xml );
				
				XmlNode node = xml.SelectNode("/Platform/FTP");
				
				if (node!=null)
				{
					XmlAttribute a = node.Attributes["MigrateAnonymous"];
					if (a!=null)
					{
						// bool.Parse accepts only "true" or "false" (case-insensitive, with
						// surrounding whitespace). A value such as "1" or "yes" throws and ends
						// the parse here.
						m_migrateAnonymous = bool.Parse(a.Value);
					}

					a = node.Attributes["AnonymousFTP"];
					if (a!=null)
					{
						// Enum.Parse with ignoreCase accepts "createuser" as well as "CreateUser",
						// and also numeric strings.
						m_anonymousMigration = (AnonymousFTPMigration)Enum.Parse(typeof(AnonymousFTPMigration), a.Value, true);
					}

					a = node.Attributes["ExistingContent"];
					if (a!=null)
					{
						m_existingContent = (ExistingContentMigration)Enum.Parse(typeof(ExistingContentMigration), a.Value, true);
					}

					a = node.Attributes["MergeExistingUsers"];
					if (a!=null)
					{
						m_mergeExistingUsers=bool.Parse(a.Value);
					}

                    a = node.Attributes["SkipContentBackup"];
                    if (a != null)
                    {
                        m_skipContentBackup = bool.Parse(a.Value);
                    }

					a = node.Attributes["FtpUsersPath"];
					if (a!=null)
					{
						// Only relative paths are accepted. "users\ftp" is stored, while "C:\ftp"
						// or "\ftp" throws and keeps the previous value.
						if ( Path.IsPathRooted(a.Value) )
						{							
							throw new ApplicationException(
								string.Format("FtpUsersPath must not be absolute ('{0}')!", a.Value));
						}
						m_ftpUsersDir = a.Value;
					}
				}
			}
			catch(Exception e)
			{
				FtpLogger.HandleException( e, false, true );
			}
		}

		/// <summary>
		/// For example, a Provider element with idString "X" and Host "h", containing two Dir
		/// children with path "a" and "b", is stored under "X" as { Host: "h", Dir: [ { path: "a"
		/// }, { path: "b" } ] }.
		/// </summary>
		private static void readProviders(XmlDomAssistant xml)
		{
			try
			{
				// Cleared first so that a second ReadConfig can Add the same idString keys again
				// without Hashtable.Add throwing on duplicates.
				m_providerParams.Clear();

				XmlNode node = xml.SelectNode("/Platform/Providers");
				XmlAttribute a;
				if (node!=null)
				{
					a = node.Attributes["backupProvider"];
					if (a!=null)
					{
						m_backupProvider = a.Value;
					}

					a = node.Attributes["restoreProvider"];
					if (a!=null)
					{
						m_restoreProvider = a.Value;
					}
				}

				XmlNodeList list = xml.SelectNodes("/Platform/Providers/Provider");
				if (list!=null && list.Count>0)
				{
					for(int i=0; i < list.Count; i++)
					{
						node = list[i];
						// Provider elements without an idString attribute are ignored entirely.
						XmlAttribute idstr = node.Attributes["idString"];
						if (idstr!=null)
						{							
							Hashtable param = new Hashtable();								
							string IdString=idstr.Value;

							foreach(XmlAttribute attr in node.Attributes)
							{
								if (attr.Name!=idstr.Name)
								{
									// Every attribute except idString becomes a parameter named
									// after the attribute.
									param.Add(attr.Name, attr.Value);
								}
							}
										
							//read all subnodes
							if (node.HasChildNodes)
							{
								Hashtable set;

								foreach(XmlNode set_node in node.ChildNodes)
								{
									// Only element children count; text, comments and whitespace
									// nodes are skipped.
									if (set_node.NodeType != XmlNodeType.Element)
									{
										continue;
									}

									set = new Hashtable();
									foreach(XmlAttribute set_attr in set_node.Attributes)
									{
										set.Add(set_attr.Name, set_attr.Value);
									}
									
									// Child elements with the same name are gathered into one
									// ArrayList, in document order.
									if (param.Contains(set_node.Name))
									{
										((ArrayList)param[set_node.Name]).Add(set); //add to list
									}
									else
									{
										ArrayList values = new ArrayList();
										values.Add(set);
										param.Add(set_node.Name, values);
									}																		
								}
							}

							// Each idString must be unique. A second Provider with the same
							// idString makes Add throw, which ends the loop with only the earlier
							// providers stored.
							m_providerParams.Add(IdString, param);
						}
					}
				}
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
			}
		}

		/// <summary>
		/// Resolution order: the platforms directory, then the service directory, each with the
		/// FtpMigrator subfolder appended; failing both, the folder of the assembly that called
		/// this getter.
		/// </summary>
		public static string FtpMigratorConfigDirectory
		{
			get
			{
				if ( MigratorConfig.PlatformsDirectory != null )
				{
					return Path.Combine( MigratorConfig.PlatformsDirectory, FtpMigratorDirectory );				
				}
				else
					if ( MigratorConfig.ServiceDirectory != null )
				{
					return Path.Combine( MigratorConfig.ServiceDirectory, FtpMigratorDirectory );
				}
				else
				{
					return Path.GetDirectoryName( Assembly.GetCallingAssembly().Location );
				}
			}
		}

		/// <summary>
		/// Uses the configured work directory if one is set; otherwise falls back to the FTP config
		/// directory.
		/// </summary>
		public static string PMMDirectory 
		{
			get
			{
                if (MigratorConfig.WorkDirectory!=null)
                {                
                    return MigratorConfig.WorkDirectory;
                }
                else
                {
                    return FtpMigratorConfigDirectory;
                }
			}
		}
		
		/// <summary>
		/// Uses the configured locale directory if one is set; otherwise a "locale" folder next to
		/// the calling assembly.
		/// </summary>
		public static string FtpMigratorLocaleDirectory
		{
			get
			{
                string dir = MigratorConfig.LocaleDirectory;
                if (dir==null)
                {
                    dir = Path.Combine( Path.GetDirectoryName( Assembly.GetCallingAssembly().Location ), "locale" );
                }

                return dir;
			}
		}

		/// <summary>
		/// Lookup is by exact, case-sensitive string key. FtpProvider passes its ProviderName, so
		/// an idString must match that name character for character. Returns null when no
		/// parameters were configured.
		/// </summary>
		public static Hashtable GetProviderParameters(string ProviderIdString)
		{
			if ( m_providerParams.Contains(ProviderIdString) )
			{
				return (Hashtable)m_providerParams[ProviderIdString];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// An empty attribute is normalised to null, so it behaves like an absent one.
		/// </summary>
		public static string DefaultBackupProvider
		{
			get
			{
				return ( ( m_backupProvider == string.Empty ) ? null : m_backupProvider );
			}
		}

		public static string DefaultRestoreProvider
		{
			get
			{
				return ( ( m_restoreProvider == string.Empty ) ? null : m_restoreProvider );
			}
		}

		public static string FtpUsersDir
		{
			get
			{
				return m_ftpUsersDir;
			}
		}

		public static bool DoMigrateAnonymous
		{
			get
			{
				return m_migrateAnonymous;
			}
		}

		public static bool MergeExistingUsers
		{
			get 
			{
				return m_mergeExistingUsers;
			}
		}

		public static AnonymousFTPMigration AnonymousFTP
		{
			get
			{
				return m_anonymousMigration;
			}
		}

		public static ExistingContentMigration ExistingContent
		{
			get
			{
				return m_existingContent;
			}
		}

        /// <summary>
        /// The only writable setting. A change applies to every backupFtpDomainContent call made
        /// after it.
        /// </summary>
        public static bool SkipContentBackup
        {
            get
            {
                return m_skipContentBackup;
            }
            set
            {
                m_skipContentBackup = value;
            }
        }
	}

	public class FtpMigrMng
	{
		/// <summary>
		/// Shared by every BackupDomainsList call, and read by GetDomainsList and
		/// GetDomainsListAsXml. No method here clears it.
		/// </summary>
		private FtpDomains m_domains=new FtpDomains();

		// Providers are loaded on first use, as nothing else loads them.
		static FtpMigrMng()
		{
			ReloadProviders();
		}

		/// <summary>
		/// Reload FTP providers
		/// </summary>
		public static void ReloadProviders()
		{
			// A null directory means FtpMigratorConfigDirectory. Reload true discards the current
			// list, but only when that directory exists.
			FtpProvider.LoadProviders(null, true);
		}		

		/// <summary>
		/// True as soon as one available provider has the CanBackup flag; unavailable providers
		/// come back as null and are skipped.
		/// </summary>
		public static bool HasInformationForBackup
		{
			get
			{
				for(int i=0; i < FtpProvider.ProviderCount; i++)
				{
					FtpProvider p = FtpProvider.GetProvider(i, true);
					if (p!=null && p.CanBackupDomains) 
						return true;
				}

				return false;
			}
		}
		
		/// <summary>
		/// Collects the inner XML of every accounts element in DomainInfo and rewraps it in a
		/// single accounts element tagged with the client.
		/// </summary>
		public static string AddClientToDomainsInfo(string DomainInfo, string ClientAccount)
		{
			// A null client is written as client="", and a null DomainInfo yields an empty
			// accounts element.
			if (ClientAccount==null)
			{
				ClientAccount = string.Empty;
			}
			
			if (DomainInfo==null)
			{
				DomainInfo = string.Empty;
			}

			if (DomainInfo!=string.Empty)
			{
				// For example, input whose two accounts elements contain "<a/>" and "<b/>" becomes
				// a single accounts element with inner XML "<a/><b/>". Everything outside the
				// accounts elements is dropped.
				StringReader txr = new StringReader(DomainInfo);
				DomainInfo=string.Empty;
				XmlTextReader xr = new XmlTextReader(txr);
				// A null resolver keeps the reader from fetching any external DTD or entity.
				xr.XmlResolver = null;

				// ReadInnerXml moves past the element's end, so the next node is not read again.
				while(!xr.EOF)
				{
					if ( (xr.NodeType == XmlNodeType.Element) && (xr.Name == FtpDomains.Node_Accounts) )
					{
						DomainInfo+=xr.ReadInnerXml();
					}
					else
					{
						xr.Read();
					}
				}
			}

			// Only the client name is escaped; the collected inner XML is inserted as it was read.
			return string.Format(@"<{0} client=""{1}"">{2}</{0}>", FtpDomains.Node_Accounts, System.Security.SecurityElement.Escape(ClientAccount), DomainInfo);
		}

		/// <summary>
		/// Each Domain element maps srcName to destName. A repeated srcName makes Hashtable.Add
		/// throw, and a missing srcName gives a null key, which Add rejects. A null or empty map
		/// string stores an empty map.
		/// </summary>
		public static void SetFtpDomainMap(string FtpMap, DumpDescription desc)
		{
			if (desc==null)
			{
				throw new ArgumentNullException("desc");
			}

			Hashtable map = new Hashtable();
			
			if (FtpMap!=null && FtpMap.Length>0)
			{			
				StringReader txr = new StringReader( FtpMap );
				XmlTextReader xr = new XmlTextReader(txr);
				xr.XmlResolver = null;
				
				while( xr.Read() )
				{
					if ( ( xr.NodeType == XmlNodeType.Element ) && ( xr.Name == "Domain" ) )
					{
						map.Add( xr.GetAttribute("srcName"), xr.GetAttribute("destName"));
					}
				}
			}

			FtpMigratorParameters.GetFtpMigratorParameters( desc ).SetFtpMap(map);
		}

		/// <summary>
		/// Get list of FTP domains
		/// </summary>
		public string[] GetDomainsList()
		{
			return m_domains.GetDomains();
		}

		/// <summary>
		/// Get the formated xml string that contains list of FTP domains the server hosting for.
		/// </summary>
		public string GetDomainsListAsXml()
		{
			return m_domains.DomainsToXml();
		}
		
		public void BackupDomainsList()
		{
			BackupDomainsList(null);
		}

		/// <summary>
		/// A null id asks every registered provider that can list domains. A named id asks only
		/// that provider and throws MigratorException if it is unknown. That exception is handed to
		/// HandleException by the catch below.
		/// </summary>
		public void BackupDomainsList(string ProviderIdString)
		{
			try
			{
				if (ProviderIdString != null)
				{
					FtpProvider p = FtpProvider.GetProvider(ProviderIdString, true);
						
					if (p == null)
					{
						throw new MigratorException(
							string.Format("Unknown provider '{0}'", ProviderIdString)
							);
					}

					if (p.Available)
					{
						if (p.CanGetDomainList)
						{
							p.GetDomainsList(m_domains);
						}
						else
						{
							FtpLogger.Warning(
								string.Format("Provider '{0}' can not load doamins list. ", ProviderIdString));
						}
					}
					else
					{
						FtpLogger.Warning(
							string.Format("Provider '{0}' is not available. Cannot get domain list.", ProviderIdString));
					}
				}
				else
				{
					for(int i=0; i < FtpProvider.ProviderCount; i++)
					{
						// Unavailable providers come back as null and are skipped silently here,
						// whereas the named branch logs a warning.
						FtpProvider p = FtpProvider.GetProvider(i, true);

						if ((p != null) && (p.CanGetDomainList))
						{
							p.GetDomainsList(m_domains);
						}
					}
				}
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
			}			
		}

		/// <summary>
		/// Uses the configured default provider. When that is null, each domain falls back to the
		/// automatic provider search below.
		/// </summary>
		public void BackupFtpDomains(DumpDescription dumpDesc, string[] Domains)
		{
			doBackupFtpDomains(dumpDesc, Domains, FtpMigratorConfig.DefaultBackupProvider);
		}

		public void BackupFtpDomains(DumpDescription dumpDesc, string[] Domains, string ProviderIdString)
		{
			doBackupFtpDomains(dumpDesc, Domains, ProviderIdString);
		}

		/// <summary>
		/// BeginDump and EndDump bracket the whole batch, and EndDump runs in finally even after a
		/// failure. Each domain is passed to the overload below, which has its own catch.
		/// </summary>
		protected void doBackupFtpDomains(DumpDescription dumpDesc, string[] Domains, string ProviderIdString)
		{
			if (Domains == null)
			{
				throw new ArgumentNullException("Domains");
			}

			FtpDumper dumper = new FtpDumper(dumpDesc);
			dumper.BeginDump(false);
			try
			{
				foreach(string domain in Domains)
				{
					this.doBackupFtpDomains(dumper, domain, ProviderIdString);
				}
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
				FtpLogger.RegisterError(e);
			}
			finally
			{
				dumper.EndDump();
			}
		}
		
		protected void doBackupFtpDomains(FtpDumper dumper, string domainName, string ProviderIdString)
		{
			// The dumper decides which domains it accepts; a refused domain is only logged at
			// debug level.
			if (! dumper.CanProcessDomain(domainName))
			{
				FtpLogger.Debug(
					string.Format("Cannot process domain '{0}'.", domainName)
					);
				
				return;
			}

			try
			{		
				FtpProvider p=null;
								
				// An unknown name and an unavailable provider both leave p null. Both log the same
				// "Unknown provider" warning and fall through to the search below.
				if (ProviderIdString!=null && ProviderIdString!=string.Empty)
				{
					p = FtpProvider.GetProvider(ProviderIdString, true);
					if (p==null)
					{
						FtpLogger.Warning("Unknown provider", ProviderIdString);
					}
				}

				if (p==null)
				{
					bool backuped=false;
				
					FtpLogger.Debug("FtpProvider is null. Try registed providers.");

					// First pass: in priority order, providers that can check domains are asked,
					// and the first one reporting the domain backs it up.
					for(int i=0; i < FtpProvider.ProviderCount && !backuped; i++)
					{
						p = FtpProvider.GetProvider(i, true);
						if (p != null && p.CanCheckDomain)
						{
							if ( p.HasDomain(domainName) )
							{
								p.BackupDomain(new FtpDomain(domainName), dumper);
								backuped = true;
							}
						}
					}

					if (!backuped)
					{
						// Second pass: providers that cannot check domains are tried in priority
						// order, and the first whose BackupDomain call does not throw wins.
						for(int i=0; i < FtpProvider.ProviderCount && !backuped; i++)
						{
							p = FtpProvider.GetProvider(i, true);
							if (p != null && !p.CanCheckDomain)
							{								
								try
								{
									p.BackupDomain(new FtpDomain(domainName), dumper);
									backuped = true;
								}
								catch(Exception e)
								{
									FtpLogger.Debug( string.Format("Try backup on {0} provider failed", p.DisplayName), e.Message);
								}
							}
						}
					}

					if (!backuped)
					{
						throw new MigratorException(string.Format("Cannot backup domain {0}. Provider not found!", domainName));
					}
				}
				else
				{
					p.BackupDomain(new FtpDomain(domainName), dumper);
				}
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
				FtpLogger.RegisterError(e);
			}
		}
	}
}
