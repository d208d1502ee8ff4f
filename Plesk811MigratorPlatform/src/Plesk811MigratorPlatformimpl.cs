/*
 * Exposes the Plesk 8.1.x migration platform to the migrator core: it detects the installed Plesk
 * version, names the platform and hands out agents. Detection and the name both read the installed
 * version through getPSAVersion, and GetAgent hands out an agent only when detection succeeds.
 */
using System;

namespace Plesk811MigratorPlatform
{
    public class Plesk811MigratorPlatformimpl: ForeignMigratorCore.IMigratorPlatform
    {
        public Plesk811MigratorPlatformimpl()
        { }
        public System.Version AgentVersion
        {
            get
            {
                // Reports the version of the assembly that holds the agent type, not the installed
                // Plesk version.
                return typeof(Plesk811Agent.Plesk811AgentImpl).Assembly.GetName().Version;
            }
        }

        public string PlatformName
        {
            get
            {
                string name = "Plesk 8.1.1";
                // When detected, the installed build replaces the last digit, so version 8.1.3
                // gives "Plesk 8.1.3"; otherwise the fixed default name stands.
                if (PlatformDetected)
                {
                    Version ver = MisaTec.PsaUtils.getPSAVersion();
                    name = "Plesk 8.1." + ver.Build.ToString();
                }
                return name;
            }
        }

        public string PlatformID
        {
            get
            {
                return "{5867E902-745C-4986-999E-CD84B1CDE539}";
            }
        }

        public bool PlatformDetected
        {
            get
            {
                Version minVersion = new Version(8, 1, 1);
                Version psaVersion = MisaTec.PsaUtils.getPSAVersion();
                // A null version means no Plesk version was read, so detection fails.
                if(null == psaVersion)
                {
                    ForeignMigratorCore.Logger.Logger.Debug(String.Format("Plesk811MigrationPlatform::PlatformDetected: (false)"));
                    return false;
                }
                else
                {
                    ForeignMigratorCore.Logger.Logger.Debug(String.Format("Plesk811MigrationPlatform::PlatformDetected: ({0})", (minVersion.Major == psaVersion.Major) && (minVersion.Minor == psaVersion.Minor)
                   && (psaVersion.Build >= minVersion.Build)));
                    // Major and minor must match exactly and the build must be at least 1: 8.1.0
                    // and 8.2.0 fail, while 8.1.5 passes.
                    return (minVersion.Major == psaVersion.Major) && (minVersion.Minor == psaVersion.Minor)
                        && (psaVersion.Build >= minVersion.Build);
                }
            }
        }

        public ForeignMigratorCore.IAgent GetAgent(Guid sessionKey)
        {
            // Refuses with MigratorException on an undetected platform; otherwise each call
            // returns a new agent.
            if (!PlatformDetected)
                throw new ForeignMigratorCore.MigratorException(String.Format("Could not get Agent for Platform ({0})", PlatformName));
            ForeignMigratorCore.Logger.Logger.Debug(String.Format("Plesk811MigrationPlatform::GetAgent"));
            return new Plesk811Agent.Plesk811AgentImpl();
        }

        public string PlatformDescription
        {
            get { return "Migration from Plesk 8.1.1 for Windows";}
        }
    }
}
