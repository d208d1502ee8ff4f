/*
 * Describes the Plesk 7.6 source platform to the migrator: names, a fixed ID, the agent assembly's
 * version, detection by comparing the installed PSA version with 7.6, and a new Plesk76AgentImpl
 * handed out only when detection passes.
 */
using System;
using PleskBackupMigratorCore;
using Plesk76Agent;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace Plesk76MigratorPlatform
{
	public class Plesk76MigratorPlatformimpl : IMigratorPlatform
	{

		public Plesk76MigratorPlatformimpl()
		{
		}
		public System.Version AgentVersion{
			get {
				// The version comes from the assembly holding Plesk76AgentImpl, not from this one.
				return typeof(Plesk76AgentImpl).Assembly.GetName().Version;
			}
		}
		public string PlatformName {
			get {
				return "Plesk 7.6";
			}
		}
		public string PlatformID {
			get 
			{
				return "{F333F0EF-686B-4C55-9709-9F9CADC59510}";
			}
		}
		public bool PlatformDetected 
		{
			get 
			{
				Version	VersionToMigrate = new Version(7,6);
				Version psaVersion = MisaTec.PsaUtils.getPSAVersion();
				// When no PSA version is found, detection fails without comparing.
				if (null==psaVersion) 
				{
					Logger.Debug(string.Format("{0}::PlatformDetected: (false)","Plesk76MigrationPlatform" ) );
					return false;
				}
				Logger.Debug(string.Format("{0}::PlatformDetected: ({1})", "Plesk76MigrationPlatform", (VersionToMigrate.Major == psaVersion.Major) && (VersionToMigrate.Minor == psaVersion.Minor)));
				// Only major and minor are compared, so 7.6.1 matches while 7.5 or 8.0 does not.
				return (VersionToMigrate.Major == psaVersion.Major) && (VersionToMigrate.Minor == psaVersion.Minor);
			}
		}

		public IAgent GetAgent(Guid sessionKey)
		{
			// Detection reruns on every call, and a mismatch throws a MigratorException.
			if (!PlatformDetected)
				throw new MigratorException(string.Format("Could not get Agent for Platform ({0})",PlatformName));
			
			Logger.Debug(string.Format("{0}::GetAgent","Plesk76MigrationPlatform"));
			return new Plesk76AgentImpl();
		}
		public string PlatformDescription
		{
			get {
				return "Migration from Plesk 7.6 for Windows";
			}
		
		}
	}
}
