/*
 * Wraps one platform agent of an existing migration session for the length of a single web
 * request. The constructor opens the session's agent for the platform and loads that platform's
 * dump description from the session folder. Each operation then runs in the same order: initAgent
 * initializes the agent with the description's migration parameters, the agent is called, and
 * finitAgent writes the description back to disk. The platform checks compare the description's
 * source platform identifier against fixed identifier strings, and they gate the database-specific
 * and mail-specific steps.
 */
using System;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Web;
using ForeignMigratorCore;
using WinAgentWebIntf;
using ForeignMigratorCore.Logger;
using DbMigrMng;


namespace WinAgentWebSrv
{
	/// <summary>
	/// Summary description for AgentInfo.
	/// </summary>
	public class AgentInfo
	{
		private string m_sessionId;
		private string m_platformId;
		/// <summary>
		/// Agent chosen by SelectAgent from the session's WinAgentImpl for this platform, reused by
		/// every operation of this instance.
		/// </summary>
		private ForeignMigratorCore.IAgent m_agent;

		/// <summary>
		/// Loaded in the constructor from the platform's .dump file, or newly built when none
		/// exists; operations hand it to the agent and finitAgent persists it.
		/// </summary>
		public DumpDescription DumpDesc;

		public AgentInfo(string SessionId, string PlatformId)
		{
			Logger.Debug("create AgentInfo", WindowsIdentity.GetCurrent().Name);
			this.m_sessionId = SessionId;
			this.m_platformId = PlatformId;
			try
			{
				Logger.Debug(string.Format("Open agent. SessionId={0},Platform={1}", SessionId, PlatformId));
				// OpenExistSession throws ApplicationException when the session folder is missing,
				// so construction fails before any description is read.
				m_agent = Session.OpenExistSession(m_sessionId).SelectAgent(m_platformId);
				Logger.Debug(string.Format("Agent for platform {1} was succesefull opened in sessionId {0}", SessionId, PlatformId));
			}
			finally
			{
				syncLog();
			}
			// Reached only after the agent opened successfully; the description is read fresh from
			// disk for every AgentInfo.
			DumpDesc = Session.GetDumpDescription(m_sessionId, m_platformId);
		}

		private void initAgent()
		{
			Logger.Debug("initAgent", SessionId);
			bool res = false;
			try
			{
				res = m_agent.Initialize(DumpDesc.m_MigrationParameters);
			}
			finally
			{
				syncLog();
			}
			// Initialize reports failure through its return value, which is turned into an
			// exception here so the caller never proceeds with an uninitialized agent.
			if (!res)
			{
				throw new ApplicationException("Cannot initialize agent!");
			}
		}
		private void finitAgent()
		{
			Logger.Debug("finitAgent", SessionId);
			// Saving here lets the next AgentInfo built for this session and platform see changes
			// made by the agent or by ConnectToDatabase.
			Session.SaveDumpDescription(DumpDesc, SessionId, PlatformId);
		}


		private void syncLog()
		{
		}

