using System;
using System.Resources;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Static log helpers that forward text to MigrationEvents.AddLog.
	/// </summary>
	public class InstallLog
	{
		protected static ResourceManager m_resMng = null;

		protected InstallLog()
		{}

		/// <summary>
		/// Добавляет текст в протокол (log) по индексу в ресурсах
		/// </summary>
		/// <param name="resId">идентификатор ресурса</param>
		public static void AddToLogId(string resId)
		{
			// Without a resource manager the resource id itself is logged.
			string message = (m_resMng != null) ? m_resMng.GetString(resId) : resId;
			AddToLog(message);
		}

		/// <summary>
		/// Добавляет строку в протокол (log)
		/// </summary>
		/// <param name="msg">добавляемая строка</param>
		public static void AddToLog(string msg)
		{
			MigrationEvents.AddLog(msg);
		}

		/// <summary>Добавляет одну запись многоформатной строки в конец протокола (log)</summary>
		/// <param name="_msg">многоформатная строка лога</param>
		/// <param name="args">перечень параметров для формирования строки лога</param>
		public static void AddToLogFormattedEntry(string _msg, params object[] args)
		{
			// Braces in a message must be doubled, or String.Format throws.
			string msg = String.Format(_msg, args);
			MigrationEvents.AddLog(msg);
		}
	}
}
