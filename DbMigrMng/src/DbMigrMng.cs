/*
 * Holds one database type plus its connection parameters, and runs connection checks, database
 * listing, backup and restore against the server they describe. Each call that touches the server
 * first rejects an unset type. It then gets a provider from DbProvider.GetDbProviders, connects it
 * with ConnectionParams and disconnects in a finally block. Settings come in through
 * LoadParemeters, or through the two Check*Connection methods, which reset state before loading.
 * Static helpers join database names into a string or XML and load a name-to-domain map into the
 * migrator parameters. Most methods log failures and return, but ConnectToDatabase, the
 * Check*Connection methods and BackupDatabasesToUniqueDumpFolder let them reach the caller.
 */
#pragma warning disable 1591

using System;

namespace DbMigrMng
{
    public class DbMigrMng
    {
        /// <summary>
        /// Starts as None, the enum's zero value, so checkDatabaseType rejects every server call
        /// until a type has been assigned.
        /// </summary>
        private DataBaseType m_databasetype;
        /// <summary>
        /// Created once and cleared in place by ResetDatabaseInfo rather than replaced, so a
        /// reference taken from ConnectionParams keeps pointing at the live settings.
        /// </summary>
        private DbConnectionParams m_dbparams = new DbConnectionParams();

        public DbMigrMng()
        {
        }

        public DataBaseType DataBaseType
        {
            get { return m_databasetype; }
            // Assigning a type wipes every connection parameter first, so the type must be set
            // before address and logins or they are lost. For MySQL the port becomes 3306 after
            // the wipe; other types keep whatever resetParams leaves.
            set
            {
                ResetDatabaseInfo();
                m_databasetype = value;
                if (value == DataBaseType.MySQL)
                {
                    ConnectionParams.Port = 3306;
                }
            }
        }

        public String DisplayName
        {
            // For example, address "srv1" with type MySQL gives "srv1(MySQL)"; the type part reads
            // "None" when no type is set.
            get { return string.Format("{0}({1})", ConnectionParams.DatabaseServerAddress, this.DataBaseType); }
        }

        public DbConnectionParams ConnectionParams
        {
            get { return m_dbparams; }
        }

        public void ResetDatabaseInfo()
        {
            m_databasetype = DataBaseType.None;
            m_dbparams.resetParams();
        }

        /// <summary>
        /// Called inside each caller's try block, so whether this ArgumentException is swallowed or
        /// rethrown depends on that caller's catch.
        /// </summary>
        private void checkDatabaseType()
        {
            if (m_databasetype == DataBaseType.None)
            {
                throw new System.ArgumentException("DataBaseType is not setted!");
            }
        }

        /// <summary>
        /// Parses DbType case-insensitively, so "mysql" yields MySQL and port 3306. If parsing
        /// fails, the exception is logged and not rethrown, the type keeps its previous value and
        /// none of the address or login fields are copied.
        /// </summary>
        public void LoadParemeters(ForeignMigratorCore.DatabaseMigratorParameters dbParams)
        {
            try
            {
                // Must run before the field copies below, because the DataBaseType setter resets
                // all connection parameters.
                this.DataBaseType = (DataBaseType)System.Enum.Parse(typeof(DataBaseType), dbParams.DbType, true);
                ConnectionParams.DatabaseServerAddress = dbParams.Address;
                ConnectionParams.AdminLogin = dbParams.Login;
                ConnectionParams.AdminPassword = dbParams.Password;
                ConnectionParams.SysAdminLogin = dbParams.SysAdminLogin;
                ConnectionParams.SysAdminPassword = dbParams.SysAdminPassword;
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
            }
        }

