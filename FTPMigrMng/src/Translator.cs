using System;
using System.IO;

namespace FTPMigrMng
{
	/// <summary>
	/// Keys for localized status messages. Each constant's value is its own name and must match the
	/// key in the locale messages character for character.
	/// </summary>
	public class Translator
	{
		#region "Locale messages"
		/// <summary>
		/// Error while loading DomainList
		/// </summary>
		public const string ERR_DOMAINLIST = "ERR_DOMAINLIST";
		/// <summary>
		/// Start Domain list export
		/// </summary>
		public const string START_DOMAINLIST_BACKUP = "START_DOMAINLIST_BACKUP";
		/// <summary>
		/// End Domain list export
		/// </summary>
		public const string END_DOMAINLIST_BACKUP = "END_DOMAINLIST_BACKUP";

		/// <summary>
		/// Start domain backup
		/// </summary>
		public const string START_DOMAIN_BACKUP = "START_DOMAIN_BACKUP";

		/// <summary>
		/// End domain backup
		/// </summary>
		public const string END_DOMAIN_BACKUP = "END_DOMAIN_BACKUP";

		/// <summary>
		/// Error backup domain
		/// </summary>
		public const string ERR_DOMAIN_BACKUP = "ERR_DOMAIN_BACKUP";

		/// <summary>
		/// Domain user backup has errors
		/// </summary>
		public const string ERR_DOMAIN_USER_BACKUP_HAS_ERRORS = "ERR_DOMAIN_USER_BACKUP_HAS_ERRORS";
		
		/// <summary>
		/// Domain backup has errors
		/// </summary>
		public const string ERR_DOMAIN_BACKUP_HAS_ERRORS = "ERR_DOMAIN_BACKUP_HAS_ERRORS";

		/// <summary>
		/// Finish work
		/// </summary>
		public const string FINISH_WORK = "FINISH_WORK";

		/// <summary>
		/// Process domain
		/// </summary>
		public const string PROCESS_DOMAIN = "PROCESS_DOMAIN";

		/// <summary>
		/// Migration for domain failed
		/// </summary>
		public const string MIGRATION_DOMAIN_FAILED = "MIGRATION_DOMAIN_FAILED";
		
		/// <summary>
		/// Domain settings
		/// </summary>
		public const string DOMAIN_SETTINGS = "DOMAIN_SETTINGS";
		
		/// <summary>
		/// Anonymous is skipped
		/// </summary>
		public const string WRN_ANONYMOUS_SKIPPED = "WRN_ANONYMOUS_SKIPPED";

		/// <summary>
		/// Anonymous created on target
		/// </summary>
		public const string ANONYMOUS_CREATED = "ANONYMOUS_CREATED";

		/// <summary>
		/// USEREXIST_IN_OTHERDOMAIN
		/// </summary>
		public const string USEREXIST_IN_OTHERDOMAIN = "USEREXIST_IN_OTHERDOMAIN";

		/// <summary>
		/// UNKNOWN_PASSWORD
		/// </summary>
		public const string UNKNOWN_PASSWORD = "UNKNOWN_PASSWORD";

		/// <summary>
		/// FTP_USER_CREATED
		/// </summary>
		public const string FTP_USER_CREATED = "FTP_USER_CREATED";

		/// <summary>
		/// ANONYNOUS_TO_DOMAINUSER
		/// </summary>
		public const string ANONYNOUS_TO_DOMAINUSER = "ANONYNOUS_TO_DOMAINUSER";

		/// <summary>
		/// ANONYNOUS_FOR_DOMAIN
		/// </summary>
		public const string ANONYNOUS_FOR_DOMAIN = "ANONYNOUS_FOR_DOMAIN";

		/// <summary>
		/// Content migration has errors
		/// </summary>
		public const string MIGRATION_CONTENT_ERROR = "MIGRATION_CONTENT_ERROR";

		/// <summary>
		/// File skipped
		/// </summary>
		public const string MIGRATION_FILE_SKIPPED = "MIGRATION_FILE_SKIPPED";

		/// <summary>
		/// File renamed
		/// </summary>
		public const string MIGRATION_FILE_RENAMED = "MIGRATION_FILE_RENAMED";

		/// <summary>
		/// Folder renamed
		/// </summary>
		public const string MIGRATION_FOLDER_RENAMED = "MIGRATION_FOLDER_RENAMED";

		/// <summary>
		/// UserName too long
		/// </summary>
		public const string FTP_USER_NAME_TOO_LONG = "FTP_USER_NAME_TOO_LONG";
		#endregion

		
		private const string _moduleName = "FtpMigrator";
		private static ForeignMigratorCore.NewTranslator m_translator;
		/// <summary>
		/// Runs once, on first use of the class. If loading throws, the type cannot be initialized,
		/// and every later call to GetString or Format throws TypeInitializationException.
		/// </summary>
		static Translator()
		{
			string moduleName = _moduleName; 
			string moduleMessagesPath = FtpMigratorConfig.FtpMigratorLocaleDirectory;
			
			m_translator = new ForeignMigratorCore.NewTranslator(moduleMessagesPath,moduleName);
		}

		/// <summary>
		/// Any lookup failure returns the key itself, so a missing entry shows the raw key instead
		/// of failing.
		/// </summary>
		public static string GetString(string key)
		{
			string rc = key;
			try
			{
				rc = m_translator.GetString(key);
			}
			catch {}
			return rc;
		}

		/// <summary>
		/// Unlike GetString, there is no fallback here: any exception from the translator reaches
		/// the caller.
		/// </summary>
		public static string Format(string key, params Object[] objects)
		{
			return m_translator.Format(key,objects);
		}
	}
}
