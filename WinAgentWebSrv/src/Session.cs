/*
 * Manages migration sessions on disk and in memory. Each session is a folder under the install
 * folder's Sessions directory, holding a serialized sid record, one binary-serialized dump
 * description per platform, and log files. Each opened session gets its own application domain,
 * tracked in a hashtable kept in the current domain's data under a lock, and that domain caches
 * the session's WinAgentImpl. OpenSession creates the folder and domain on demand, CloseSession
 * unloads the domain and deletes the files, and the remaining methods list files or return byte
 * ranges. Paths built from caller-supplied names go through combineInFolder.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Policy;
using WinAgent;
using WinAgentWebIntf;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using BinaryFormatter = System.Runtime.Serialization.Formatters.Binary.BinaryFormatter;
using IFormatter = System.Runtime.Serialization.IFormatter;
using System.Web;

namespace WinAgentWebSrv
{
	/// <summary>
	/// Summary description for Session.
	/// </summary>
	public class Session
	{
		/// <summary>
		/// Return session folder.
		/// </summary>
		public static string SessionFolder
		{
			get
			{
				return Path.Combine(InstallFolder, "Sessions");
			}
		}

		/// <summary>
		/// Return install folder.
		/// </summary>
		public static string InstallFolder
		{
			get
			{
				// The physical root path of the hosting web application; session domains also load
				// their assemblies from under it.
				return HttpRuntime.AppDomainAppPath;
			}
		}

		/// <summary>
		/// Determinate existing of session by SessionId.
		/// </summary>
		/// <param name="sid">SessionId</param>
		/// <returns>true if session exists.</returns>
		public static bool IsSessionExists(string sid)
		{
			// A session exists exactly when its folder does; the sid file is not checked here.
			return Directory.Exists(getSessionFolder(sid));
		}

		#region private class fields and methods

		private const string SESSION_LIST = "SessionList";
		private const string SESSION_AGENT = "SessionAgent";
		/// <summary>
		/// Upper bound in bytes for one chunk returned by getFileInfo; negative or larger requested
		/// lengths are clamped to it.
		/// </summary>
		private const int MAX_PACKET_SIZE = 1044480;
		// Guards the session map, which concurrent requests read and change.
		private static readonly object s_sessionsLock = new object();

		#region getDumpFileName
		private static string getDumpFileName(string SessionId, string PlatformId)
		{
			// Named after the platform id with a .dump extension inside the session folder.
			return combineInFolder(getSessionFolder(SessionId), PlatformId + ".dump");
		}
		#endregion

		#region combineInFolder
		/// <summary>
		/// Combine folder and relative name, ensuring the result stays inside the folder.
		/// </summary>
		/// <param name="folder">base folder</param>
		/// <param name="name">relative name</param>
		/// <returns>combined path</returns>
		private static string combineInFolder(string folder, string name)
		{
			string combined = Path.Combine(folder, name);
			string basePath = Path.GetFullPath(folder);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				basePath += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(combined);
			// Full paths are compared against the base with a trailing separator, so parent
			// escapes and sibling folders sharing a prefix are both rejected. For example, base
			// C:\s with name ..\s2\f resolves to C:\s2\f, which does not start with C:\s\, so it
			// throws.
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Path is outside of the allowed folder", name);
			// Returns the combined path, not the normalized full path used for the check.
			return combined;
		}
		#endregion

		#region getSessionFolder
		/// <summary>
		/// Return session folder name
		/// </summary>
		/// <param name="sid">Session Id</param>
		/// <returns>sessionfolder name</returns>
		private static string getSessionFolder(string sid)
		{
			// Null and empty ids are rejected before any path is built; other ids still go through
			// combineInFolder.
			if(sid == null)
				throw new ArgumentNullException("Session Id");
			if(sid==string.Empty)
				throw new ArgumentException("Session Id");
			return combineInFolder(SessionFolder, sid);
		}
		#endregion
		#region objectDeserialize
		private static object objectDeserialize(string fileName)
		{			
			IFormatter formatter = new BinaryFormatter();
			using(Stream reader = File.OpenRead(fileName))			
			{
				return formatter.Deserialize(reader);
			}
		}
		#endregion


		#region objectSerialize
		private static void objectSerialize(string fileName, object obj)
		{			
			IFormatter formatter = new BinaryFormatter();
			using(Stream writer = File.Create(fileName))			
			{
				formatter.Serialize(writer, obj);
			}
		}
		#endregion
		#endregion

		#region CloseSession
		/// <summary>
		/// CloseSession
		/// </summary>
		/// <param name="SessionId"></param>
		public static void CloseSession(string SessionId)
		{
			try
			{
				lock (s_sessionsLock)
				{
					// The map is absent when no session was opened in this domain, and then only
					// the files are removed.
					Hashtable list = AppDomain.CurrentDomain.GetData(SESSION_LIST) as Hashtable;
					if (list != null && list.ContainsKey(SessionId))
					{
						AppDomain domain = list[SessionId] as AppDomain;
						if (domain != null)
						{
							// Unloading the domain discards the cached WinAgentImpl along with it.
							AppDomain.Unload(domain);
						}
						list.Remove(SessionId);
					}
				}
			}
			catch(Exception ex)
			{
				// Errors in domain cleanup are handled so that file deletion below still runs.
				Msc.HandleException(ex);
			}
			// Outside the try blocks, so a null or empty id throws here.
			string fname = getSessionFolder(SessionId);
			if (Directory.Exists(fname))
			{
				try
				{
					Logger.Debug("delete dumps");
					string[] files = Directory.GetFiles(fname, "*.dump");
					foreach(string f in files)
					{
						try
						{
							// Each description is read only for its remote dump directory. The
							// non-recursive Directory.Delete fails unless that directory is empty,
							// and failures are handled per file so the rest continue.
							DumpDescription dd = (DumpDescription)objectDeserialize(f);
							if (dd.m_RemoteNativeDumpDirectory != null)
							{
								Logger.Debug("Delete dump directory:" + dd.m_RemoteNativeDumpDirectory);
								Directory.Delete(dd.m_RemoteNativeDumpDirectory);
							}
						}
						catch(Exception ex)
						{
							Msc.HandleException(ex);
						}
					}
				}
				catch(Exception ex)
				{
					Msc.HandleException(ex);
				}
				Logger.Debug("delete session folder:" + fname);
				try
				{
					// Recursive, removing the dump and log files together with the folder.
					Directory.Delete(fname, true);
				}
				catch(Exception ex)
				{
					Msc.HandleException(ex);
				}
			}
		}
		#endregion
		#region SessionList
		public static MigrationSession[] SessionList
		{
			get
			{
				ArrayList list = new ArrayList();
				if (Directory.Exists(SessionFolder))
				{
					string[] dirs = Directory.GetDirectories(SessionFolder);
					foreach(string sid in dirs)
					{
						try
						{
							// A folder counts as a session only if it holds a sid file. Folders
							// without one are deleted non-recursively, which fails unless they are
							// empty, and are left out of the list.
							string fname = Path.Combine(sid, "sid");
							if (File.Exists(fname))
							{
								MigrationSession info = (MigrationSession)objectDeserialize(fname);
								// The id comes from the folder name, overriding the serialized
								// value.
								info.SessionId = Path.GetFileName(sid);
								list.Add(info);
							}
							else
							{
								Directory.Delete(sid);
							}
						}
						catch(Exception ex)
						{
							Msc.HandleException(ex);
						}
					}
				}
				return (MigrationSession[])list.ToArray(typeof(MigrationSession));
			}
		}
		#endregion

		#region OpenSession
		/// <summary>
		/// Open exists session
		/// </summary>
		/// <param name="SessionId">Session Id</param>
		/// <returns>sessionfolder name</returns>
		public static WinAgentImpl OpenExistSession(string SessionId)
		{
			// A missing folder raises ApplicationException instead of creating a session.
			if (IsSessionExists(SessionId))
				return OpenSession(SessionId, null);
			throw new ApplicationException(string.Format("Cannot find session with id '{0}'.", SessionId));
		}

		/// <summary>
		/// Open new Session
		/// </summary>
		/// <param name="SessionId">Session Id</param>
		/// <returns>sessionfolder name</returns>
		public static WinAgentImpl OpenSession(string SessionId, string Description)
		{
			// Only the first open writes the sid record with the description and start time; for
			// an existing folder, Description is ignored.
			if (!Directory.Exists(getSessionFolder(SessionId)))
			{
				Logger.Debug("Create sid directory", getSessionFolder(SessionId));
				Directory.CreateDirectory(getSessionFolder(SessionId));
				MigrationSession info = new MigrationSession();
				info.SessionId = SessionId;
				info.Description = Description;
				info.StartDate = DateTime.Now.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo.RFC1123Pattern);
				objectSerialize(Path.Combine(getSessionFolder(SessionId), "sid"), info);
			}
			AppDomainSetup ads = new AppDomainSetup();
			// Session domains resolve assemblies from the install folder's bin subfolder.
			ads.ApplicationBase = InstallFolder;
			ads.PrivateBinPath = "bin";			
			
			AppDomain dom = null;
			try
			{
				lock (s_sessionsLock)
				{
					// The map is kept in the current domain's data slot, so it is shared by every
					// service instance in this domain. It is created lazily and stored back only
					// when a domain is added.
					Hashtable list = AppDomain.CurrentDomain.GetData(SESSION_LIST) as Hashtable;
					if (list == null)
					{
						list = new Hashtable();
					}
					if (list.ContainsKey(SessionId))
					{
						dom = list[SessionId] as AppDomain;
					}
					if (dom == null)
					{
						Logger.Debug("Create new domain", SessionId);
						// The new domain is named after the session id.
						dom = AppDomain.CreateDomain(SessionId, null, ads);
						list.Add(SessionId, dom);
						AppDomain.CurrentDomain.SetData(SESSION_LIST, list);
						Logger.Debug("Domain created", SessionId);
					}
					else
					{
						Logger.Debug("Domain exist for sid", SessionId);
					}
				}
				// The agent is cached in the session domain's data, so later opens return the same
				// instance. It is created and given the session folder only on first use.
				WinAgentImpl wa = dom.GetData(SESSION_AGENT) as WinAgentImpl;
				if (wa == null)
				{
					Logger.Debug("Create new WinAgentImpl", SessionId);
					wa = (WinAgentImpl) dom.CreateInstanceAndUnwrap("WinAgent",
						"WinAgent.WinAgentImpl", null);
					wa.Init(getSessionFolder(SessionId));
					dom.SetData(SESSION_AGENT, wa);
					Logger.Debug("WinAgentImpl created", SessionId);
				}
				else
				{
					Logger.Debug("WinAgentImpl was found", SessionId);
				}
				return wa;
			}
			catch(Exception ex)
			{
				Msc.HandleException(ex);
				// Any failure is handled and then rethrown wrapped in ApplicationException, with
				// the original exception as inner exception.
				throw new ApplicationException("Cannot create session!", ex);
			}
		}
		#endregion


		#region GetDumpDescription, SaveDumpDescription
		public static DumpDescription GetDumpDescription(string SessionId, string PlatformId)
		{
			string fileName = getDumpFileName(SessionId, PlatformId);
			if (File.Exists(fileName))
			{
				// When no file exists, a fresh description with default parameters is returned and
				// nothing is written until SaveDumpDescription runs.
				return (DumpDescription)objectDeserialize(fileName);
			}
			else
				return new DumpDescription(PlatformId, new MigrationParameters());
		}

		public static void SaveDumpDescription(DumpDescription dumpDesc, string SessionId, string PlatformId)
		{
			string fileName = getDumpFileName(SessionId, PlatformId);
			// File.Create overwrites any previous description for this platform.
			objectSerialize(fileName, dumpDesc);
		}
		#endregion

		#region GetSessionLogFiles
		public static string[] GetSessionLogFiles(string SessionId)
		{
			ArrayList res = new ArrayList();
			string[] list = Directory.GetFiles(getSessionFolder(SessionId), "*.txt");
			foreach(string t in list)
			{
				res.Add(Path.GetFileName(t));
			}
			return (string[])res.ToArray(typeof(string));
		}
		#endregion

		#region GetPlatformDumpFiles
		public static string[] GetPlatformDumpFiles(string SessionId, string PlatformId)
		{
			ArrayList res = new ArrayList();
			AgentInfo ai = new AgentInfo(SessionId, PlatformId);
			// Any missing link (no description, no directory set, or a directory that does not
			// exist) yields an empty array.
			if (ai.DumpDesc != null && ai.DumpDesc.m_RemoteNativeDumpDirectory != null && Directory.Exists(ai.DumpDesc.m_RemoteNativeDumpDirectory))
			{
				res.AddRange(getFiles(ai.DumpDesc.m_RemoteNativeDumpDirectory, "*.*"));
				for(int i = 0; i < res.Count; i++)
				{
					// Paths are made relative to the dump directory. For example, with directory
					// D:\dump, the file D:\dump\a\b.bin becomes a\b.bin after the leading
					// separator is cut.
					string f = res[i].ToString().Substring(ai.DumpDesc.m_RemoteNativeDumpDirectory.Length);
					if (f.StartsWith(Path.DirectorySeparatorChar.ToString())) // Cut root directory
					{
						f = f.Substring(1);
					}
					res[i] = f;
				}
			}
			return (string[])res.ToArray(typeof(string));
		}
		#endregion

		#region getSubFiles
		/// <summary>
		/// Depth-first: a folder's own files come before those of its subfolders.
		/// </summary>
		private static string[] getFiles(string Path, string Mask)
		{
			ArrayList res = new ArrayList();
			string[] list = Directory.GetFiles(Path, Mask);
			res.AddRange(list);
			string[] subdirs = Directory.GetDirectories(Path);
			foreach(string subdir in subdirs)
			{
				res.AddRange(getFiles(subdir, Mask));
			}
			return (string[])res.ToArray(typeof(string));
		}
		#endregion

		#region getFileInfo
		private static WinAgentWebIntf.BinaryFileInfo getFileInfo(string FileName, int Offset, int Length)
		{
			if (File.Exists(FileName))
			{
				using(FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					
					// A negative offset reads from the start of the file.
					if (Offset < 0) Offset = 0;
					if (Length < 0 || Length > MAX_PACKET_SIZE) Length = MAX_PACKET_SIZE;

					WinAgentWebIntf.BinaryFileInfo subres = new WinAgentWebIntf.BinaryFileInfo();
					
					subres.FullLength = fs.Length;
					long subread = 0;
					// An offset at or past the end gives no Body and PacketLength 0. For example,
					// a 3000-byte file read at offset 2048 with length 4096 returns 952 bytes.
					if (Offset < subres.FullLength) // File is not EOF
					{
						fs.Position = Offset;
						subread = fs.Length - fs.Position;
						if (subread > Length) subread = Length;
						if (subread > 0)
						{
							subres.Body = new byte[subread];
							// Read may return fewer bytes than requested, and PacketLength uses
							// the count actually read, not the array size.
							subread = fs.Read(subres.Body, 0, (int)subread);
						}
					}
					subres.PacketLength = (int)subread;
					subres.PacketOffset = Offset;
					return subres;
				}
			}
			else
				throw new FileNotFoundException("Cannot transmit file", FileName);
		}
		#endregion

		#region GetSessionLogFile
		public static WinAgentWebIntf.BinaryFileInfo GetSessionLogFile(string SessionId, string FileName, int Offset, int Length)
		{
			// The log file name must resolve inside the session folder, otherwise
			// ArgumentException is thrown.
			return getFileInfo(combineInFolder(getSessionFolder(SessionId), FileName), Offset, Length);
		}
		#endregion

		#region GetDumpFile
		public static WinAgentWebIntf.BinaryFileInfo GetDumpFile(string SessionId, string PlatformId, string FileName, int Offset, int Length)
		{
			AgentInfo ai = new AgentInfo(SessionId, PlatformId);
			if (ai.DumpDesc != null && ai.DumpDesc.m_RemoteNativeDumpDirectory != null && Directory.Exists(ai.DumpDesc.m_RemoteNativeDumpDirectory))
			{
				// The requested name must resolve inside the dump directory; relative names match
				// those returned by GetPlatformDumpFiles.
				string fname = combineInFolder(ai.DumpDesc.m_RemoteNativeDumpDirectory, FileName);
				return getFileInfo(fname, Offset, Length);
			}
			else
				throw new FileNotFoundException("Cannot transmit dump file", FileName);
		}
		#endregion


	}
}
