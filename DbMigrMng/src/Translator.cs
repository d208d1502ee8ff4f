/*
 * Looks up localized message text through one shared translator object, which the static
 * constructor builds once from the module name and the locale directory taken from
 * DbMigratorConfig. GetString returns the key itself when the lookup throws, while Format has no
 * such fallback. The constants name message keys that callers pass to either method.
 */
using System;

namespace DbMigrMng
{

	#region public Translator class
	/// <summary>
	/// Provides static methods for localization of C# part of Db Migration Agent.
	/// </summary>
	public class Translator
	{
		/// <summary>
		/// Gets localized message
		/// </summary>
		/// <param name="key">Message key</param>
		/// <returns>Localized message</returns>
		public static string GetString(string key)
		{
			// Starting with the key means a failed lookup returns the key text; for example,
			// GetString("ERR_DB_NOT_CONNECTED") yields "ERR_DB_NOT_CONNECTED" if the lookup
			// throws.
			string res_string = key;
			try
			{
				// Any exception from this call is swallowed by the empty catch below, so
				// res_string keeps the key.
				res_string = m_translator.GetString(key);
			}
			catch(Exception) {}
			return res_string;
		}

		/// <summary>
		/// Formats localized messages.
		/// </summary>
		/// <param name="key">Parameterized message key</param>
		/// <param name="objects">Parameters for formatting</param>
		/// <returns>Formatted localized message</returns>
		public static string Format(string key, params object[] objects)
		{
			// There is no try/catch here, so exceptions from the underlying formatter reach the
			// caller.
			return m_translator.Format(key, objects);
		}

		const string _moduleName = "DbMigrator";
		private static ForeignMigratorCore.NewTranslator m_translator;

		static Translator()
		{
			// This is MigratorConfig.LocaleDirectory, or a "locale" folder beside the calling
			// assembly when that setting is null.
			string localeDirectory = DbMigratorConfig.DbMigratorLocaleDirectory;
			m_translator = new ForeignMigratorCore.NewTranslator(localeDirectory, _moduleName);		
		}

		/// <summary>
		/// Each constant's value equals its own name, so it can be passed directly as the key to
		/// GetString or Format.
		/// </summary>
		public const string ERR_DB_NOT_CONNECTED			= "ERR_DB_NOT_CONNECTED";
		public const string ERR_NO_RESTORE_ENGINE			= "ERR_NO_RESTORE_ENGINE";
		public const string ERR_CANNOT_CONNECT_TO_DB		= "ERR_CANNOT_CONNECT_TO_DB";
		public const string PROCESS_DBDOMAIN_IN_ZALNOTOR		= "PROCESS_DBDOMAIN_IN_ZALNOTOR";
		public const string CONNECTING_TO_DBSERVER			= "CONNECTING_TO_DBSERVER";
		public const string CONNECTED_TO_DBSERVER			= "CONNECTED_TO_DBSERVER";
		public const string START_DB_BACKUP					= "START_DB_BACKUP";
		public const string START_DB_RESTORE				= "START_DB_RESTORE";
		public const string DB_BACKUP_SUCCESSFULL			= "DB_BACKUP_SUCCESSFULL";
		public const string DB_RESTORE_SUCCESSFULL			= "DB_RESTORE_SUCCESSFULL";
		public const string ERR_DB_BACKUP					= "ERR_DB_BACKUP";
		public const string ERR_DB_RESTORE					= "ERR_DB_RESTORE";
		public const string NEW_DBUSER_CREATED				= "NEW_DBUSER_CREATED";
		public const string ROLLBACK_DOMAIN_DATABASE		= "ROLLBACK_DOMAIN_DATABASE";
		public const string BACKUP_EXISTING_DATABASE		= "BACKUP_EXISTING_DATABASE";
		public const string ERR_DB_VERSION					= "ERR_DB_VERSION";
		public const string ERR_CANNOT_CONNECT_TO_DB_ON_ZALNOTOR	= "ERR_CANNOT_CONNECT_TO_DB_ON_ZALNOTOR";
		public const string ERR_ADDINFO_FOR_RESTORE				= "ERR_ADDINFO_FOR_RESTORE";
		public const string ERR_ADDINFO_FOR_BACKUP				= "ERR_ADDINFO_FOR_BACKUP";
		public const string ERR_FILE_BACKUP						= "ERR_FILE_BACKUP";
		public const string ERR_FILE_RESTORE					= "ERR_FILE_RESTORE";
		public const string WRN_DBNAME_CHANGED					= "WRN_DBNAME_CHANGED";
		public const string WRN_DBUSER_CREATED					= "WRN_DBUSER_CREATED";
		public const string WRN_DBUSER_MAPPED					= "WRN_DBUSER_MAPPED";
		public const string ERR_DB_ALREADY_EXISTS				= "ERR_DB_ALREADY_EXISTS";
	}
	#endregion public Translator class
}