		private bool checkDatabaseMigratorPlatform(bool RaiseError)
		{
			// With RaiseError false this is a test, and with true a precondition. The identifier
			// matches the one DatabaseAgentId returns.
			if (DumpDesc.m_SourcePlatformID != "{945DB96E-1E5D-4495-B717-23225A31483F}")
			{
				if (RaiseError) throw new Exception("Invalid platform identifier. Wait for database migrator");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same pattern as the database check, against the mail platform identifier.
		/// </summary>
		private bool checkMailMigratorPlatform(bool RaiseError)
		{
			if (DumpDesc.m_SourcePlatformID != "{10FB3A3D-BBCC-4270-9B67-28024D279180}")
			{
				if (RaiseError) throw new Exception("Invalid platform identifier. Wait for mail migrator");
				return false;
			}
			return true;
		}
		#region SessionId
		public string SessionId
		{
			get
			{
				return m_sessionId;
			}
		}
		#endregion
		#region PlatformId
		public string PlatformId
		{
			get
			{
				return m_platformId;
			}
		}
		#endregion

		#region AgentVersion
		/// <summary>
		/// Version of selected agent.
		/// </summary>
		public Version AgentVersion
		{
			get
			{
				return m_agent.AgentVersion;
			}
		}
		#endregion
		#region GetQuickInfoXml
		public string GetQuickInfoXml()
		{
			Logger.Debug("GetQuickInfoXml", SessionId);
			Logger.Debug("WindowsIdentity", WindowsIdentity.GetCurrent().Name);
			string res = string.Empty;
			initAgent();
			try
			{
				res = m_agent.GetQuickInfoXml();
			}
			finally
			{
				syncLog();
			}
			finitAgent();
			Logger.Debug("GetQuickInfoXml result", res);
			return res;
		}
		#endregion

		#region PrepareDump
		public void PrepareDump(string SelectedAccounts)
		{
			initAgent();
			try
			{
				// For the mail platform, the selection is also stored as the selected domains in
				// the mail parameters before the agent sees the description; other platforms skip
				// this.
				if (checkMailMigratorPlatform(false))
				{
					ForeignMigratorCore.MailMigratorParameters.GetMailMigratorParameters(DumpDesc).SelectedDomains = SelectedAccounts;
				}
				// The description returned by the agent replaces DumpDesc, and finitAgent then
				// saves that returned object.
				DumpDesc = m_agent.PrepareDump(DumpDesc, SelectedAccounts);
			}
			finally
			{
				syncLog();
			}
			finitAgent();
		}
		#endregion

		#region SetDBConnectionString
		/// <summary>
		/// Method of database agent.
		/// </summary>
		/// <param name="Output">additional info required by the database agent</param>
		/// <param name="DbType">database type</param>
		/// <param name="address">database server address</param>
		/// <param name="login">database login</param>
		/// <param name="password">database login password</param>
		/// <param name="backuplogin">backup login</param>
		/// <param name="backuploginpwd">backup login password</param>
		public int ConnectToDatabase(out string Output, 
			string DbType,string  address, string login, string password, string backuplogin, string backuploginpwd)
		{
			Logger.Debug("AgentInfo::ConnectToDatabase start");
			int ret = 0;
			Output = string.Empty;
			// Throws unless this instance was built for the database platform, so these settings
			// never land in another platform's description.
			checkDatabaseMigratorPlatform(true);
			DatabaseMigratorParameters data= DatabaseMigratorParameters.GetDatabaseMigratorParameters(DumpDesc);
			data.DbType = DbType;
			data.Address = address;
			data.Login = login;
			data.Password = password;
			data.SysAdminLogin = backuplogin;
			data.SysAdminPassword = backuploginpwd;
			data.PrepareForBackup(DumpDesc);
			// The flag is set only around the probe below and cleared in finally before finitAgent
			// saves the description.
			data.CheckDatabaseConnection = true;
			initAgent();
			try 
			{
				// Used purely as a connection probe: the XML is discarded and only the exception
				// outcome matters.
				m_agent.GetQuickInfoXml();
			}
			catch(DbProviderDatabaseAdditionalInfoRequiredException ex)
			{
				Logger.IgnoreError(ex);
				Logger.Debug("Remote requies addional info.");
				//Additional info is requirued to be typed into database agent
				Output+=ex.Message;
				// Bit 0 of the result signals that the database agent needs more input, and Output
				// carries the message. A successful probe leaves ret at 0 and Output empty.
				ret|=1;
			}
			catch(Exception ex)
			{
				// Any other failure is handled, then rethrown after the finally block has cleared
				// the flag and saved the description.
				Msc.HandleException(ex);
				throw ex;
			}
			finally
			{
				data.CheckDatabaseConnection = false;			
				finitAgent();
			}
			Logger.Debug("AgentInfo::ConnectToDatabase success");
			return ret;
		}
		#endregion

	}

}
