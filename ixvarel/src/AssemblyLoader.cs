/*
 * Loads assemblies from files, resolves assembly references the runtime cannot find on its own,
 * and finds versioned files by pattern. A static constructor hooks AssemblyResolver into the
 * current AppDomain. Every successful LoadAssembly call records the assembly in a shared list, and
 * the resolver searches that list first by file name. On a miss, the resolver tries
 * Config.WorkDirectory, the PMM install directory, Config.ZalnotorBinDir and the system directory,
 * in that order. Each try goes through LoadAssembly, so a found assembly is cached for the next
 * lookup. GetAssemblyFilesByVersion widens a version-based file pattern step by step until some
 * file matches.
 */
using System;
using System.Collections;
using System.IO;
using System.Security;
using System.Reflection;
using System.Runtime.Versioning;

using ixvarel.Logger;

namespace ixvarel
{
	public class AssemblyLoader
	{
		/// <summary>
		/// Every assembly loaded through LoadAssembly, in load order. It stays null until the first
		/// successful load, which AssemblyResolver checks for.
		/// </summary>
		private static ArrayList m_assemblies;

		/// <summary>
		/// Runs once before the class is first used, so touching any member, such as Init,
		/// registers the resolve handler.
		/// </summary>
		static AssemblyLoader()
		{
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
		}
		/// <summary>
		/// Calling this empty method is enough to trigger the static constructor and its handler
		/// registration.
		/// </summary>
		public static void Init()
		{
		}
		/// <summary>
		/// Returns null both when the file does not exist and when loading throws; the failure
		/// message is logged only at debug level.
		/// </summary>
		public static Assembly LoadAssembly(string fileName)
		{
			if(File.Exists(fileName))
			{
				try
				{
					Assembly asm = Assembly.LoadFrom(fileName);
					if(m_assemblies == null)
					{
						m_assemblies = new ArrayList();
					}
					// Recording the assembly here lets AssemblyResolver hand back the same
					// instance when the same name is requested again.
					m_assemblies.Add(asm);
                    return asm;
				}
				catch(Exception e)
				{
                    Logger.Logger.Debug("AssemblyLoader::LoadAssembly failed", e.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Gets files with newest version by filename pattern in current folder
		/// </summary>
		/// <param name="directory">Directory to find necessary files</param>
		/// <param name="filenamePattern">Filename pattern of files to find, e.g.: WindowsZalnotorBilling.*.exe</param>
		/// <param name="version">Newest version of files</param>
		/// <returns>Bootstrap assemblies sorted by name and build</returns>
		public static string[] GetAssemblyFilesByVersion(string directory, string filenamePattern, Version version)
		{
			if(directory == null) throw new ArgumentNullException("directory");
			if(directory == string.Empty) throw new ArgumentException("Argument 'directory' contains empty string");
			if(filenamePattern == null) throw new ArgumentNullException("filenamePattern");
			if(filenamePattern == string.Empty) throw new ArgumentException("Argument 'filenamePattern' contains empty string");
			if(version == null) throw new ArgumentNullException("version");
			
			// Match digital version skip revision.
            for (int i = version.Revision; i >= 0; i--)
            {
                Logger.Logger.Debug("AssemblyLoader::GetAssemblyFilesByVersion: ", String.Format(filenamePattern, String.Format("{0}{1}{2}{3}", version.Major, version.Minor, version.Build, i)));
                string[] haloFileList = FileUtils.GetFiles(directory, String.Format(filenamePattern, String.Format("{0}{1}{2}{3}", version.Major, version.Minor, version.Build, i)));
                if (haloFileList.Length > 0)
                {
                    return haloFileList;
                }
            }

			// Match digital version.
			for(int i = version.Build; i >= 0; i--)
			{
                Logger.Logger.Debug("AssemblyLoader::GetAssemblyFilesByVersion: ", String.Format(filenamePattern, String.Format("{0}{1}{2}", version.Major, version.Minor, i)));
                string[] haloFileList = FileUtils.GetFiles(directory, String.Format(filenamePattern, String.Format("{0}{1}{2}", version.Major, version.Minor, i)));
				if(haloFileList.Length > 0)
				{
					return haloFileList;
				}
			}

            for (int i = version.Minor; i >= 0; i--)
			{
                Logger.Logger.Debug("AssemblyLoader::GetAssemblyFilesByVersion: ", String.Format(filenamePattern, String.Format("{0}{1}", version.Major, i)));
                string[] haloFileList = FileUtils.GetFiles(directory, String.Format(filenamePattern, String.Format("{0}{1}", version.Major, i)));
				if(haloFileList.Length > 0)
				{
					return haloFileList;
				}
			}

			// The major stage appends a wildcard, so App.1* also matches any longer version that
			// starts with 1.
			for(int i = version.Major; i >= 0; i--)
			{
                Logger.Logger.Debug("AssemblyLoader::GetAssemblyFilesByVersion: ", String.Format(filenamePattern, String.Format("{0}*", i)));
                string[] haloFileList = FileUtils.GetFiles(directory, String.Format(filenamePattern, String.Format("{0}*", i)));
				if(haloFileList.Length > 0)
				{
					return haloFileList;
				}
			}

            // Last resort: the pattern with an empty version, returned even if it matches nothing.
            return FileUtils.GetFiles(directory, String.Format(filenamePattern, String.Empty));

		}

		/// <summary>
		/// Gets files by filename pattern in current folder
		/// </summary>
		/// <param name="directory">Directory to find necessary files</param>
		/// <param name="filenamePattern">Filename pattern of files to find, e.g.: WindowsZalnotorBilling.*.exe</param>
		/// <returns>Bootstrap assemblies sorted by name and build</returns>
		public static string[] GetAssemblyFiles(string directory, string filenamePattern)
		{
			if(directory == null) throw new ArgumentNullException("directory");
			if(directory == string.Empty) throw new ArgumentException("Argument 'directory' contains empty string");
			if(filenamePattern == null) throw new ArgumentNullException("filenamePattern");
			if(filenamePattern == string.Empty) throw new ArgumentException("Argument 'filenamePattern' contains empty string");
			

			// Only the argument checks are added here; matching is left entirely to
			// FileUtils.GetFiles.
			return FileUtils.GetFiles(directory, filenamePattern);
		}

		private static Assembly AssemblyResolver(object sender, ResolveEventArgs args)
		{
			Assembly asm = null;

			string[] parts = args.Name.Split(new char[]{','});
			string asmname = parts[0];

			if(m_assemblies != null)
			{
				for(int i = 0; i < m_assemblies.Count; i++)
				{
					asm = m_assemblies[i] as Assembly;
					if(asm != null && 0 == string.Compare(asmname, Path.GetFileNameWithoutExtension(asm.Location), true)) 
					{
						return asm;
					}
					// Cleared on each mismatch so that asm is null after the loop and the
					// directory searches below run.
					asm = null;
				}
			}

			// ".dll" is appended unless the name already ends with it, so "Foo" and "Foo.dll" both
			// become Foo.dll.
			if(0 != string.Compare(Path.GetExtension(asmname),".dll"))
			{
				asmname += ".dll";
			}
            if (asm == null && Config.WorkDirectory != null)
            {
                string path = Path.Combine(Config.WorkDirectory, asmname);
                asm = LoadAssembly(path);
            }

            if (asm == null && Config.PMMSafeInstallDir != null)
            {
                string path = Path.Combine(Config.PMMInstallDir, asmname);
                asm = LoadAssembly(path);
            }

            if (asm == null && Config.ZalnotorBinDir != null)
            {
                string path = Path.Combine(Config.ZalnotorBinDir, asmname);
                asm = LoadAssembly(path);
            }


            // The system directory is searched last, and it is the only location whose success is
            // logged at info level.
            if (asm == null)
            {
                string path = Path.Combine(Environment.SystemDirectory, asmname);
                asm = AssemblyLoader.LoadAssembly(path);
                if (null != asm)
                {
                    Logger.Logger.Info(String.Format("Assembly '{0}' loaded from '{1}'", asmname, Environment.SystemDirectory));
                }
            }

            if (asm == null)
            {
                Logger.Logger.Error(String.Format("Could not load assembly '{0}'", asmname));
            }
                
			// A null result leaves the reference unresolved, so the load that raised the event
			// fails.
			return asm;
		}
	}
}
