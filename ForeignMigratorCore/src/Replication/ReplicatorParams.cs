/*
 * Serializable bundle of public fields holding source host, database, credential and backup file
 * settings for replication, with a hashtable for custom extras.
 */
using System;
using System.Collections;

namespace ForeignMigratorCore.Replication
{
    [Serializable]
    public struct ReplicatorParams
    {
        public string sourceHost;
        public string sourceHostAdminLogin;
        public string sourceHostAdminPassword;
        public string dataBaseName;
        public string dataBaseNameForRestore;
        public string dataBaseType;
        public string dbHostName;
        public string dbConnectionPort;
        public string dbUserLogin;
        public string dbUserPassword;
        public string dbServerHostAdminLogin;
        public string dbServerHostAdminPassword;
        public string backupFileName;
        /// <summary>
        /// Hashtable is a reference type, so every copy of this struct points at the same table.
        /// </summary>
        public Hashtable customParameters;
    }
}
