/*
 * Describes one migration source platform to the migrator core through fixed name, identifier and
 * description strings, a version check and an agent factory. GetAgent re-runs the version check on
 * every call and either throws or returns a new agent, so no state is kept between calls.
 */
using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Plesk83Agent;

namespace Plesk83MigratorPlatform
{
	public class Plesk83MigratorPlatformimpl : IMigratorPlatform
	{
		/* implementation of IMigratorPlatform interface */
	
		#region IMigratorPlatform Members
		public Plesk83MigratorPlatformimpl()
		{
		}

		public System.Version AgentVersion
		{
			get
			{
				// Reports the version of the assembly that holds the agent type, not the version
				// of the installed platform.
				return typeof(Plesk83AgentImpl).Assembly.GetName().Version;
			}
		}

		public string PlatformName
		{
			get
			{
				return "Plesk 8.3";
			}
		}

		public string PlatformID
		{
			get
			{
				return "{9F933F03-FBF1-4058-816B-D531946C3D22}";
			}
		}

		public bool PlatformDetected
		{
			get
			{
				System.Version platformExpected = new System.Version(8, 3);
				System.Version platformFound = MisaTec.PsaUtils.getPSAVersion();
				
				// A null result counts as not detected, so the version fields below are never read
				// on null.
				if(null == platformFound)
				{
					Logger.Debug(
						String.Format(
						"Plesk83MigrationPlatform::PlatformDetected: (false)")
						);
					return false;
				}
				
				Logger.Debug(
					String.Format(
					"Plesk83MigrationPlatform::PlatformDetected: ({0})", 
					((platformExpected.Major == platformFound.Major) && (platformExpected.Minor == platformFound.Minor))
					)
					);
				// Only major and minor are compared, so 8.3.0 and 8.3.5 both match while 8.4 does
				// not.
				return ((platformExpected.Major == platformFound.Major) && (platformExpected.Minor == platformFound.Minor));
			}
		}

		public IAgent GetAgent(System.Guid sessionKey)
		{
			// Fails early with a MigratorException instead of handing out an agent for a platform
			// that did not match.
			if(!PlatformDetected)
			{
				throw new MigratorException(String.Format("Could not get Agent for Platform ({0})" ,PlatformName));
			}
			Logger.Debug(
				String.Format(
				"Plesk83MigrationPlatform::GetAgent")
				);

			return new Plesk83AgentImpl();
		}

		public string PlatformDescription
		{
			get
			{
				return "Migration from Plesk 8.3 for Windows";
			}
		}

		#endregion
	}
}
