using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using ixvarel;

namespace ForeignMigratorCore
{
    /// <summary>
    /// PHP helper utilities.
    /// </summary>
    public class PHPHelper
    {
        #region Public Methods

        /// <summary>
        /// Gets the PHP version.
        /// </summary>
        /// <param name="extensionPath">The path to PHP extension file (can be dll or exe).</param>
        /// <returns>The verson of PHP or null if PHP version is not available.</returns>
        public static Version GetPHPVersion(string extensionPath)
        {
            if (extensionPath == null)
            {
                throw new ArgumentNullException("extensionPath");
            }

            if (extensionPath == string.Empty)
            {
                throw new ArgumentException("extensionPath");
            }

            if (!FileUtils.IsFileExists(extensionPath))
            {
                throw new FileNotFoundException(extensionPath);
            }

            // Failures while reading the version are logged and swallowed, so callers get null
            // instead of an exception; the argument checks above still throw.
            try
            {
                // Only .dll and .exe are recognised, compared without case; any other extension
                // falls through and returns null.
                switch (Path.GetExtension(extensionPath).ToLower())
                {
                    case ".dll":
                        return getPHPVersionFromDLL(extensionPath);
                    case ".exe":
                        return getPHPVersionFromExe(extensionPath);
                }

            }
            catch (Exception ex)
            {
                Logger.Logger.IgnoreError(ex);
            }

            return null;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets PHP verion from PHP ISAPI DLL.
        /// </summary>
        /// <param name="phpDllPath">Path to the PHP ISAPI DLL.</param>
        /// <returns>The PHP version.</returns>
        private static Version getPHPVersionFromDLL(string phpDllPath)
        {
            if ((phpDllPath == null) || (phpDllPath == string.Empty) || (!FileUtils.IsFileExists(phpDllPath)))
            {
                return null;
            }

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(phpDllPath);
            if ((fileVersionInfo.ProductVersion == null) || (fileVersionInfo.ProductVersion == null))
            {
                // When the file carries no product version, the version is guessed from the file
                // name alone.
                return getPHPVersionFromDLLName(Path.GetFileName(phpDllPath));
            }
            else
            {
                try
                {
                    // A product version that Version cannot parse falls back to the file-name
                    // guess instead of failing.
                    return new Version(fileVersionInfo.ProductVersion);
                }
                catch (Exception ex)
                {
                    Logger.Logger.IgnoreError(ex);
                    return getPHPVersionFromDLLName(Path.GetFileName(phpDllPath));                          
                }                
            }
        }

        /// <summary>
        /// Gets PHP version from PHP ISAPI DLL name.
        /// </summary>
        /// <param name="phpDLLFilename">The PHP ISAPI DLL name.</param>
        /// <returns>The PHP version.</returns>
        private static Version getPHPVersionFromDLLName(string phpDLLFilename)
        {
            switch (phpDLLFilename)
            {
                case "php4isapi.dll":
                    // The name gives only the major version, so the minor part is always zero
                    // here.
                    return new Version(4, 0);
                case "php5isapi.dll":
                    return new Version(5, 0);
            }

            return null;
        }

        /// <summary>
        /// Gets PHP version from PHP.EXE.
        /// </summary>
        /// <param name="phpExePath">Path to the php.exe.</param>
        /// <returns>The PHP version.</returns>
        private static Version getPHPVersionFromExe(string phpExePath)
        {
            if ((phpExePath == null) || (phpExePath == string.Empty) || (!FileUtils.IsFileExists(phpExePath)))
            {
                return null;
            }
            
            int exitCode;
            string stdOut;
            string sdrErr;

            // PHP is run with -v and only standard output is inspected; the exit code and standard
            // error are ignored.
            ProcessHelper.SyncExecuteSlientCommand(phpExePath, "-v", out exitCode, out stdOut, out sdrErr);
            if ((stdOut == null) || (stdOut == string.Empty))
            {
                return null;
            }

            return getPhpVersionFromPhpExeResult(stdOut);
        }

        /// <summary>
        /// Gets PHP version from PHP Exe result string.
        /// </summary>
        /// <param name="phpResult">The PHP exe result.</param>
        /// <returns>The PHP version.</returns>
        private static Version getPhpVersionFromPhpExeResult(string phpResult)
        {
            // Takes the first run of digits and dots after "PHP ", e.g. "PHP 5.2.6 (cli)" gives
            // 5.2.6.
            Match match = Regex.Match(phpResult, @"PHP (?<PHP>[\d\.]+) .*");
            Group phpGroup = match.Groups["PHP"];
            if ((phpGroup == null) || (phpGroup.Captures.Count == 0))
            {
                return null;
            }

            Capture phpCapture = phpGroup.Captures[0];

            try
            {
                // A capture such as "5" or "5..2" does not parse as a Version, so this throws and
                // null is returned.
                return new Version(phpCapture.Value);
            }
            catch (Exception ex)
            {
                Logger.Logger.IgnoreError(ex);     // Do not process invalid format, just return null version

                return null;
            }
        }
        #endregion

    }
}
