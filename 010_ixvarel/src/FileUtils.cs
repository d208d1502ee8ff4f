using System;
using System.IO;

namespace ixvarel
{
	/// <summary>
	/// File and folder helpers shared by the agent's libraries.
	/// </summary>
	public class FileUtils
	{
		/// <summary>
		/// Files of a folder matching a pattern, sorted by name; an empty list, never null,
		/// when the folder is missing.
		/// </summary>
		public static string[] GetFiles(string dir, string pattern)
		{
			if (!Directory.Exists(dir))
				return new string[0];
			string[] files = Directory.GetFiles(dir, pattern);
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			return files;
		}

		public static string[] GetFiles(string dir)
		{
			return GetFiles(dir, "*");
		}

		public static string[] GetDirectories(string dir)
		{
			string[] dirs = Directory.GetDirectories(dir);
			Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
			return dirs;
		}

		public static void CreateDirectory(string dir)
		{
			Directory.CreateDirectory(dir);
		}

		public static void CopyFile(string src, string dst)
		{
			File.Copy(src, dst, true);
		}

		public static void DeleteFile(string fileName)
		{
			if (File.Exists(fileName))
			{
				File.SetAttributes(fileName, FileAttributes.Normal);
				File.Delete(fileName);
			}
		}
	}
}
