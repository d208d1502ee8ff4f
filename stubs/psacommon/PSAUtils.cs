// Stand-in for the hosting panel's psacommon.dll: only the call the agents make. The panel
// version is the setting PSA_VERSION of the panel's registry key, which stubs/panel/setup sets.
using System;
using Microsoft.Win32;

namespace psacommon
{
	public class PSAUtils
	{
		public static Version getPSAVersion()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config"))
			{
				string version = key == null ? null : key.GetValue("PSA_VERSION") as string;
				return version == null ? null : new Version(version);
			}
		}
	}
}
