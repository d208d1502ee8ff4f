<%@ WebService Language="C#" Class="MigrationAgent.AgentService" %>
using System.Web.Services;
using WinAgentWebIntf;

namespace MigrationAgent
{
	/// <summary>
	/// The agent's SOAP endpoint: each web method goes to AgentWebService.GetAgentWebService().
	/// </summary>
	public class AgentService : WebService
	{
		[WebMethod] public OpenMigrationSessionResult OpenMigrationSession(string Description) { return AgentWebService.GetAgentWebService().OpenMigrationSession(Description); }
		[WebMethod] public CloseMigrationSessionResult CloseMigrationSession(string SessionId) { return AgentWebService.GetAgentWebService().CloseMigrationSession(SessionId); }
		[WebMethod] public SessionListResult SessionList() { return AgentWebService.GetAgentWebService().SessionList(); }
		[WebMethod] public HostInfoResult GetHostInfo(string SessionId) { return AgentWebService.GetAgentWebService().GetHostInfo(SessionId); }
		[WebMethod] public QuickInfoXmlResult GetQuickInfoXml(string SessionId, string PlatformId) { return AgentWebService.GetAgentWebService().GetQuickInfoXml(SessionId, PlatformId); }
		[WebMethod] public BackupPlatformResult BackupPlatform(string SessionId, string PlatformId, string SelectedAccounts) { return AgentWebService.GetAgentWebService().BackupPlatform(SessionId, PlatformId, SelectedAccounts); }
		[WebMethod] public SessionLogFilesResult GetSessionLogFiles(string SessionId) { return AgentWebService.GetAgentWebService().GetSessionLogFiles(SessionId); }
		[WebMethod] public BinaryFileInfo GetSessionLogFile(string SessionId, string FileName, int Offset, int Length) { return AgentWebService.GetAgentWebService().GetSessionLogFile(SessionId, FileName, Offset, Length); }
		[WebMethod] public PlatformDumpFilesResult GetPlatformDumpFiles(string SessionId, string PlatformId) { return AgentWebService.GetAgentWebService().GetPlatformDumpFiles(SessionId, PlatformId); }
		[WebMethod] public BinaryFileInfo GetPlatformDumpFile(string SessionId, string PlatformId, string FileName, int Offset, int Length) { return AgentWebService.GetAgentWebService().GetPlatformDumpFile(SessionId, PlatformId, FileName, Offset, Length); }
		[WebMethod] public DatabaseAgentIdStringResult DatabaseAgentId() { return AgentWebService.GetAgentWebService().DatabaseAgentId(); }
		[WebMethod] public SetDbConnectionStringResult SetDbConnectionString(string SessionId, string DbType, string DatabaseServerAdress, string DatabaseLogin, string DatabaseLoginPassword, string BackupLogin, string BackupLoginPassword) { return AgentWebService.GetAgentWebService().SetDbConnectionString(SessionId, DbType, DatabaseServerAdress, DatabaseLogin, DatabaseLoginPassword, BackupLogin, BackupLoginPassword); }
	}
}
