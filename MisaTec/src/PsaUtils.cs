/*
 * Static helpers that find the panel's installation through the registry and work with its
 * libraries in admin\bin. They load the backup assemblies, read the backup library's version and
 * ask the panel for its own version through reflection. Every helper starts from getPSAInstallDir
 * and returns null or false when that finds nothing.
 */
using System;
using System.IO;

using Microsoft.Win32;

using ForeignMigratorCore.Logger;
using ixvarel.Logger;

using Logger = ForeignMigratorCore.Logger.Logger;

namespace MisaTec
{
    /// <summary>
    /// Useful static functions
    /// </summary>
    public class PsaUtils
    {
        public PsaUtils() { }

        /// <summary>
        /// Loads psabackup.dll and then psaobsolete.dll from admin\bin. Returns true when the
        /// install directory was found, and false, without loading anything, when it was not.
        /// </summary>
        public static bool InitBackup()
        {
            string installDir = getPSAInstallDir();
            if (null != installDir)
            {
                string backupDll = Path.Combine(installDir, @"admin\bin\psabackup.dll");
                string obsoleteDll = Path.Combine(installDir, @"admin\bin\psaobsolete.dll");

                ixvarel.AssemblyLoader.LoadAssembly(backupDll);
                ixvarel.AssemblyLoader.LoadAssembly(obsoleteDll);
            }

            return null != installDir;
        }

        /// <summary>
        /// The version of the panel's backup library, admin\bin\psabackup.dll, which is the
        /// format version of its dumps; null when the panel or the library is not found.
        /// </summary>
        public static Version getPSABUVersion()
        {
            string installDir = getPSAInstallDir();
            string backupDll = installDir == null ? null : Path.Combine(installDir, @"admin\bin\psabackup.dll");
            if (backupDll == null || !File.Exists(backupDll))
                return null;
            // GetAssemblyName reads the version from the file's metadata without loading the
            // assembly into the process.
            return System.Reflection.AssemblyName.GetAssemblyName(backupDll).Version;
        }

        public static string getPSAInstallDir()
        {
            // Null when the key is missing or the value is absent. When the value is not a string,
            // the cast throws, and that is caught and also returns null.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config"))
            {
                if (key == null)
                    return null;

                try
                {
                    return (string)key.GetValue("PRODUCT_ROOT_D");
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
        }

        public static Version getPSAVersion()
        {
            string psaInstallDir = getPSAInstallDir();
            if (null == psaInstallDir)
            {
                Logger.Info("Zalnotor not detected");
                return null;
            }

            string psaCommonDll = Path.Combine(psaInstallDir, @"admin\bin\psacommon.dll");
            System.Reflection.Assembly queryAssembly = null;
            try
            {
                // The library is loaded by path and queried only through reflection, with no
                // compile-time reference to it.
                queryAssembly = System.Reflection.Assembly.LoadFrom(psaCommonDll);
                Type psaUtils = queryAssembly.GetType("psacommon.PSAUtils");
                if (null == psaUtils)
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                // Invokes the public static parameterless getPSAVersion. A null result, a result
                // of any other type, or any exception along the way each log the not-detected
                // message and return null.
                object result = psaUtils.InvokeMember("getPSAVersion",
                    System.Reflection.BindingFlags.InvokeMethod |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public,
                    null, null, null);

                if (null == result)
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                // Compared by full type name, so only an exact System.Version reaches the cast
                // below.
                if ("System.Version" != result.GetType().FullName)
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                Version version = (Version)result;
                Logger.Info(string.Format(">>>Detected Zalnotor version ({0})<<<", version));
                return version;
            }
            catch (Exception)
            {
                Logger.Info(">>>Zalnotor not detected<<<");
                return null;
            }
        }
    }
}
