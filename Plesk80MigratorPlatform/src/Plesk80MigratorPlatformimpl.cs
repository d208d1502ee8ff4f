/*
 * Describes one migration source platform to the migrator core: its fixed name, identifier,
 * description and agent version. It also decides whether that platform is present by comparing the
 * installed version against 8.1.0. The platform hands out an agent only after that check passes,
 * and GetAgent repeats the check on every call.
 */
namespace Plesk80MigratorPlatform
{

    public class Plesk80MigratorPlatformimpl :
        ForeignMigratorCore.IMigratorPlatform
    {
        public Plesk80MigratorPlatformimpl()
        { }

        /// <summary>
        /// returns Plesk80Migrator agent version
        /// </summary>
        public System.Version AgentVersion
        {
            // The version is read from the metadata of the assembly that defines the agent class,
            // so it follows that library's build, not this one's.
            get
            {
                // returns version of agent's classlibrary
                return typeof(Plesk80Agent.Plesk80AgentImpl).Assembly.GetName().Version;
            }
        }

        //
        // ForeignMigratorCore.IMigratorPlatform
        //

        public string PlatformName
        {
            get
            {
                return "Plesk 8.1.0";
            }
        }

        public string PlatformID
        { 
            get
            {
                return "{4AF17736-0F06-42e8-B492-A9A7211BB515}";
            }
        }

        public bool PlatformDetected
        {
            get
            {
                // only Plesk 8.1 is supported by this comunications class.
                System.Version pleskRequiredVersion = new System.Version(8, 1, 0);
                System.Version pleskVersion = MisaTec.PsaUtils.getPSAVersion();

                // A null version from the lookup is reported as not detected rather than raised as
                // an error.
                if (null == pleskVersion)
                {
                    ForeignMigratorCore.Logger.Logger.Debug(
                        string.Format("Plesk80MigrationPlatform::PlatformDetected: (false)"));

                    return false;
                }
                 
                bool retValue = pleskRequiredVersion.Major == pleskVersion.Major &&
                                pleskRequiredVersion.Minor == pleskVersion.Minor &&
                                pleskRequiredVersion.Build == pleskVersion.Build;


                ForeignMigratorCore.Logger.Logger.Debug(
                        string.Format("Plesk80MigrationPlatform::PlatformDetected: ({0})",
                        retValue));

                return retValue;
            }
        }
        public ForeignMigratorCore.IAgent GetAgent(System.Guid sessionKey)
        {
            // Detection runs again here, redoing the version lookup and debug log, and a failed
            // check throws with the platform name.
            if (false == PlatformDetected)
                throw new ForeignMigratorCore.MigratorException(
                    string.Format("Could not get Agent for Platform ({0})", PlatformName));

            ForeignMigratorCore.Logger.Logger.Debug(
                string.Format("Plesk80MigrationPlatform::GetAgent"));

            // Each call creates a new agent instance.
            return new Plesk80Agent.Plesk80AgentImpl();
        }
        public string PlatformDescription
        {
            get
            {
                return "Migration from Plesk 8.1 for Windows";
            }
        }
    }
}
