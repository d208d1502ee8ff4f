/*
 * Implements the web service operations by turning each call into static Session calls or a
 * short-lived AgentInfo, then copying the identifiers into the result object. New sessions are
 * identified by freshly generated GUID strings. Host information is parsed from the XML that the
 * session's WinAgentImpl returns. Every agent operation builds a new AgentInfo, so dump
 * descriptions are reloaded from disk on each request instead of being kept in this object. The
 * class also holds at most one PMMWebServer reference, set by StartWebServer and cleared by
 * StopWebServer, and it adds a trace file log writer when constructed.
 */
using System;
using System.Security.Principal;
using System.Collections;
using System.IO;
using System.Xml;
using WinAgentWebIntf;
using ForeignMigratorCore;
using WinAgent;
using ForeignMigratorCore.Logger;
using ixvarel.Logger;
using Logger = ForeignMigratorCore.Logger.Logger;


namespace WinAgentWebSrv
{
	/// <summary>
	/// Implementation of WebMethod interface.
	/// </summary>
	public class AgentWebServiceImpl : AgentWebService
	{
		/// <summary>
		/// Create new instance of AgentWebServiceImpl.
		/// </summary>
		public AgentWebServiceImpl()
		{
			// Log writer setup errors go to Msc.HandleException instead of propagating directly
			// from the constructor.
			try
			{
				// The log file sits in the application's base directory.
				string logFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PMMWebService.log");
				AbstractLogWriter writer = new TraceFileLogWriter("PMMWebServiceLog", logFileName);
				Logger.AddLogWriter(writer);
			}
			catch( Exception ex )
			{
				Msc.HandleException(ex);
			}
		}


		#region OpenMigrationSession
		/// <summary>
		/// OpenMigrationSession
		/// </summary>
		/// <param name="Description"></param>
		/// <returns></returns>
		public override OpenMigrationSessionResult OpenMigrationSession(string Description)
		{
			OpenMigrationSessionResult res = new OpenMigrationSessionResult();
			// Keeps generating ids until one names no existing session folder, so a new session
			// does not reuse a folder that is already present.
			do
			{
				res.SessionId = Guid.NewGuid().ToString();
			}
			while(Session.IsSessionExists(res.SessionId));
			// Creates the folder, sid record, application domain and agent for the new id, and the
			// returned agent supplies the host info.
			WinAgentImpl winAgent = Session.OpenSession(res.SessionId, Description);
			res.HostInfo = doGetHostInfo(winAgent);
			return res;
		}
		#endregion

		#region CloseMigrationSession
		/// <summary>
		/// CloseMigrationSession
		/// </summary>
		/// <param name="SessionId"></param>
		/// <returns></returns>
		public override CloseMigrationSessionResult CloseMigrationSession(string SessionId)
		{
			// Domain unload and folder deletion happen in Session; the result only echoes the id
			// back.
			Session.CloseSession(SessionId);
			CloseMigrationSessionResult res = new CloseMigrationSessionResult();
			res.SessionId = SessionId;
			return res;
		}
		#endregion

		#region SessionList
		/// <summary>
		/// Session list
		/// </summary>
		/// <returns></returns>
		public override SessionListResult SessionList()
		{
			SessionListResult res = new SessionListResult();
			res.Sessions = Session.SessionList;
			return res;
		}
		#endregion
		#region GetHostInfo
		/// <summary>
		/// Get host info (agent version and platform list)
		/// </summary>
		/// <param name="SessionId">Session Id</param>
		/// <returns></returns>
		public override HostInfoResult GetHostInfo(string SessionId)
		{
			// Throws ApplicationException when the session folder does not exist.
			return doGetHostInfo(Session.OpenExistSession(SessionId));
			
		}

		#endregion

