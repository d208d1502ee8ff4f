/*
 * Presents the version 8.2 migration source to the migrator core through fixed name, ID and
 * description strings and an agent version read from the assembly containing
 * PelriLin.PelriLinImpl. Detection compares the installed version from
 * MisaTec.PsaUtils.getPSAVersion with 8.2. GetAgent repeats that check on every call and creates a
 * new PelriLinImpl only when it passes.
 */
using System;
using System.Reflection;
using ForeignMigratorCore;
using PleskBackupMigratorCore;

namespace Plesk82MigratorPlatform
{
    public class Plesk82MigratorPlatformimpl : IMigratorPlatform
    {
        public Plesk82MigratorPlatformimpl()
        {
            
        }

        #region IMigratorPlatform implementation
        public Version AgentVersion
        {
            get
            {
                // This reports the agent assembly's version, which can differ from this class's
                // own assembly.
                return Assembly.GetAssembly(typeof(PelriLin.PelriLinImpl)).GetName().Version;
            }
        }

        public String PlatformName
        {
            get
            {
                return "Plesk 8.2";
            }
        }

        public String PlatformID
        {
            get
            {
                return "{0A418418-A638-4191-A7A5-AF46A8A4D6B3}";
            }
        }

        public Boolean PlatformDetected
        {
            get
            {
                Version requiredVersion = new Version(8,2);
                Version detectedVersion = MisaTec.PsaUtils.getPSAVersion();

                // A null version is reported as not detected instead of raising an error.
                if (null == detectedVersion)
                {
                    ForeignMigratorCore.Logger.Logger.Debug(String.Format("Plesk82MigrationPlatform::PlatformDetected: (false)"));
                    return false;
                }

                ForeignMigratorCore.Logger.Logger.Debug(String.Format("Plesk82MigrationPlatform::PlatformDetected: ({0})", requiredVersion.Major == detectedVersion.Major && requiredVersion.Minor == detectedVersion.Minor));
                // Only major and minor are compared, so 8.2.1 matches while 8.3 and 9.2 do not.
                return requiredVersion.Major == detectedVersion.Major && requiredVersion.Minor == detectedVersion.Minor;
            }
        }

        public IAgent GetAgent(Guid sessionKey)
        {
            // A failed detection raises MigratorException rather than returning null.
            if (!PlatformDetected)
                throw new MigratorException(String.Format("Could not get Agent for Platform ({0})", this.PlatformName));

            ForeignMigratorCore.Logger.Logger.Debug(String.Format("Plesk82MigrationPlatform::GetAgent"));
            return new PelriLin.PelriLinImpl();
        }

        public String PlatformDescription
        {
            get
            {
                return "Migration from Plesk 8.2 for Windows";
            }
        }
        #endregion
    }
}
