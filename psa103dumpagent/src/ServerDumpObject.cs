/*
 * Adds file sharing to the 10.2 server dump and the include_admindumps flag to server preferences.
 * File sharing settings are dumped after the base server dump in every run; the fs directory
 * content and unlisted files are added only when the dump is not configuration-only, and a failure
 * there is reported through onError instead of stopping the dump.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;

using psa102dumpagent;
using psa9dumpagent;

using psadumpschema;
using psadumpschema.Types;
using psadumpagent;

namespace psa103dumpagent
{
	public class ServerDumpObject : psa102dumpagent.ServerDumpObject
	{
		#region Private const

		private const string c_fileSharingDomainName = "fs";
		private const string MISC_INC_ADMINDUMPS = "include_admindumps";

		#endregion

		#region Constructor

		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server)
			: base(dumpAgent, owner, server)
		{}

		#endregion

		protected override void doServerDump()
		{
			base.doServerDump();
			dumpFileSharing();
		}

		private void dumpFileSharing()
		{
			dumpServerFileSharingSettings();
			if (!DumpEnv.ConfigurationOnly)
			{
				try
				{
					addDirectoryToContent(
						Server,
						CidType.FileSharing,
						Path.Combine(DumpEnv.VHostDir, c_fileSharingDomainName),
						Server,
						c_fileSharingDomainName,
                        null,
                        new string[] { "unlisted" }
					);
					dumpServerFileSharingUnlistedFiles();
				}
				catch (Exception ex)
				{
					DumpEnv.onError("Unable to backup file sharing", ex);
				}
			}
		}

		protected override ServerPreferences dumpServerPreferences()
		{
			ServerPreferences prefs = base.dumpServerPreferences();
			if (serverParams.ContainsKey(MISC_INC_ADMINDUMPS))
			{
				// Case-insensitive match against "True", so "true" or "TRUE" set the flag; any
				// other value, or a missing key, leaves it unset.
				if (String.Compare(serverParams[MISC_INC_ADMINDUMPS], Boolean.TrueString, true) == 0) 
				{
					prefs.diskUsage.includeAdmindumps = new psadumpschema.Types.EmptyTypeEntity();
				}
			}
			return prefs;
		}
    }
}
