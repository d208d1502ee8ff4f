/*
 * Extends a local migrator platform with in-place migration. It exposes a flags value stating what
 * the platform permits, and dump-description hooks with the scout's signatures minus the platform
 * ID.
 */
using System;

namespace ForeignMigratorCore
{
    public interface IInplaceMigratorPlatform : ILocalMigratorPlatform
    {
        InplaceMigrationInfo InplaceMigrationInfo { get; }
        bool HasInplaceMigration { get; }

        DumpDescription PrepareInplaceMigration(DumpDescription dumpDesc);
        DumpDescription AfterSuccessfulBackup(DumpDescription dumpDesc);
        DumpDescription BeforeRestoreToPlesk(DumpDescription dumpDesc);
        void UnInstall();
    }

    /// <summary>
    /// Values combine bitwise; for example, CanUninstall | BackupBeforeUninstall gives 0x05.
    /// </summary>
    [Flags]
    public enum InplaceMigrationInfo
    {
        None                  = 0x00,
        CanUninstall          = 0x01,
        MustUninstall         = 0x02,
        BackupBeforeUninstall = 0x04,

        HostingPanelPlatform = 0x10,
        ComponentPlatform    = 0x20
    }
}
