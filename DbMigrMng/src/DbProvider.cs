using System;
using System.Collections;
using System.IO;
using System.Reflection;

using ForeignMigratorCore;
using ForeignMigratorCore.Assistants;
using ixvarel;

namespace DbMigrMng
{
	/// <summary>
	/// Base for database back-end plug-ins. Concrete subclasses are found by loadDbProviders and
	/// created through a public parameterless constructor. One instance per type is shared by all
	/// callers, so the connection and the current database name are process-wide state.
	/// </summary>
	public abstract class DbProvider
	{
		// Private data members
		private DbConnectionParams m_dbparams = null;
		/// <summary>
		/// Set only while BackupDatabase or RestoreDatabase runs and cleared in their finally
		/// blocks. Outside those calls DatabaseName is null.
		/// </summary>
		private string m_databasename = null;

		#region Protected functions

		/// <summary>
		/// Concrete implementations class must implement this method to actually connect to database server in concrete provider type
		/// </summary>
		protected abstract void doConnect();

		/// <summary>
		/// Concrete implementations class must implement this method to actually disconnect from database server
		/// </summary>
		protected abstract void doDisconnect();

		/// <summary>
		/// Concrete implementations class must implement this method to actually get databases given concrete provider type
		/// </summary>
		/// <returns>Returns list of database names for given connection parameters</returns>
		protected abstract string[] doGetDatabases();

		/// <summary>
		/// Concrete implementations class must implement this method to actually backup database given concrete provider type
		/// </summary>
		/// <param name="Dumper"> Dumps the database to the backup directory</param>
		protected abstract void doBackupDatabase(CDumper Dumper);

		/// <summary>
		/// Concrete implementations class must implement this method to actually restore database given concrete provider type
		/// </summary>
		/// <param name="Dumper">Restores the database from the backup directory</param>
		protected abstract void doRestoreDatabase(CDumper Dumper, DbUsers users);

		/// <summary>
		/// Concrete implementations class must implement this method to actually backup database before restoring to the same database
		/// </summary>
		protected abstract void doBackupExistingDatabase(string backupDir);

		/// <summary>
		/// Concrete implementations class must implement this method to actually check is this database server version can be used to restore
		/// </summary>
		protected abstract bool doCanRestoreToVersion(string version);

		/// <summary>
		/// Concrete implementations class must implement this method to actually check if empty password and domain name are set
		/// </summary>
		protected abstract void doCheckAdditionalInfo();

		/// <summary>
		/// Checks that database is connected
		/// </summary>
		/// <param name="throwExcept">Throws DbProviderException if database is not connected</param>
		/// <returns>Connection state of this provider</returns>
		protected bool checkConnected(bool throwExcept)
		{
			// Each public operation calls this before the subclass hook, so the do* methods can
			// assume a live connection.
			if (!this.Connected)
			{
				if (throwExcept)
				{
					throw new DbProviderConnectException(Translator.GetString("ERR_DB_NOT_CONNECTED"));
				}
				else
				{
					return false;
				}
			}

			return true;
		}
		#endregion

		#region Public functions

		/// <summary>
		/// Connects this database provider to database. This function must be first called to prepare db provider to work.
		/// </summary>
		/// <param name="ConnectionParams">Database connection parameters</param>
		/// <exception cref="ForeignMigratorCore.MigratorException">This exception is thrown on any error</exception>
		public void Connect(DbConnectionParams ConnectionParams)
		{
			try
			{
				// Reconnecting reuses the same shared instance, so the old session is closed first
				// instead of being leaked.
				if (this.Connected)
				{
					// if already connected - disconnect
					this.Disconnect();
				}

				DbLogger.Debug("Connect started on " + this.DisplayName);
				// Stored before doConnect so the subclass can read ConnectionParams, and so
				// DisplayName shows the new server.
				m_dbparams = ConnectionParams;

				// The password is never logged; the fixed mask stands in for it.
				DbLogger.Info( Translator.Format("CONNECTING_TO_DBSERVER", 
					this.DisplayName, 
					ConnectionParams.AdminLogin, 
					"********"));
				
				doConnect();

				if (this.Connected)
				{
					DbLogger.Info( Translator.Format("CONNECTED_TO_DBSERVER", this.DisplayName));
				}
				else
				{
					DbLogger.Info( Translator.Format("ERR_CANNOT_CONNECT_TO_DB", this.DisplayName));
					throw new MigratorException( Translator.Format("ERR_CANNOT_CONNECT_TO_DB", this.DisplayName));
				}
			}
			catch(Exception e)
			{
				// Failures are logged and registered but not rethrown. Callers must check
				// Connected rather than rely on an exception.
				DbLogger.HandleException(e, false, true);
				DbLogger.Error("DbProvider::Connect", e.Message);
				DbLogger.RegisterError(
					new MigratorException( Translator.Format("ERR_CANNOT_CONNECT_TO_DB",
					this.DisplayName), e));
			}
		}

