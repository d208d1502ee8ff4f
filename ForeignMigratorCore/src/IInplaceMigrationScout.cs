/*
 * Per-platform in-place migration hooks keyed by platform ID; three of them take a dump
 * description and return one.
 */
namespace ForeignMigratorCore
{
    public interface IInplaceMigrationScout
	{
		DumpDescription PreparePlatformForInplaceMigration (string platformID, DumpDescription dumpDesc);
		void UnInstallPlatform (string platformID);
		DumpDescription AfterSuccessfulBackup (string platformID, DumpDescription dumpDesc);
		DumpDescription BeforeRestoreToPlesk (string platformID, DumpDescription dumpDesc);
	}
}
