namespace psabackup {
	/// <summary>
	/// Описывает возможные статусы объектов дампа
	/// </summary>
	public enum RestoreStatus {
		/// <summary>
		/// Не был обработан ни одним способом
		/// </summary>
		None
		,

		/// <summary>
		/// Был добавлен в БД
		/// </summary>
		Inserted
		,

		/// <summary>
		/// Невозможно восстановить просто, вставив в таблицу результат SELECT * FROM <TABLENAME></TABLENAME>
		/// </summary>
		Aborted
		,

		/// <summary>
		/// Не надо вставлять себя в таблицу, но надо восстановить подчиненные записи
		/// </summary>
		OnlyChildren
		,

		/// <summary>
		/// Помечен для выполнения операции MAP
		/// </summary>
		ToMap
		,

		/// <summary>
		/// Обработан операцией MAP
		/// </summary>
		Mapped
	}

}