		/// <summary>
		/// Disconnects from database if connected
		/// </summary>
		public void Disconnect()
		{
			try
			{
				if (this.Connected)
				{
					DbLogger.Debug("Disconnect started on " + this.DisplayName);
					doDisconnect();
				}
			}
			catch(Exception e)
			{
				DbLogger.Error("DbProvider::Disconnect", e.Message);
			}
			// Cleared even if doDisconnect throws. After this, ConnectionParams returns a fresh
			// empty object and DisplayName shows an empty server address.
			m_dbparams = null;
		}

		/// <summary>
		/// Gets list of databases of this provider
		/// </summary>
		/// <returns>Returned specified by provider subclass list of databases. Empty array in the case of error of some databases are unavailable</returns>
		public string[] GetDatabases()
		{
			try
			{
				DbLogger.Debug("GetDatabases started on " + this.DisplayName);
				// When not connected this throws and falls into the catch, so callers get an empty
				// array rather than an exception.
				checkConnected(true);
				return doGetDatabases();
			}
			catch(Exception e)
			{
				DbLogger.Error("DbProvider::Disconnect", e.Message);
			}

			return new string[] {};
		}

		/// <summary>
		/// Stringified description of provider. Used to display database server name in UI, log and so on
		/// </summary>
		public virtual string DisplayName
		{
			get
			{
				// Example: a server address "db1" with a DBType of MSSQL gives "db1(MSSQL)".
				return String.Format("{0}({1})",
					this.ConnectionParams.DatabaseServerAddress,
					this.DBType.ToString());
			}
		}

		/// <summary>
		/// Database connection parameters
		/// </summary>
		public DbConnectionParams ConnectionParams
		{
			get
			{
				if(m_dbparams == null)
				{
					// Never returns null, so DisplayName stays usable before Connect and after
					// Disconnect.
					return new DbConnectionParams();
				}
				return m_dbparams;
			}
		}
		public string DatabaseName
		{
			get { 
				return m_databasename;
			}
		}
		#endregion

		#region Backup/Restoring functions

		/// <summary>
		/// Backups single database to backup directory
		/// </summary>
		/// <param name="Dumper">Backup dumper</param>
		/// <param name="Database">Database name</param>
		/// <exception cref="ForeignMigratorCore.MigratorException"></exception>
		public void BackupDatabase(CDumper Dumper, string Database)
		{
			DbLogger.Admin( Translator.Format("START_DB_BACKUP", Database, this.DisplayName));
			
			string databaseBackupDir;
			
			try
			{
				DbLogger.Debug("BackupDatabase started on " + this.DisplayName);
				// Set before the connection check so the error messages can name the database.
				this.m_databasename = Database;
				checkConnected(true);

				// tuning the dumper
				Dumper.BeginBackupDatabase(this);
				
				try
				{
					databaseBackupDir = Dumper.GetDatabaseDumpDir();
					// Creating a directory that already exists is a no-op, so a repeated backup
					// into the same dump directory does not fail here.
					Directory.CreateDirectory(databaseBackupDir);

					doBackupDatabase(Dumper);

					Dumper.EndBackupDatabase(false);

					DbLogger.Admin( Translator.Format("DB_BACKUP_SUCCESSFULL", Database, this.DisplayName));
				}
				catch(Exception e)
				{
					DbLogger.HandleException(e, false, true);
					DbLogger.RegisterError(new MigratorException(Translator.Format("ERR_DB_BACKUP", DatabaseName, this.DisplayName), e));
					DbLogger.Admin( Translator.Format("ERR_DB_BACKUP", DatabaseName, this.DisplayName), e.Message);
					// The dumper is always closed with the failure flag on an inner error. Errors
					// before BeginBackupDatabase completes only reach the outer catch, which logs
					// and registers them.
					Dumper.EndBackupDatabase(true);
				}
			}
			catch(Exception e)
			{
				DbLogger.Error("DbProvider::BackupDatabase", e.Message);
				DbLogger.RegisterError(new MigratorException(Translator.Format("ERR_DB_BACKUP", Database, this.DisplayName), e));
			}
			finally
			{
				this.m_databasename = null;
			}
		}

