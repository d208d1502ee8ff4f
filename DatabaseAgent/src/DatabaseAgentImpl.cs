using System;
using System.Collections;
using System.IO;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace DatabaseAgent
{
	/// <summary>
	/// The database agent: checks the connection to the database server given by the
	/// DatabaseMigratorParameters, lists its databases and backs the selected ones up through
	/// DbMigrMng. Status goes Idle, then Busy, then Ready.
	/// </summary>
	public class DatabaseAgentImpl : IAgent
	{
		public const string DatabaseAgentId = "{945DB96E-1E5D-4495-B717-23225A31483F}";

		AgentStatus m_status;
		MigrationParameters m_migrParams;

		public DumpDescription InitializeDump(DumpDescription dumpDesc)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");

			dumpDesc.m_FormatID = DatabaseAgentId;
			dumpDesc.m_FormatVersion = new Version(1, 0);
			dumpDesc.m_LocalNativeDumpFileName = Path.Combine(DbMigrMng.CDumper.DatabaseMigratorFolder, DbMigrMng.CDumper.DumperFileName);

			Logger.Debug(String.Format("DatabaseAgentImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})",
				dumpDesc.m_FormatID, dumpDesc.m_FormatVersion));
			return dumpDesc;
		}

		public Version AgentVersion { get { return GetType().Assembly.GetName().Version; } }

		/// <summary>
		/// Backs up the databases of the selection (names separated by ';') into the dump folder.
		/// A database that fails makes the call fail once the others are done.
		/// </summary>
		public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");

			Logger.Debug(String.Format("DatabaseAgentImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));
			m_status = AgentStatus.Busy;
			Directory.CreateDirectory(dumpDesc.m_RemoteNativeDumpDirectory);

			DbMigrMng.DbMigrMng mng = new DbMigrMng.DbMigrMng();
			mng.LoadParemeters(m_migrParams.m_DatabaseMigratorParameters);
			ArrayList errors = new ArrayList();
			ixvarel.Logger.ErrorEventHandler onError = delegate(object userData, ixvarel.Logger.ErrorEventArgs args) { errors.Add(args.Error); };
			Logger.Error_Registered += onError;
			try
			{
				mng.BackupDatabases(dumpDesc, selectedAccounts);
			}
			finally
			{
				Logger.Error_Registered -= onError;
			}
			if (errors.Count > 0)
			{
				// Only the text crosses to the web service: the server's own exception types are
				// not loaded there.
				Exception error = (Exception)errors[0];
				throw new MigratorException(error.InnerException == null ? error.Message : error.Message + " " + error.InnerException.Message);
			}

			m_status = AgentStatus.Ready;
			Logger.Debug("DatabaseAgentImpl::PrepareDump finished");
			return dumpDesc;
		}

		public string PlatformID { get { return DatabaseAgentId; } }

		public bool Initialize(MigrationParameters param)
		{
			if (param == null)
				throw new ArgumentNullException("param");

			Logger.Debug("DatabaseAgentImpl::Initialize");
			m_migrParams = param;
			m_status = AgentStatus.Idle;
			return true;
		}

		public AgentStatus Status { get { return m_status; } }

		/// <summary>
		/// Checks the connection (throwing DbMigrMng's MigratorException or
		/// DbProviderDatabaseAdditionalInfoRequiredException) and lists the server's databases as
		/// &lt;Databases&gt;&lt;Database Name="..."/&gt;...&lt;/Databases&gt;; only checks it while
		/// the parameters ask for a connection check.
		/// </summary>
		public string GetQuickInfoXml()
		{
			Logger.Debug("DatabaseAgentImpl::GetQuickInfoXml");
			DatabaseMigratorParameters dbParams = m_migrParams.m_DatabaseMigratorParameters;
			DbMigrMng.DbMigrMng mng = new DbMigrMng.DbMigrMng();
			mng.CheckBackupConnection(dbParams);
			if (dbParams.CheckDatabaseConnection)
				return string.Empty;
			return DbMigrMng.DbMigrMng.DatabasesToXml(mng.GetDatabases());
		}

		public string GetIPAddressesXml(string selectedAccounts)
		{
			return string.Empty;
		}
	}
}