        /// <summary>
        /// Serves as a connect-then-disconnect test. A provider that reports not connected after
        /// Connect raises MigratorException, the finally still disconnects, and the catch logs and
        /// rethrows the original exception unchanged.
        /// </summary>
        public void ConnectToDatabase()
        {
            try
            {
                checkDatabaseType();
                DbProvider provider = DbProvider.GetDbProviders(this.DataBaseType);
                provider.Connect(ConnectionParams);
                try
                {
                    if (!provider.Connected)
                    {
                        throw new ForeignMigratorCore.MigratorException(Translator.Format("ERR_CANNOT_CONNECT_TO_DB", new object[] { provider.DisplayName }));
                    }
                }
                finally
                {
                    provider.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
                throw;
            }
        }

        /// <summary>
        /// Any failure, including an unset type, is logged and yields an empty array, so an empty
        /// result can mean either no databases or a failed call.
        /// </summary>
        public string[] GetDatabases()
        {
            try
            {
                checkDatabaseType();
                DbProvider provider = DbProvider.GetDbProviders(this.DataBaseType);
                provider.Connect(ConnectionParams);
                try
                {
                    // The names are read before the finally disconnects, so the returned array
                    // does not depend on the open connection.
                    return provider.GetDatabases();
                }
                finally
                {
                    provider.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
                return new string[0];
            }
        }

        /// <summary>
        /// Adds a semicolon only once the result is non-empty. So {"a","b"} gives "a;b", {"","b"}
        /// gives "b" because the leading empty entry adds nothing, and {"a","","b"} gives "a;;b". A
        /// null array throws in the foreach.
        /// </summary>
        public static String DatabasesToString(string[] databases)
        {
            string result = string.Empty;
            foreach (string database in databases)
            {
                if (result != string.Empty)
                {
                    result += ';';
                }
                result += database;
            }
            return result;
        }

        /// <summary>
        /// Produces a Databases root with one Database element per name, carrying a Name attribute.
        /// Names that are empty or only whitespace are skipped, but kept names are written
        /// untrimmed. A null entry throws on Trim.
        /// </summary>
        public static String DatabasesToXml(string[] databases)
        {
            ForeignMigratorCore.XmlDomAssistant xml = new ForeignMigratorCore.XmlDomAssistant("Databases");
            foreach (string database in databases)
            {
                if (database.Trim() != string.Empty)
                {
                    System.Xml.XmlNode node = xml.CreateNode("Database", xml.GetRoot());
                    xml.AddAttribute(node, "Name", database);
                }
            }
            return xml.GetOuterXml();
        }

        /// <summary>
        /// Passing null for the domain filter makes every Database entry selected.
        /// </summary>
        public static void LoadDbMap(String dbMapFile, ForeignMigratorCore.DatabaseMigratorParameters dbParams)
        {
            LoadDbMap(dbMapFile, dbParams, null);
        }

        /// <summary>
        /// Builds a Hashtable from each Database element, keyed by the lowercased Name and holding
        /// its Domain, and hands it to dbParams.SetDbMap. A missing Name or Domain attribute, or
        /// two names that differ only in case, throws inside the try. That exception is logged and
        /// SetDbMap is never called, so dbParams keeps its previous map.
        /// </summary>
        public static void LoadDbMap(String dbMapFile, ForeignMigratorCore.DatabaseMigratorParameters dbParams, System.Collections.ArrayList selectedDomains)
        {
            try
            {
                ForeignMigratorCore.XmlDomAssistant xml = new ForeignMigratorCore.XmlDomAssistant(dbMapFile, true);
                DbLogger.Debug("DbMap", xml.GetOuterXml());
                System.Collections.Hashtable dbMap = new System.Collections.Hashtable();
                System.Xml.XmlNodeList nodes = xml.SelectNodes("Databases/Database");
                if (nodes != null)
                {
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        System.Xml.XmlNode node = nodes[i];
                        string name = node.Attributes["Name"].Value;
                        string domain = node.Attributes["Domain"].Value;
                        bool selected = false;
                        // A null filter selects everything, while a non-null empty list selects
                        // nothing, giving an empty map.
                        if (selectedDomains == null)
                        {
                            selected = true;
                        }
                        else
                        {
                            // Domains are compared case-insensitively and the loop stops at the
                            // first match, so a filter {"Sales"} accepts Domain="sales".
                            for (int j = 0; j < selectedDomains.Count && !selected; j++)
                            {
                                selected = string.Compare((string)selectedDomains[j], domain, true) == 0;
                            }
                        }
                        if (selected)
                        {
                            // Lowercasing the key makes "Orders" and "orders" the same key, so the
                            // second Hashtable.Add throws and aborts the whole load.
                            dbMap.Add(name.ToLower(), domain);
                        }
                    }
                }
                dbParams.SetDbMap(dbMap);
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
            }
        }

        /// <summary>
        /// The dumper is built from dumpDesc before connecting, so its output location is whatever
        /// dumpDesc holds at call time. Failures are logged and registered but not rethrown.
        /// </summary>
        public void BackupDatabase(ForeignMigratorCore.DumpDescription dumpDesc, String DatabaseName)
        {
            try
            {
                checkDatabaseType();
                DbProvider provider = DbProvider.GetDbProviders(this.DataBaseType);
                CDumper dumper = new CDumper(dumpDesc);
                provider.Connect(ConnectionParams);
                try
                {
                    provider.BackupDatabase(dumper, DatabaseName);
                }
                finally
                {
                    provider.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
                DbLogger.RegisterError(ex);
            }
        }

        public void BackupDatabases(ForeignMigratorCore.DumpDescription dumpDesc, String Databases)
        {
            try
            {
                if (Databases == null)
                {
                    Databases = string.Empty;
                }
                // A null or empty list becomes {""}, so BackupDatabase runs once with an empty
                // name. "a;;b" likewise gives three entries, one of them empty, because empty
                // entries are not filtered.
                string[] names = Databases.Split(new char[] { ';' });
                foreach (string name in names)
                {
                    try
                    {
                        // Each name is backed up in its own try, so a failure on one name still
                        // lets the rest be attempted.
                        BackupDatabase(dumpDesc, name);
                    }
                    catch (System.Exception ex)
                    {
                        DbLogger.Error(string.Format("Error while backup database '{0}'", name), ex.Message);
                        DbLogger.HandleException(ex, false, true);
                        DbLogger.RegisterError(ex);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
                DbLogger.RegisterError(ex);
            }
        }

        /// <summary>
        /// Validates every argument and throws before touching the file system. It then points
        /// dumpDesc at a fresh BackupN folder under StartFolderInDump, backs the listed databases
        /// up there and writes dbmap.xml beside them. None of these steps catches exceptions; the
        /// finally only restores the caller's directory.
        /// </summary>
        public void BackupDatabasesToUniqueDumpFolder(ForeignMigratorCore.DumpDescription dumpDesc, String StartFolderInDump, String Databases, System.Collections.Hashtable dbmap)
        {
            if (dumpDesc == null)
            {
                throw new System.ArgumentNullException("dumpDesc");
            }
            if (dumpDesc.m_RemoteNativeDumpDirectory == null)
            {
                throw new System.ArgumentNullException("dumpDesc.m_RemoteNativeDumpDirectory");
            }
            if (!System.IO.Directory.Exists(dumpDesc.m_RemoteNativeDumpDirectory))
            {
                throw new System.IO.DirectoryNotFoundException(dumpDesc.m_RemoteNativeDumpDirectory);
            }
            if (StartFolderInDump == null)
            {
                throw new System.ArgumentNullException("StartFolderInDump");
            }
            if (StartFolderInDump == string.Empty)
            {
                throw new System.ArgumentException("StartFolderInDump");
            }
            if (dbmap == null)
            {
                throw new System.ArgumentNullException("dbmap");
            }
            string originalDirectory = dumpDesc.m_RemoteNativeDumpDirectory;
            try
            {
                // The dump root is rewritten on dumpDesc itself because BackupDatabase builds its
                // CDumper from dumpDesc and writes wherever it currently points.
                dumpDesc.m_RemoteNativeDumpDirectory = System.IO.Path.Combine(dumpDesc.m_RemoteNativeDumpDirectory, StartFolderInDump);
                ixvarel.FileUtils.CreateDirectory(dumpDesc.m_RemoteNativeDumpDirectory);
                int index = 1;
                string backupFolder;
                // Numbering starts at 1 and takes the first unused name. With Backup1 and Backup2
                // already present, the loop checks both and settles on Backup3.
                do
                {
                    backupFolder = System.IO.Path.Combine(dumpDesc.m_RemoteNativeDumpDirectory, "Backup" + index.ToString());
                    index++;
                } while (System.IO.Directory.Exists(backupFolder));
                dumpDesc.m_RemoteNativeDumpDirectory = backupFolder;
                ixvarel.FileUtils.CreateDirectory(dumpDesc.m_RemoteNativeDumpDirectory);
                // BackupDatabases logs its own failures, so dbmap.xml is written even when some or
                // all backups failed.
                BackupDatabases(dumpDesc, Databases);
                // Uses the same Databases/Database layout with Name and Domain attributes that
                // LoadDbMap reads. The whole dbmap is written as given, regardless of which names
                // were in Databases.
                string mapFile = System.IO.Path.Combine(dumpDesc.m_RemoteNativeDumpDirectory, "dbmap.xml");
                System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(mapFile, System.Text.Encoding.UTF8);
                try
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Databases");
                    foreach (string name in dbmap.Keys)
                    {
                        writer.WriteStartElement("Database");
                        writer.WriteAttributeString("Name", name);
                        writer.WriteAttributeString("Domain", (string)dbmap[name]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                finally
                {
                    // Runs even if writing throws, so the file handle is released.
                    writer.Flush();
                    writer.Close();
                }
            }
            finally
            {
                // Restores the caller's root directory on both success and exception, so dumpDesc
                // leaves this method as it came in.
                dumpDesc.m_RemoteNativeDumpDirectory = originalDirectory;
            }
        }

        /// <summary>
        /// Pairs BeginRestoreDatabase with EndRestoreDatabase in a finally, so the dumper is always
        /// closed out. The inner overload logs its own errors, so this catch mainly sees failures
        /// from the dumper itself.
        /// </summary>
        public void RestoreDatabase(ForeignMigratorCore.DumpDescription dumpDesc, String Databasename, DbUsers ZalnotorDbUsers)
        {
            try
            {
                CDumper dumper = new CDumper(dumpDesc);
                dumper.BeginRestoreDatabase(Databasename);
                try
                {
                    RestoreDatabase(dumper, ZalnotorDbUsers);
                }
                finally
                {
                    dumper.EndRestoreDatabase();
                }
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
                DbLogger.RegisterError(ex);
            }
        }

        /// <summary>
        /// Here Connect sits inside the try, so Disconnect runs even when Connect throws. Errors,
        /// including an unset type, are logged and registered but not rethrown.
        /// </summary>
        public void RestoreDatabase(CDumper Dumper, DbUsers users)
        {
            try
            {
                checkDatabaseType();
                DbProvider provider = DbProvider.GetDbProviders(this.DataBaseType);
                try
                {
                    provider.Connect(ConnectionParams);
                    provider.RestoreDatabase(Dumper, users);
                }
                finally
                {
                    provider.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                DbLogger.HandleException(ex, false, true);
                DbLogger.RegisterError(ex);
            }
        }

        /// <summary>
        /// Records the target server's version in dbParams.RestoreDbVersion, which
        /// CheckBackupConnection later compares against. Run this first if that version check is
        /// wanted.
        /// </summary>
        public void CheckRestoreConnection(ForeignMigratorCore.DatabaseMigratorParameters dbParams)
        {
            try
            {
                DbLogger.Debug("CheckRestoreConnection start");
                ResetDatabaseInfo();
                // If the type name cannot be parsed, LoadParemeters only logs it, the type stays
                // None after the reset, and checkDatabaseType on the next line throws.
                LoadParemeters(dbParams);
                checkDatabaseType();
                DbProvider provider = DbProvider.GetDbProviders(this.DataBaseType);
                provider.Connect(ConnectionParams);
                try
                {
                    if (!provider.Connected)
                    {
                        throw new DbProviderConnectException(Translator.GetString("ERR_DB_NOT_CONNECTED"));
                    }
                    dbParams.RestoreDbVersion = provider.Version;
                    DbLogger.Debug(string.Format("CheckRestoreConnection RestoreDbVersion='{0}' on '{1}'", dbParams.RestoreDbVersion, provider.DisplayName));
                    provider.CheckAdditionalInfo();
                }
                finally
                {
                    provider.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                ForeignMigratorCore.Msc.HandleException(ex, false, true);
                // Exceptions are mapped three ways. An additional-info exception is rewrapped with
                // the display name, and a MigratorException is rethrown as is. Anything else is
                // wrapped in a MigratorException saying the connection failed.
                if (ex is DbProviderDatabaseAdditionalInfoRequiredException)
                {
                    throw new DbProviderDatabaseAdditionalInfoRequiredException(Translator.Format("ERR_ADDINFO_FOR_RESTORE", new object[] { DisplayName, ex.Message }), ex);
                }
                if (ex is ForeignMigratorCore.MigratorException)
                {
                    throw ex;
                }
                throw new ForeignMigratorCore.MigratorException(Translator.Format("ERR_CANNOT_CONNECT_TO_DB_ON_ZALNOTOR", new object[] { DisplayName }), ex);
            }
        }

        public void CheckBackupConnection(ForeignMigratorCore.DatabaseMigratorParameters dbParams)
        {
            try
            {
                DbLogger.Debug("CheckBackupConnection start");
                ResetDatabaseInfo();
                LoadParemeters(dbParams);
                checkDatabaseType();
                DbProvider provider = DbProvider.GetDbProviders(this.DataBaseType);
                provider.Connect(ConnectionParams);
                try
                {
                    if (!provider.Connected)
                    {
                        throw new DbProviderConnectException(Translator.GetString("ERR_DB_NOT_CONNECTED"));
                    }
                    dbParams.BackupDbVersion = provider.Version;
                    DbLogger.Debug(string.Format("CheckBackupConnection RestoreDbVersion='{0}', BackupDbVersion='{1}' on '{2}'", dbParams.RestoreDbVersion, dbParams.BackupDbVersion, provider.DisplayName));
                    // The version check is skipped while RestoreDbVersion is null, for example
                    // when CheckRestoreConnection has not run yet.
                    if (dbParams.RestoreDbVersion != null && !provider.CanRestoreToVersion(dbParams.RestoreDbVersion))
                    {
                        throw new ForeignMigratorCore.MigratorException(Translator.Format("ERR_DB_VERSION", new object[] { provider.DisplayName, dbParams.BackupDbVersion, dbParams.RestoreDbVersion }));
                    }
                    provider.CheckAdditionalInfo();
                }
                finally
                {
                    provider.Disconnect();
                }
            }
            catch (System.Exception ex)
            {
                ForeignMigratorCore.Msc.HandleException(ex, false, true);
                // Same three-way mapping as CheckRestoreConnection, but with backup-specific
                // message keys.
                if (ex is DbProviderDatabaseAdditionalInfoRequiredException)
                {
                    throw new DbProviderDatabaseAdditionalInfoRequiredException(Translator.Format("ERR_ADDINFO_FOR_BACKUP", new object[] { DisplayName, ex.Message }), ex);
                }
                if (ex is ForeignMigratorCore.MigratorException)
                {
                    throw ex;
                }
                throw new ForeignMigratorCore.MigratorException(Translator.Format("ERR_CANNOT_CONNECT_TO_DB", new object[] { DisplayName }), ex);
            }
        }
    }

    /// <summary>
    /// None is zero, so a fresh or reset DbMigrMng reports None, and DataBaseType names are parsed
    /// case-insensitively against these members.
    /// </summary>
    public enum DataBaseType
    {
        None		= 0,
		MsSQL		= 1,
		MySQL		= 2,
		ODBC		= 3 
    };

	public delegate void GetConnectionParameters(ForeignMigratorCore.DatabaseMigratorParameters dbParams, string DatabaseType, DbConnectionParams Params);
}