		/// <summary>
		/// Restores database from backup directory
		/// </summary>
		/// <param name="Dumper">Backup dumper</param>
		/// <exception cref="ForeignMigratorCore.MigratorException"></exception>
		public void RestoreDatabase(CDumper Dumper, DbUsers users)
		{
			try
			{
				DbLogger.Debug("RestoreDatabase started on " + this.DisplayName);

				// The target name comes from the dumper, not from the caller, so a restore may use
				// a different name than the source.
				this.m_databasename = Dumper.RestoreDatabaseName;

				DbLogger.Admin( Translator.Format("START_DB_RESTORE", m_databasename, this.DisplayName));
				
				checkConnected(true);

				if(!DbMigratorConfig.SkipBackupExistingDb)
				{
					// Backup the databases with the DbName to be restored
					DbLogger.Debug("Backup existing database start");
					
					// Example: a config BackupDir of C:\OldBackups with DBType MSSQL and database
					// "shop" gives C:\OldBackups\<run stamp>\MSSQL\shop. The stamp is fixed once
					// per process, so every restore in one run shares it.
					string databaseBackupDir = DbMigratorConfig.BackupUniqueDir;
					databaseBackupDir = Path.Combine(databaseBackupDir, this.DBType.ToString());
					databaseBackupDir = Path.Combine(databaseBackupDir, this.DatabaseName);

					// The existing copy is saved before doRestoreDatabase overwrites it. If this
					// step throws, the restore never starts.
					doBackupExistingDatabase(databaseBackupDir);
				}
				else
				{
					DbLogger.Warning("Backup existing database skipped due to user settings!");
				}
				
				doRestoreDatabase(Dumper, users);
				
				DbLogger.Admin( Translator.Format("DB_RESTORE_SUCCESSFULL", Dumper.RestoreDatabaseName, this.DisplayName));
			}
			catch(Exception e)
			{
				DbLogger.HandleException(e, false, true);
				DbLogger.Error("DbProvider::RestoreDatabase", e.Message);
				DbLogger.Admin( Translator.Format("ERR_DB_RESTORE", m_databasename, this.DisplayName), e.Message);
				DbLogger.RegisterError(new MigratorException(Translator.Format("ERR_DB_RESTORE", m_databasename, this.DisplayName), e));
			}
			finally
			{
				this.m_databasename = null;
			}
		}

		public DbUsers GetUsers()
		{
			try
			{
				DbLogger.Debug("GetUsers started on " + this.DisplayName);
				checkConnected(true);
				
				// Always returns an empty collection once connected. The base class fills in no
				// users.
				return new DbUsers();
			}
			catch(Exception e)
			{
				DbLogger.HandleException(e, false, true);
				DbLogger.Error("DbProvider::RestoreDatabase", e.Message);
				DbLogger.Admin( Translator.Format("ERR_DB_RESTORE", m_databasename, this.DisplayName), e.Message);
				DbLogger.RegisterError(new MigratorException(Translator.Format("ERR_DB_RESTORE", m_databasename, this.DisplayName), e));
			}
			return new DbUsers();
		}
		/// <summary>
		/// Determines if it is possible to restore database to this database provider version
		/// </summary>
		/// <param name="version">version to restore to</param>
		/// <returns>yes/no</returns>
		public bool CanRestoreToVersion(string version)
		{
			if (version == null)
			{
				// This throws before the try, so only a null argument reaches the caller as an
				// exception. Any other failure returns false.
				throw new ArgumentNullException("version");
			}

			try
			{
				checkConnected(true);
				return doCanRestoreToVersion(version);
			}
			catch(Exception e)
			{
				DbLogger.HandleException(e, false, true);
			}

			return false;
		}
		/// <summary>
		/// Checks that server requires empty password or domain information
		/// </summary>
		/// <exception cref="ForeignMigratorCore.MigratorException, DbProviderDatabaseAdditionalInfoRequiredException"></exception>
		public void CheckAdditionalInfo()
		{
			try
			{
				checkConnected(true);
				doCheckAdditionalInfo();
			}
			catch(Exception e)
			{
				DbLogger.HandleException(e, false, true);
				// This is the one wrapper that rethrows, so an exception that requires additional
				// info reaches the caller. Note that `throw e` resets the stack trace.
				throw e;
			}
		}
		#endregion

