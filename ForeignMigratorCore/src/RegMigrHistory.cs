using System;
using Microsoft.Win32;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Keeps an ordered record of finished migration steps under HKLM, so a rerun can skip steps
	/// already done; needs write access to LocalMachine.
	/// </summary>
	public class RegMigrHistory
	{
		/// <summary>
		/// {0} is the source panel name passed to the constructor, giving one history key per
		/// source panel.
		/// </summary>
		protected const string m_historyKeyFormat = @"SOFTWARE\Parallels\Plesk 7.5 Migrator From {0}\Migration History";

		private const string m_stepNum = "StepNumber";

		protected int m_step = 0;
		protected string m_setupHistoryKey = "";

		public RegMigrHistory(string migrateFrom)
		{
			// Creating the key when missing lets a first run start at step 0 instead of failing on
			// a null key.
			m_setupHistoryKey = String.Format(m_historyKeyFormat, migrateFrom);
			RegistryKey key = Registry.LocalMachine.OpenSubKey(m_setupHistoryKey);
			if ( key == null ) {
				key = Registry.LocalMachine.CreateSubKey(m_setupHistoryKey);
			}
			// The stored counter makes the next Commit continue numbering after the last saved
			// step rather than overwrite "step 1".
			object val = key.GetValue(m_stepNum);
			if ( null != val )
				m_step = Convert.ToInt32(val.ToString());
			key.Close();
		}

		/// <summary>
		/// Проверка порядкового номера ключа на разрешенность запуска конвертации
		/// </summary>
		public bool IsExist(string record)
		{
			string histKey = createName(record);
			return isExist(histKey);
		}

		public void Commit(string record)
		{
			string histKey = createName(record);
			// Values are named "step N"; committing the same record twice stores it under two
			// numbers.
			m_step++;
			RegistryKey key = Registry.LocalMachine.CreateSubKey(m_setupHistoryKey);
			key.SetValue("step " + m_step.ToString(), record);
			key.Close();

			// The counter is saved after the step value, so an interruption between them leaves a
			// value that the next Commit overwrites.
			setLastStep();
		}

		public void ClearRegister()
		{
			// DeleteSubKey fails if child keys exist or the key is missing; the in-memory step count
			// is not reset.
			Registry.LocalMachine.DeleteSubKey(m_setupHistoryKey);
		}

		/// <summary>
		/// Устанавливаем значение последнего обработанного шага, т.к. если 
		/// до этого шага и была совершена ошибка, то мы ее обработали и она нам уже исправлена
		/// </summary>
		private void setLastStep()
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(m_setupHistoryKey);
			key.SetValue(m_stepNum, m_step.ToString());
			key.Close();
		}

		private bool isExist(string historyKey)
		{
			bool isExist = false;

			RegistryKey key = Registry.LocalMachine.CreateSubKey(m_setupHistoryKey);

			String[] valueNames = key.GetValueNames();
			// Compares against every value, including the "StepNumber" counter, so a record equal
			// to the counter text would also match.
			foreach ( string valueName in valueNames ) {
				String val = key.GetValue(valueName).ToString();
				if ( historyKey == val ) {
					isExist = true;
					break;
				}
			}
			key.Close();

			return isExist;
		}

		private string createName(string historyKey)
		{
			return historyKey;
		}
	}
}
