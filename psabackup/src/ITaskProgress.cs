using System;

namespace psabackup {
	/// <summary>
	/// Для абстрактного отображения прогресса работы над задачей.
	/// </summary>
	public interface ITaskProgress {
		/// <summary>
		/// Amounts are unsigned, so progress is never raised by a negative value; reductions go
		/// through delCost or undoCost.
		/// </summary>
		void addCost(UInt64 cost);
		void delCost(UInt64 cost);
		/// <summary>
		/// Исключить фактический объем для операции
		/// </summary>
		/// <param name="cost">корректируемый объем</param>
		void undoCost(UInt64 cost);
		void addLog(string name);
		/// <summary>
		/// ITask is IDisposable, so the caller owns the returned task and should dispose it when
		/// done.
		/// </summary>
		ITask startTask(string name);
		void showError(string message, string details);
		bool showWarning(string message, string details);
		void disableCancel();
		void enableCancel();
	}

	public interface ITask : IDisposable {
		void addLog(string name);
	}
}
