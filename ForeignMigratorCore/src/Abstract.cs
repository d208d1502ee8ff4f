using System.Resources;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Интерфейс описывает методы для загрузки информации о клиентском тарифном плане
	/// </summary>
	public interface ITmplSrc
	{
		/// <summary>
		/// Возвращает название тарифного плана
		/// </summary>
		string GetName();
	}
	/// <summary>
	/// Интерфейс описывает методы для загрузки базы тарифных планов
	/// </summary>
	public interface ITmplSrcs
	{
		/// <summary>
		/// Индексированный доступ к метаданным тарифного плана
		/// </summary>
		/// <param name="index">Идентификатор</param>
		ITmplSrc GetTmplSrcData(int index);
	}

	/// <summary>
	/// Интерфейс описывает загрузку метаданных для тарифного плана
	/// </summary>
	public interface IDomTmplsMigr
	{
		/// <summary>
		/// Supplies the plan source to the migrator before plans are moved.
		/// </summary>
		void SetTmplSource(ITmplSrcs source);
	}
	/// <summary>
	/// Интерфейс миграции тарифных планов
	/// </summary>
	public interface IDomTmplMigr
	{
		/// <summary>
		/// Перенос тарифного плана
		/// </summary>
		void DoMigrDomTmpl();
	}
	/// <summary>
	/// Интерфейс описывает загрузку метаданных для клиентского тарифного плана
	/// </summary>
	public interface IClTmplsMigr
	{
		/// <summary>
		/// Supplies the client plan source before client plans are moved.
		/// </summary>
		void SetTmplSource(ITmplSrcs source);
	}
	/// <summary>
	/// Интерфейс миграции клиентских тарифных планов
	/// </summary>
	public interface IClTmplMigr
	{
		/// <summary>
		/// Перенос клиентского тарифного плана
		/// </summary>
		void DoMigrClTmpl();
	}
}
