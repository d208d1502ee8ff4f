/*
 * Parameterless in-place migration steps, plus a query that reports the migration state as a
 * string.
 */
namespace ForeignMigratorCore
{
    public interface IInplaceMigratorCoreManager
	{
        void PrepareInplaceMigration ();
		void UnInstallPlatform ();
		void AfterSuccessfulBackup ();
		void BeforeRestoreToPlesk ();
		string GetMigrationState ();
		void ConfigurePlatformInPlesk ();
	}
}
