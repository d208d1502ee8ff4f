/*
 * Base class and loader for FTP server plug-ins. LoadProviders scans a directory for
 * "*ftpprovider.dll" assemblies and creates one instance of each concrete FtpProvider subclass. It
 * keeps them in a static list sorted by Priority, highest first. On construction, each instance
 * applies its FTP.config parameters to its own public properties or fields by reflection, inside a
 * BeginUpdate/EndUpdate bracket. The public GetDomainsList, HasDomain and BackupDomain methods
 * wrap the protected do* overrides with logging and error handling. The base do* versions throw
 * NotSupportedException. backupFtpDomainContent copies user folders into a backup path for derived
 * providers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Runtime.Serialization;
using System.Collections.Specialized;
using ForeignMigratorCore;
using ixvarel;


namespace FTPMigrMng
{	
	/// <summary>
	/// Base exception class for FTP provider
	/// </summary>
	[Serializable()]
	public class FtpProviderException : System.Exception
	{		
		public FtpProviderException(string Message):base(Message)
		{
		}
		
		public FtpProviderException(string message, Exception innerException):base(message, innerException)
		{
		}

		/// <summary>
		/// Deserialization constructor required by the Serializable pattern, so the exception can
		/// be rebuilt from SerializationInfo.
		/// </summary>
		protected FtpProviderException(SerializationInfo info, StreamingContext context):base(info, context)
		{
		}		
	}

	/// <summary>
	/// Exception class for domain exceptions
	/// </summary>
	[Serializable()]
	public class FtpProviderDomainException : FtpProviderException
	{		
		public FtpProviderDomainException(string Message):base(Message)
		{
		}
		
		public FtpProviderDomainException(string message, Exception innerException):base(message, innerException)
		{
		}

		protected FtpProviderDomainException(SerializationInfo info, StreamingContext context):base(info, context)
		{
		}		
	}

	/// <summary>
	/// Exception class for connection exceptions
	/// </summary>
	[Serializable()]
	public class FtpProviderConnectException : FtpProviderException
	{

		public FtpProviderConnectException(string Message):base(Message)
		{
		}
		
		public FtpProviderConnectException(string message, Exception innerException):base(message, innerException)
		{
		}

		protected FtpProviderConnectException(SerializationInfo info, StreamingContext context):base(info, context)
		{
		}		
	}

	/// <summary>
	/// Exception class for server exceptions
	/// </summary>
	[Serializable()]
	public class FtpProviderServerException : FtpProviderException
	{

		public FtpProviderServerException(string Message):base(Message)
		{
		}
		
		public FtpProviderServerException(string message, Exception innerException):base(message, innerException)
		{
		}

		protected FtpProviderServerException(SerializationInfo info, StreamingContext context):base(info, context)
		{
		}		
	}

	/// <summary>
	/// Values combine bitwise; for example, CanDomainList | CanCheckDomain is 9, which makes
	/// CanGetDomainList and CanCheckDomain true and the other two false.
	/// </summary>
	[Flags]
	public enum FTPProviderFlags
	{
		///<summary>Provider can return list of domains</summary>
		CanDomainList	= 0x00000001,
		///<summary>Provider can backup settings</summary>
		CanBackup		= 0x00000002,
		///<summary>Provider can restore settings</summary>
		CanRestore		= 0x00000004,
		///<summary>Provider can check existing of exact domain</summary>
		CanCheckDomain	= 0x00000008
	}

	/// <summary>
	/// Base FTP provider class
	/// </summary>
	public abstract class FtpProvider
	{
		public const string DIRECT_FTPPROVIDER	= "Direct FTP";
		public const string IIS_FTPPROVIDER		= "Microsoft IIS FTP";
		public const string SERVU_FTPPROVIDER	= "Serv-U";
		public const string GENE_FTPPROVIDER    = "Gene6 FTP";

		/// <summary>
		/// Higher values sort earlier in the provider list, so a VERYHIGH_PRIORITY (50) provider is
		/// tried before a NORMAL_PRIORITY (15) one.
		/// </summary>
		public const int LOW_PRIORITY		= 1;
		public const int NORMAL_PRIORITY	= 15;
		public const int HIGH_PRIORITY		= 30;
		public const int VERYHIGH_PRIORITY	= 50;
		private FTPProviderFlags m_providerFlags;
		/// <summary>
		/// Nesting depth of BeginUpdate calls. While it is above zero, doSettingsChanged is held
		/// back.
		/// </summary>
		private int m_lockCount;
		private bool m_wasChanged;
		/// <summary>
		/// Shared by all providers: null until the first provider loads, then kept in descending
		/// Priority order by loadProvider.
		/// </summary>
		private static ArrayList m_providers;
		
		public abstract string ProviderName
		{
			get;
		}
		
		public abstract bool Available
		{
			get;
		}
		
		public abstract int Priority
		{
			get;
		}

		/// <summary>
		/// Constructor to initialize new instance ofFtpProvider class
		/// </summary>
		public FtpProvider(FTPProviderFlags Flags)
		{			
			m_providerFlags = Flags;
			this.readProviderParameters();			
		}
		
		/// <summary>
		/// Returns Name of provider to dislpay.
		/// </summary>
		public virtual string DisplayName
		{
			get
			{
				return ProviderName; 
			}
		}

		/// <summary>
		/// Indicadte that this FTP provider can return list of FTP domains.
		/// </summary>
		public bool CanGetDomainList
		{
			get
			{
				return ((m_providerFlags & FTPProviderFlags.CanDomainList) != 0);
			}
		}

		/// <summary>
		/// Indicate that this FTP provider can backup FTP domains.
		/// </summary>
		public bool CanBackupDomains
		{
			get
			{
				return ((m_providerFlags & FTPProviderFlags.CanBackup) != 0);
			}
		}

		/// <summary>
		/// Indicate that this FTP provider can restore FTP domains.
		/// </summary>
		public bool CanRestoreDomains
		{
			get
			{				   
				return ((m_providerFlags & FTPProviderFlags.CanRestore) != 0);
			}
		}

		/// <summary>
		/// Indicate that this FTP provider can validate domain existance.
		/// </summary>
		public bool CanCheckDomain
		{
			get
			{
				return ((m_providerFlags & FTPProviderFlags.CanCheckDomain) != 0);
			}
		}

		/// <summary>
		/// Get list of FTP domains
		/// </summary>
		public void GetDomainsList(FtpDomains domains)
		{
			if (domains == null)
			{
				throw new ArgumentNullException("domains");
			}

			try
			{
				FtpLogger.Info( 
					Translator.Format("START_DOMAINLIST_BACKUP", new object[]{DisplayName})
					);

				// Reports only the domains this provider added; for example, 3 entries before and
				// 7 after logs 4.
				int start = domains.Count;

				this.doGetDomainsList(domains);

				FtpLogger.Info( 
					Translator.Format("END_DOMAINLIST_BACKUP", new object[]{DisplayName, domains.Count - start})
					);	
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
				FtpLogger.Admin
					( Translator.Format("ERR_DOMAINLIST", new object[]{DisplayName, e.Message}), e.Message);
				FtpLogger.RegisterError(e);
			}
		}

		/// <summary>
		/// Check specified domain exists in this FTP provider.
		/// </summary>
		public bool HasDomain(string DomainName)
		{
			try
			{
				FtpLogger.Debug(
					string.Format("Start HasDomain '{0}' on '{1}'.", DomainName, DisplayName)
					);
				
				// Any exception from doHasDomain is logged and reported as false, so callers
				// cannot tell an error from "not found".
				bool has = this.doHasDomain(DomainName);
				
				FtpLogger.Debug(
					string.Format("HasDomain '{0}' finished sussesefully on '{1}'.", DomainName, DisplayName)
					);

				return has;
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
				FtpLogger.Error(
					string.Format("HasDomain '{0}' error on '{1}'.", DomainName, DisplayName), e);
				return false;
			}
		}
		
		public void BackupDomain(FtpDomain domain, FtpDumper dumper)
		{
			if (domain == null)
			{
				throw new ArgumentNullException("domain");
			}

			if (dumper == null)
			{
				throw new ArgumentNullException("dumper");
			}

			try
			{
				FtpLogger.Info( 
					Translator.Format("START_DOMAIN_BACKUP", new object[]{domain.DomainName, DisplayName}));

				// BeginBackupDomain must run first, because doBackupDomain writes into
				// dumper.CurrentDomainBackupFolder. On failure, EndBackupDomain is called with
				// true, and the exception is rethrown to the outer catch.
				dumper.BeginBackupDomain(domain);

				try
				{
                    this.doBackupDomain( domain, dumper.CurrentDomainBackupFolder );

					dumper.EndBackupDomain(domain, false);
				}
				catch
				{
					dumper.EndBackupDomain(domain, true);
					throw;
				}

				FtpLogger.Info( 
					Translator.Format("END_DOMAIN_BACKUP", new object[]{domain.DomainName, DisplayName}));
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
				FtpLogger.Admin(
					Translator.Format( "ERR_DOMAIN_BACKUP", 
					new object[]{domain.DomainName, DisplayName, e.Message}),
					e.Message);
				FtpLogger.RegisterError(e);
			}
		}

		/// <summary>
		/// A provider that sets a capability flag without overriding the matching do* method fails
		/// here, and the public wrappers turn that into a logged error.
		/// </summary>
		protected virtual void doGetDomainsList(FtpDomains domains)
		{
			throw new NotSupportedException();
		}

		protected virtual bool doHasDomain(string DomainName)
		{
			throw new NotSupportedException();
		}

		protected virtual void doBackupDomain(FtpDomain domain, string BackupPath)
		{
			throw new NotSupportedException();
		}

		protected virtual void doSettingsChanged()
		{
		}

		/// <summary>
		/// Calls nest. For example: Begin, Begin, changed (count 2, deferred), End (count 1, still
		/// deferred), End (count 0, one doSettingsChanged call).
		/// </summary>
		public void BeginUpdate()
		{
			m_lockCount++;
		}

		public void EndUpdate()
		{
			// There is no lower bound. An unmatched EndUpdate makes the count negative, which
			// updateSettings still treats as unlocked.
			m_lockCount--;
			updateSettings();
		}

		/// <summary>
		/// Marks settings dirty. The change is pushed through doSettingsChanged now if unlocked, or
		/// at the EndUpdate that brings the count to zero.
		/// </summary>
		protected void changed()
		{
			m_wasChanged = true;
			updateSettings();
		}

		private void updateSettings()
		{
			if ((m_lockCount <= 0) && m_wasChanged)
			{
				doSettingsChanged();
				m_wasChanged = false;
			}			
		}				
	
		/// <summary>
		/// The name is matched against a public property first, then a public field,
		/// case-sensitively. Values are converted with Convert.ChangeType; for example, "21"
		/// becomes the int 21 for an int member. An empty string resets the member to null, or to
		/// its default for a value type. Child-element lists arrive as an ArrayList, and only an
		/// ArrayList-typed member takes them. Returns false when no member matches.
		/// </summary>
		protected virtual bool setParameterValue(string Name, object Value)
		{
			if ((Value is string) && (String.Empty.Equals(Value)))
			{
				Value=null;
			}

			PropertyInfo pi = this.GetType().GetProperty(Name);
			if (pi!=null)
			{
				object convertedValue=null;
				if (Value!=null)
				{
					convertedValue = Convert.ChangeType(Value, pi.PropertyType);
				}
				
				pi.SetValue(this, convertedValue, null);
				return true;
			}

			FieldInfo fi = this.GetType().GetField(Name);
			if (fi!=null)
			{
				object convertedValue=null;
				if (Value!=null)
				{
					convertedValue = Convert.ChangeType(Value, fi.FieldType);
				}

				fi.SetValue(this, convertedValue);
				return true;				
			}
						
			return false;
		}

		/// <summary>
		/// Each parameter has its own try, so an unknown name or a failed conversion skips only
		/// that parameter. Hashtable order is unspecified, so parameters are applied in no fixed
		/// order. The Begin/EndUpdate pair collapses all changes into at most one doSettingsChanged
		/// call.
		/// </summary>
		private void readProviderParameters()
		{
			Hashtable param = FtpMigratorConfig.GetProviderParameters( this.ProviderName );
			if (param != null)
			{
				BeginUpdate();

				try
				{
					foreach(string name in param.Keys)
					{
						try
						{
							object value = param[name];
							FtpLogger.Debug(
								string.Format(@"Set parameter '{0}' of '{2}' to '{1}'", name, value, this.ProviderName));
							if (!this.setParameterValue(name, value))
							{
								throw new Exception(
									string.Format("Unknown parameter '{0}' for '{1}'", name, DisplayName));
							}
						}
						catch(Exception e)
						{
							FtpLogger.HandleException(e, false, true);
						}
					}
				}
				finally
				{
					EndUpdate();
				}
			}
		}

		/// <summary>
		/// If the directory does not exist, nothing changes, even with Reload true. Assemblies that
		/// fail to load, or whose types cannot be listed, are ignored one file at a time.
		/// </summary>
		public static void LoadProviders(string Directory, bool Reload)
		{
			if (Directory==null)
			{
				Directory = FtpMigratorConfig.FtpMigratorConfigDirectory;
			}
						
			try
			{
				if (System.IO.Directory.Exists(Directory))
				{
					if (Reload)
					{
						// Clearing the list first means already-loaded types are instantiated anew
						// instead of being skipped by isProviderLoaded.
						m_providers = null;
					}

					string[] providers = System.IO.Directory.GetFiles(Directory, "*ftpprovider.dll");
					
					foreach(string provider in providers)
					{
						FtpLogger.Debug("Found FtpProvider file",provider);
						try
						{
							Assembly a = AssemblyLoader.LoadAssembly(provider);
							if (a!=null)
							{
								foreach(Type t in a.GetTypes())
								{
									// Matches every non-abstract type deriving from FtpProvider at
									// any depth.
									if (!t.IsAbstract && t.IsSubclassOf(typeof(FtpProvider)))
									{
										loadProvider(t);
									}
								}
							}
						}
						catch(Exception e)
						{							
							FtpLogger.IgnoreError(e);
						}
					}
				}
			}
			catch(Exception e)
			{
				FtpLogger.IgnoreError(e);
			}
		}

		/// <summary>
		/// Compares exact runtime types, so without Reload a second scan adds no second instance of
		/// a type.
		/// </summary>
		private static bool isProviderLoaded(Type t)
		{
			if (m_providers!=null)
			{
				foreach(object o in m_providers)
				{
					if (o.GetType()==t)
					{
						return true;
					}
				}
			}

			return false;
		}

		private static void loadProvider(Type t)
		{
			FtpLogger.Debug("Found FtpProvider type",t.FullName);

			if ( isProviderLoaded(t) ) 
				return;

			try
			{
				// Activator.CreateInstance needs a public parameterless constructor. A type
				// without one, or whose constructor throws, is logged and left out.
				FtpProvider p = (FtpProvider)Activator.CreateInstance(t);
				if (m_providers == null)
				{
					m_providers = new ArrayList();
				}
				int insertindex;
				
				// Inserts before the first provider with strictly lower priority, so ties keep
				// load order. For example, with priorities [50, 15, 15], a new 15 goes to index 3
				// and a new 30 to index 1.
				for (insertindex = 0; insertindex < ProviderCount; insertindex++)
				{
					if (p.Priority > FtpProvider.GetProvider(insertindex, false).Priority)
						break;
				}

				m_providers.Insert(insertindex, p);
			}
			catch(Exception e)
			{
				FtpLogger.HandleException(e, false, true);
			}
		}

		public static int ProviderCount
		{
			get
			{
				if (m_providers == null)
				{
					return 0;
				}
				else
				{
					return m_providers.Count;
				}
			}
		}

		/// <summary>
		/// Throws when nothing is loaded. With Available true, an unavailable provider is returned
		/// as null rather than skipped.
		/// </summary>
		public static FtpProvider GetProvider(int Index, bool Available)
		{
			if (m_providers == null)
			{
				throw new IndexOutOfRangeException();
			}

			FtpProvider p = (FtpProvider)m_providers[Index];
			
			if (Available && !p.Available) 
				p=null;
						
			return p;			
		}

		/// <summary>
		/// Names match case-insensitively, and the first match in priority order decides. If that
		/// match is unavailable and Available is true, null is returned without looking further.
		/// </summary>
		public static FtpProvider GetProvider(string Name, bool Available)
		{
			if (Name == null || Name == string.Empty)
			{
				return null;
			}
									
			for(int i=0; i < ProviderCount; i++)
			{
				FtpProvider p = GetProvider(i, false);
				if (p.ProviderName.ToLower() == Name.ToLower())
				{
					if (Available && !p.Available) 
						p=null;

					return p;
				}
			}			
						
			return null;			
		}

		/// <summary>
		/// For each folder of each user, m_DumpPath goes in as the source directory. It comes out
		/// as a folder name relative to BackupPath, or null when the folder was not copied. Nothing
		/// is copied when SkipContentBackup is set.
		/// </summary>
		protected void backupFtpDomainContent(FtpDomain domain, string BackupPath)
		{
			StringDictionary dirsMap = new StringDictionary();

			for(int i=0; i<domain.FtpUsers.Count; i++)
			{
				FtpUser user = domain.FtpUsers[i];
                if (FtpMigratorConfig.SkipContentBackup)
                {
                    this.logSkipContentBackup(user);
                }
                else
                {
				    FtpLogger.Debug( 
					    string.Format("Start backup content of user '{0}'", user) );

                    int errorscount = 0;

				    for(int j=0; j < user.GetVirtualFolderCount(); j++)
				    {		
					    try
					    {
						    FtpVirtuaFolder ftpFolder = user.GetFtpVirtuaFolder(j);

						    string dataPath = ftpFolder.m_DumpPath;
						    // Cleared before any checks, so a folder that is missing, on a network
						    // path, or failing ends with null rather than its source path.
						    ftpFolder.m_DumpPath=null;

						    if ( (dataPath!=null) && (dataPath!=string.Empty) )
						    {
							    if (Directory.Exists(dataPath))
							    {
								    if ( !isNetworkPath(dataPath) )
								    {
									    string destFolder=null;
									    bool copy=false;
									    
									    // StringDictionary keys are case-insensitive, so "C:\FTP"
									    // and "c:\ftp" share a single copy.
									    if ( dirsMap.ContainsKey(dataPath) )
									    {
										    copy=true;
										    destFolder=dirsMap[dataPath];
									    }
									    else
									    {
										    foreach(string key in dirsMap.Keys)
										    {
											    // Case-insensitive prefix match: if "C:\ftp" was
											    // copied to "bob.v1", then "C:\ftp\pub" maps to
											    // "bob.v1\pub", provided that folder exists in the
											    // backup; "C:\ftp2" is not inside "C:\ftp".
											    if ( dataPath.Length > key.Length &&
												    ("\\/".IndexOf(dataPath[key.Length]) >= 0 || "\\/".IndexOf(key[key.Length - 1]) >= 0) &&
												    string.Compare(key, 0, dataPath, 0, key.Length, true)==0 )
											    {
												    destFolder = Path.Combine( dirsMap[key] , dataPath.Substring(key.Length).TrimStart('\\', '/') );

												    if ( Directory.Exists( Path.Combine(BackupPath, destFolder) ) )
												    {
													    copy = true;
													    break;
												    }
											    }
										    }
									    
									    }

									    if ( !copy )
									    {
										    int i1=1;
										    // Picks the first unused suffix. For user bob, if
										    // bob.v1 already exists in the backup, the copy goes
										    // to bob.v2.
										    while( Directory.Exists( Path.Combine(BackupPath,destFolder= string.Format("{0}.v{1}", user.Name, i1) ) ) )
										    {
											    i1++;
										    }

										    this.doCopyDirectory(dataPath, Path.Combine(BackupPath, destFolder), true, true);

										    // Only sources copied here are recorded; a subfolder
										    // reused through the prefix match is not added.
										    dirsMap.Add( dataPath, destFolder );
									    }
								    			
									    ftpFolder.m_DumpPath = destFolder;
								    }
								    else
								    {
									    FtpLogger.Debug( 
										    string.Format("User '{0}' virtual folder '{1}' path '{2}' is netwotk path.", 
											    user, ftpFolder.m_VirtualName, dataPath) );	
								    }
							    }
							    else						
							    {
								    FtpLogger.Debug( 
									    string.Format("User '{0}' virtual folder '{1}' path '{2}' does not exists!",
										    user, ftpFolder.m_VirtualName, dataPath));					
							    }
						    }
					    }
					    catch(Exception e)
					    {
                            errorscount ++;
						    FtpLogger.HandleException(e, false, true);
						    FtpLogger.RegisterError(e);
					    }
				    }

                    // Each failed folder was already logged by itself; this adds one admin line
                    // per user that had any failure.
                    if (errorscount>0)
                    {
                        FtpLogger.Admin( 
                            Translator.Format("ERR_DOMAIN_USER_BACKUP_HAS_ERRORS", new object[]{domain.DomainName, user}));                        
                    }
                }
			}
		}

		/// <summary>
		/// Only paths starting with two backslashes count; a mapped drive letter or a "//" path is
		/// treated as local.
		/// </summary>
		protected bool isNetworkPath(string dataPath)
		{
			return ( dataPath.IndexOf("\\\\") == 0 );
		}

		protected void doCopyDirectory(string srcPath, string dstPath, bool copyFiles, bool copyDirs)
		{
			// A target directory path of 248 characters or more is logged and skipped together
			// with everything under it.
			if (dstPath.Length>=248)
			{
				FtpLogger.Error(string.Format("Cannot copy directory '{0}'. Target path '{1}' too long.", srcPath, dstPath));
				return;
			}

			FileUtils.CreateDirectory(dstPath);
			
			if (copyFiles)
			{
				foreach(string f in FileUtils.GetFiles(srcPath))
				{
					string dstFileName = Path.Combine(dstPath, Path.GetFileName(f));
					// A file whose full target name reaches 248 characters is skipped alone, and
					// its siblings are still copied.
					if (dstFileName.Length>=248)
					{
						FtpLogger.Error(
							string.Format("Cannot copy file '{0}'. Target path '{1}' too long.", f, dstFileName));
					}
					else
					{
						FileUtils.CopyFile(f, dstFileName);
					}
				}
			}

			if (copyDirs)
			{
				foreach(string d in FileUtils.GetDirectories(srcPath))
				{
					// Recurses depth-first, so each subdirectory is checked against the same
					// length limit.
					this.doCopyDirectory(d, Path.Combine(dstPath, Path.GetFileName(d)), copyFiles, copyDirs);
				}
			}
		}

        protected void logSkipContentBackup(FtpUser user)
        {
            FtpLogger.Info( string.Format(
                "Content of ftp user '{0}' is not backuped due to configuration settings!", 
                user)
                );
        }
	}	
}
