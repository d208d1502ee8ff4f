using System.Linq;
using System.Collections;

namespace PsaFactory
{
	public static class Utils
	{
		/// <summary>
		/// Substitutes each '?' in sql, in order, with escapeFunc applied to the parameter's string
		/// form.
		/// </summary>
		public static string PrepareSqlStatement(System.Func<string, string> escapeFunc, string sql, params object[] parameters)
		{
			// The counts must match exactly; for example, "a=? and b=?" with one parameter throws
			// FormatException.
			if (sql.Count(s => s == '?') != parameters.Length)
			{
				throw new System.FormatException(string.Format("Amount of '?' in SQL query {0} does not match to parameters count {1}", sql, parameters.Length));
			}

			if (parameters == null || parameters.Length == 0)
			{
				return sql;
			}

			System.Text.StringBuilder result = new System.Text.StringBuilder(sql);
			int paramIndex = sql.IndexOf('?');
			string escapedParam;
			foreach (object param in parameters)
			{
				// Strings are allowed; other enumerables are rejected because ToString would not
				// give their items.
				if (!(param is string) && (param is IEnumerable))
				{
					throw new System.ArgumentException("Parameters must contains only simple type.");
				}

				escapedParam = escapeFunc(param.ToString());
				result = result.Replace("?", escapedParam, paramIndex, "?".Length);
				
				if (paramIndex + escapedParam.Length >= result.Length)
				{
					break;
				}
				else
				{
					// The search resumes after the inserted text, so a '?' that appears inside an
					// escaped value is never taken as a placeholder.
					paramIndex = result.ToString().IndexOf('?', paramIndex + escapedParam.Length);
				}
			}

			return result.ToString();
		}
	}
}
