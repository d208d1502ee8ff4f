/*
 * Declares the database contract the factory hands out: parameterized query and execute calls,
 * escaping, provider-type checks, and events that carry SQL text.
 */
namespace PsaFactory
{
	public delegate void OnQueryEvent(string sql);

	public interface IPSADatabase : System.IDisposable
	{
		IPSARecordset query(string sql, params object[] parameters);
		void execute(string sql, params object[] parameters);

		string getParam(string paramName);

		string providerName { get; }

		string escapeValue(string value);

		event OnQueryEvent OnQuery;
		event OnQueryEvent OnSqlExec;

		bool isMySqlProvider { get; }
		bool isMsSqlProvider { get; }
		bool isJetProvider { get; }
	}
}
