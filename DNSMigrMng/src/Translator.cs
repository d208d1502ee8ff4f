/*
 * Turns message keys into localized text for the DNS migrator. Each key constant holds its own
 * name as its value. Both static methods pass through to one shared NewTranslator, built from the
 * configured locale directory and the module name below.
 */
using ForeignMigratorCore;
using System.Resources;



namespace DNSMigrMng
{
	/// <summary>
	/// Translator provide internationalization support
	/// </summary>
	public class Translator
	{
        #region	languages keys	

		public const string START_DNSZONELIST_BACKUP = "START_DNSZONELIST_BACKUP";
		public const string END_DNSZONELIST_BACKUP = "END_DNSZONELIST_BACKUP";
		public const string ERR_DNSZONELIST_BACKUP = "ERR_DNSZONELIST_BACKUP";

		public const string START_DNSZONE_BACKUP		= "START_DNSZONE_BACKUP";
		public const string END_DNSZONE_BACKUP			= "END_DNSZONE_BACKUP";
		public const string ERR_DNSZONE_BACKUP          = "ERR_DNSZONE_BACKUP";
		public const string PROCESS_DNS_RECORD          = "PROCESS_DNS_RECORD";
        public const string PROCESS_DOMAIN              = "PROCESS_DOMAIN";
        public const string RECORD_TYPE_NOTSUPPORTED = "RECORD_TYPE_NOTSUPPORTED";
        public const string MIGRATION_DOMAIN_FAILED = "MIGRATION_DOMAIN_FAILED";
		public const string DOMAIN_SETTINGS = "DOMAIN_SETTINGS";
		public const string FINISH_WORK = "FINISH_WORK";
		
		public const string START_DNSZONE_RESTORE		= "START_DNSZONE_RESTORE";
		public const string END_DNSZONE_RESTORE			= "END_DNSZONE_RESTORE";
		public const string ERR_DNSZONE_RESTORE         = "ERR_DNSZONE_RESTORE";
		public const string DNSRECORD_RESTORE_FAILED = "DNSRECORD_RESTORE_FAILED";
		public const string DNSSERVER_BACKUP = "DNSSERVER_BACKUP";
		
		public const string ERR_DNSSERVERBACKUP = "ERR_DNSSERVERBACKUP";
		public const string ERR_DNSCHECKRESTORE = "ERR_DNSCHECKRESTORE";

        #endregion
        private const string _moduleName = "DnsMigrator";
		/// <summary>
		/// This is built once, when the class is first used. If the constructor throws, the type
		/// initializer fails and every later use of Translator throws TypeInitializationException.
		/// </summary>
		private static NewTranslator m_translator = new NewTranslator(DnsMigratorConfig.DnsMigratorLocaleDirectory, _moduleName);
		/// <summary>
		/// Return translated string by key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public static string GetString(string key)
		{
			// Starts as the key, so a failed lookup returns the key itself. For example,
			// GetString(FINISH_WORK) yields "FINISH_WORK" if the translator throws.
			string _result = key;
			try 
			{
				_result = m_translator.GetString(key);
			}
			catch
			{
			}
			return _result;
		}
		/// <summary>
		/// Return formatted tranalted string
		/// </summary>
		/// <param name="key"></param>
		/// <param name="objects"></param>
		/// <returns></returns>
		public static string Format(string key, params object[] objects)
		{
			// Unlike GetString, this has no fallback, so any exception from the translator reaches
			// the caller.
			return m_translator.Format(key, objects);
		}
	}
}