		#region GetQuickInfoXml
		public override QuickInfoXmlResult GetQuickInfoXml(string SessionId, string PlatformId)
		{
			QuickInfoXmlResult res = new QuickInfoXmlResult();
			res.SessionId = SessionId;
			res.PlatformId = PlatformId;				
			// Each request builds its own AgentInfo, which opens the agent and reads the dump
			// description before the call.
			AgentInfo ai = new AgentInfo(SessionId, PlatformId);
			res.QuickInfoXml = ai.GetQuickInfoXml();
			return res;
		}
		#endregion

		#region BackupPlatform
		public override BackupPlatformResult BackupPlatform(string SessionId, string PlatformId, string SelectedAccounts)
		{
			BackupPlatformResult res = new BackupPlatformResult();
			res.SessionId = SessionId;
			res.PlatformId = PlatformId;
			AgentInfo ai = new AgentInfo(SessionId, PlatformId);				
			// A blank or whitespace-only selection becomes null, and null stays null. For example,
			// "  " turns into null while "a" is passed on unchanged.
			if(SelectedAccounts != null && SelectedAccounts.Trim() == string.Empty )
				SelectedAccounts = null;
			ai.PrepareDump(SelectedAccounts);			
			return res;
		}
		#endregion


		#region GetSessionLogFiles
		public override SessionLogFilesResult GetSessionLogFiles(string SessionId)
		{
			SessionLogFilesResult res = new SessionLogFilesResult();
			res.SessionId = SessionId;
			// Only .txt file names from the session folder, without paths.
			res.Files = Session.GetSessionLogFiles(SessionId);
			return res;
		}
		#endregion

		#region GetSessionLogFile
		public override WinAgentWebIntf.BinaryFileInfo GetSessionLogFile(string SessionId, string FileName, int Offset, int Length)
		{
			// Session keeps the file name inside the session folder and caps the chunk size.
			return Session.GetSessionLogFile(SessionId, FileName, Offset, Length);
		}
		#endregion

		#region GetPlatformDumpFiles
		public override PlatformDumpFilesResult GetPlatformDumpFiles(string SessionId, string PlatformId)
		{
			PlatformDumpFilesResult res = new PlatformDumpFilesResult();
			res.SessionId = SessionId;
			res.PlatformId = PlatformId;
			// Paths are returned relative to the platform's remote dump directory; the array is
			// empty when there is none.
			res.Files = Session.GetPlatformDumpFiles(SessionId, PlatformId);
			return res;
		}
		#endregion

		#region GetPlatformDumpFile
		public override WinAgentWebIntf.BinaryFileInfo GetPlatformDumpFile(string SessionId, string PlatformId, string FileName, int Offset, int Length)
		{
			// Session keeps the file name inside the dump directory and caps the chunk size.
			return Session.GetDumpFile(SessionId, PlatformId, FileName, Offset, Length);			
		}
		#endregion


		#region DatabaseAgentID
		/// <summary>
		/// Returns the database agent platform identifier
		/// </summary>
		/// <returns>platform identifier</returns>
		public override DatabaseAgentIdStringResult DatabaseAgentId() 
		{
			DatabaseAgentIdStringResult ret;
			// This is the same identifier that AgentInfo's database platform check accepts, so
			// SetDbConnectionString always targets a platform that ConnectToDatabase allows.
			ret.PlatformId = "{945DB96E-1E5D-4495-B717-23225A31483F}";
			return ret;
		}
		#endregion
		#region SetDBConnectionString
		/// <summary>
		/// Set database connection string
		/// </summary>
		/// <param name="SessionId">identifier of session</param>
		/// <param name="DbType">database type</param>
		/// <param name="DatabaseServerAdress">database server address</param>
		/// <param name="DatabaseLogin">database login</param>
		/// <param name="DatabaseLoginPassword">database login password</param>
		/// <param name="BackupLogin">backup login</param>
		/// <param name="BackupLoginPassword">backup login password</param>
		/// <returns>Response (error code) of function</returns>
		/// * Error codes:
		/// ** 0 - Ok
		/// ** 1 - additional database info is required
		public override SetDbConnectionStringResult SetDbConnectionString(string SessionId, string DbType, string DatabaseServerAdress, string DatabaseLogin, string DatabaseLoginPassword, string BackupLogin, string BackupLoginPassword) 
		{
			SetDbConnectionStringResult ret = new SetDbConnectionStringResult();
			ret.SessionId  = SessionId;
			ret.PlatformId = DatabaseAgentId().PlatformId;

			// Throws if the session does not exist; the platform is fixed, not chosen by the
			// caller.
			AgentInfo ai = new AgentInfo(SessionId, ret.PlatformId);
			string Output;
			// ConnectToDatabase fills Output but its text is not returned here; only the code 0 or
			// 1 reaches the client, and other failures propagate as exceptions.
			ret.ResultCode = ai.ConnectToDatabase(out Output, DbType, DatabaseServerAdress, DatabaseLogin, DatabaseLoginPassword, BackupLogin, BackupLoginPassword); 

			return ret;
		}