		#region Helper functions

		protected void logDbUser(DbUser user, string Database)
		{
			DbLogger.Info(String.Format("Repair Zalnotor database user '{0}', password '{1}' on database '{2}', server '{3}'.", 
				user.UserName, "********", Database, this.DisplayName));
		}

		protected void logBackupExistingDb(string Path)
		{
			DbLogger.Admin( Translator.Format("BACKUP_EXISTING_DATABASE", m_databasename, this.DisplayName, Path));
		}
		#endregion

		/// <summary>
		/// Filled once by the static constructor. No locking is done; the list is only read after
		/// that point.
		/// </summary>
		private static ArrayList m_providers = new ArrayList();
		static DbProvider()
		{
			loadDbProviders();
		}
		
		private static void loadDbProviders()
		{
			try
			{
				// Only files matching *DbsProvider.dll in the config directory are scanned. If the
				// directory is missing, the outer catch leaves the list empty.
				string[] dbProvidersAssemblies = Directory.GetFiles( DbMigratorConfig.DbMigratorConfigDirectory, "*DbsProvider.dll");

				// loop on provider assemblies
				foreach (string providerFile in dbProvidersAssemblies)
				{
					DbLogger.Debug(String.Format("LoadDbProviders from file {0}", providerFile));

					try
					{
						// load assembly from file
						Assembly provAss = AssemblyLoader.LoadAssembly(providerFile);
						
						// if assembly have been loaded successfully - search for subclasses of DbProvider
						if (provAss != null)
						{
							// loop on types in assembly
							foreach(Type provType in provAss.GetTypes())
							{
								// Abstract intermediate classes are skipped. Every concrete
								// subclass is created once, even if several share a DBType.
								if (provType.IsAbstract == false && provType.IsSubclassOf(typeof(DbProvider)))
								{
									DbProvider dbp = (DbProvider) Activator.CreateInstance(provType);
									// Save db provider in the array list
									m_providers.Add(dbp);
								}
							}
						}
					}
					catch(Exception e)
					{
						// A bad plug-in file is skipped, and the other files still load.
						DbLogger.Error(string.Format("LoadDbProviders from file {0} failed", providerFile), e.Message);
					}
				}
			}
			catch(Exception e)
			{
				DbLogger.HandleException(e, false, true);
			}
		}

		public static DbProvider GetDbProviders(DataBaseType DataBaseType)
		{
			for (int i = 0; i < m_providers.Count; i++)
			{
				DbProvider dbProvider = (DbProvider) m_providers[i];
				// The first registered provider of the type wins. Load order follows the order of
				// Directory.GetFiles.
				if (dbProvider.DBType == DataBaseType)
				{
					return dbProvider;
				}
			}

			// Thrown when no loaded plug-in handles the type, which also happens when plug-in
			// loading failed.
			throw new DbProviderConnectException(
				String.Format( "Could not find provider of type '{0}'.", DataBaseType.ToString()));
		}
		#region public abstract methods
		/// <summary>
		/// Specified by subclass connection state of this provider
		/// </summary>
		public abstract bool Connected { get; }
		
		/// <summary>
		/// Specified by subclass database type this provider works with
		/// </summary>
		public abstract DataBaseType DBType { get;}

		/// <summary>
		/// Specified by subclass in format of xsdt:version string that have been got from database server it is connected to
		/// </summary>
		public abstract string Version { get;}
		#endregion public abstract methods
	}
}
