/*
 * Presents Plesk 7.5 as a migration source: it returns a fixed name, identifier and description,
 * detects the platform by comparing the installed version, and gives out an IxtaFenImpl agent only
 * when that detection passes.
 */
using System;
using ForeignMigratorCore;
using PleskBackupMigratorCore;

namespace Plesk75MigratorPlatform
{
    public class Plesk75MigratorPlatformImpl : IMigratorPlatform
    {
        public Plesk75MigratorPlatformImpl()
        {
        }

        public Version AgentVersion
        {
            get
            {
                // The version comes from the assembly that holds IxtaFenImpl, so it follows that
                // assembly's build.
                return typeof(IxtaFen.IxtaFenImpl).Assembly.GetName().Version;
            }
        }

        public string PlatformName
        {
            get { return "Plesk 7.5"; }
        }

        public string PlatformID
        {
            get { return "{AE034BEC-1FFA-C004-7A03-498637D74E55}"; }
        }

        public bool PlatformDetected
        {
            get
            {
                Version pleskVersion75 = new Version(7, 5);
                Version ourPleskVersion = MisaTec.PsaUtils.getPSAVersion();
                // A missing version counts as "not detected" instead of raising an error.
                if (null == ourPleskVersion)
                {
                    ForeignMigratorCore.Logger.Logger.Debug(string.Format("Plesk75MigrationPlatform::PlatformDetected: (false)"));
                    return false;
                }
                ForeignMigratorCore.Logger.Logger.Debug(string.Format("Plesk75MigrationPlatform::PlatformDetected: ({0})", (
                    (ourPleskVersion.Major == pleskVersion75.Major) && (ourPleskVersion.Minor == pleskVersion75.Minor))));
                // Only major and minor are compared, so 7.5.4 matches while 7.6 or 8.0 do not.
                return ((ourPleskVersion.Major == pleskVersion75.Major) && (ourPleskVersion.Minor == pleskVersion75.Minor));
            }
        }

        public IAgent GetAgent(Guid sessionKey)
        {
            // Detection runs again on each call, so every request queries the installed version
            // again.
            if (!PlatformDetected)
            {
                throw new MigratorException(string.Format("Could not get Agent for Platform ({0})", PlatformName));
            }
            ForeignMigratorCore.Logger.Logger.Debug(string.Format("Plesk75MigrationPlatform::GetAgent"));
            return new IxtaFen.IxtaFenImpl();
        }

        public string PlatformDescription
        {
            get { return "Migration from Plesk 7.5 for Windows"; }
        }
    }
}