		#endregion
		#region HandleException
		/// <summary>
		/// Handle exception.<br></br>
		/// Can throw new internal error (ApplicationException warapping of source)
		/// Or Log exception.
		/// </summary>
		/// <param name="ex">Exception to handle</param>
		/// <param name="throwFurther">Throw new exception or not</param>
		/// <param name="writeLog">Log error or not</param>
		public override void HandleException(Exception ex, bool throwFurther, bool writeLog)
		{
			Msc.HandleException(ex, throwFurther, writeLog);
		}
		#endregion
		#region Debug
		public override void Debug(string Message, string Detail)
		{
			Logger.Debug(Message, Detail);
		}
		#endregion

		#region StartWebServer
		public override void StartWebServer(WinAgentWebIntf.WebServerLauncher launcher, ushort Port)
		{
			// The server receives a null IP address, so it binds to all addresses, and it keeps
			// the launcher so it can restart when its domain unloads.
			m_webServer = new PMMWebServer();
			m_webServer.StartWebServer(null, Port, launcher);
		}
		#endregion

		#region StopWebServer
		public override void StopWebServer()
		{
			// Does nothing when no server is held. The reference is cleared in finally even when
			// stopping throws, so a later call does not try the same server again.
			if (m_webServer != null)
			{
				try
				{
					m_webServer.StopWebServer();
				}
				finally
				{
					m_webServer = null;
				}
			}
		}
		#endregion



		#region m_webServer - Web Server object
		private PMMWebServer m_webServer;
		#endregion


		/// <summary>
		/// Create instance of HostInfoResult.
		/// </summary>
		/// <param name="agent">agent</param>
		/// <returns>HostInfoResult</returns>
		private HostInfoResult doGetHostInfo(WinAgentImpl agent)
		{
			// Version is always set. PlatformInfo stays unset when the XML is null or empty or
			// contains no panel elements.
			HostInfoResult res = new HostInfoResult();
			res.Version = agent.CoreVersion.ToString();
			string xml = agent.GetHostInfo();
			if (xml != null && xml != string.Empty)
			{
				XmlDomAssistant dom = new XmlDomAssistant(xml, false);
				// Each panel element under panel-detection yields one PlatformInfo from its id and
				// name attributes; for example, two panel nodes give a two-entry array in document
				// order.
				XmlNodeList nl = dom.SelectNodes("//panel-detection/panel");
				if (nl != null && nl.Count > 0)
				{
					ArrayList list = new ArrayList();
					for(int i = 0; i < nl.Count; i++)
					{
						PlatformInfo pl = new PlatformInfo();
						// If a panel lacks the id or name attribute, the indexer yields null and
						// reading Value throws.
						pl.PlatformId = nl[i].Attributes["id"].Value;
						pl.PlatformName = nl[i].Attributes["name"].Value;
						list.Add(pl);
					}
					res.PlatformInfo = (PlatformInfo[])list.ToArray(typeof(PlatformInfo));
				}
			}
			return res;
		}

	}
}
