using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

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

		public static bool IsFileExists(string fileName)
		{
			return File.Exists(fileName);
		}

		public static bool IsDirectoryExists(string dir)
		{
			return Directory.Exists(dir);
		}

		/// <summary>
		/// Copies the files of srcDir, not its subfolders, into dstDir, overwriting.
		/// </summary>
		public static void CopyDirectoryFiles(string srcDir, string dstDir)
		{
			foreach (string file in GetFiles(srcDir))
				CopyFile(file, Path.Combine(dstDir, Path.GetFileName(file)));
		}

		/// <summary>
		/// A folder that is a link (junction or symbolic link) to another one.
		/// </summary>
		public static bool IsReparseDir(string dir)
		{
			return Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0;
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buffer, int size);

		/// <summary>
		/// The folder a link folder points to, as stored in the link (readlink).
		/// </summary>
		public static string GetReparseDirTarget(string dir)
		{
			byte[] buffer = new byte[4096];
			int length = readlink(dir.TrimEnd(Path.DirectorySeparatorChar), buffer, buffer.Length);
			if (length < 0)
				throw new IOException("Cannot read the link " + dir + " (error " + Marshal.GetLastWin32Error() + ")");
			return Encoding.UTF8.GetString(buffer, 0, length);
		}

		/// <summary>
		/// The path of path relative to baseDir, with ".." for each level above baseDir; "" for
		/// baseDir itself. Names compare without case, as on Windows.
		/// </summary>
		public static string ReletivePath(string baseDir, string path)
		{
			char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string[] from = Path.GetFullPath(baseDir).Split(separators, StringSplitOptions.RemoveEmptyEntries);
			string[] to = Path.GetFullPath(path).Split(separators, StringSplitOptions.RemoveEmptyEntries);
			int common = 0;
			while (common < from.Length && common < to.Length && String.Compare(from[common], to[common], true) == 0)
				common++;
			string[] parts = new string[from.Length - common + to.Length - common];
			for (int i = common; i < from.Length; i++)
				parts[i - common] = "..";
			Array.Copy(to, common, parts, from.Length - common, to.Length - common);
			return String.Join(Path.DirectorySeparatorChar.ToString(), parts);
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
