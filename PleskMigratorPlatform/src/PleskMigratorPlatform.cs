/*
 * Adapts the generic Plesk migrator to SMB: detection comes from PSAUtils.IsSmb, and the empty
 * subclass only fixes the info, agent and platform type arguments.
 */
using Plesk.ForeignMigratorCore;
using Plesk.ForeignMigratorCore.Common;
using Plesk.ForeignMigratorCore.Interfaces;
using PleskBackup;
using EvmeZo;

namespace PleskMigratorPlatform
{
    public class SmbPlatform : IPleskPlatform
    {
        public bool PlatformDetected
        {
            get { return psacommon.PSAUtils.IsSmb; }
        }
    }

    public class SmbMigratorPlatformImpl : PleskMigratorPlatformImpl<SmbInfo<smbdumpagent.SmbDumpEnv>, SmbAgent, SmbPlatform>
    {
    }
}
