/*
 * Models an FTP user with limits and virtual folders, the FtpUsers collection that keeps user
 * names unique without regard to case, and the flag enum describing folder rights. FtpDomain.Write
 * and Read store these objects in the dump XML. A user's root access is the union of the rights of
 * folders whose virtual name is empty.
 */
using System;
using System.Collections;

namespace FTPMigrMng
{
	/// <summary>
	/// File rights use the low bits and directory rights start at 0x100. Combinations such as
	/// FullAccessFile (0x1F) and FulLAccessDir (0x700) can therefore be ORed without overlap.
	/// InheritSubDirs is not part of FulLAccessDir.
	/// </summary>
	[Flags]
	public enum FtpVirtuaFolderAccess
	{
		None	= 0x00000000,

		ReadFile		= 0x00000001,

		//zabiranie file, zapis' file, update file
		WriteFile		= 0x00000002,

		ReadWriteFile	= WriteFile | ReadFile,

		AppendFile		= 0x00000004,

		// файл можливо видалиться
		DeleteFile		= 0x00000008,

		//file mozna zapyskat
		ExecuteFile		= 0x00000010,

		//согласованый вместе полный доступ к файлам
		FullAccessFile	= ReadFile | WriteFile | AppendFile | DeleteFile | ExecuteFile,

		ListDir			= 0x00000100,
		
		CreateDir		= 0x00000200,

		DeleteDir		= 0x00000400,

		//применить действие ко всем подкаталогам, но не к файлам
		InheritSubDirs	= 0x00000800,
		//полный доступ к каталогам
		FulLAccessDir	= ListDir | CreateDir | DeleteDir
	}



	public class FtpUser
	{
		public const string ANONYMOUS_USER = "Anonymous";
		private string		m_name;
		private string		m_password;
		private bool		m_windowsUser;
		private long		m_diskQuota;
		private int			m_maxSimultaneousConnections;
		private	long		m_maxDownloadBandwidth;
		private ArrayList	m_vFolders = new ArrayList();

		public FtpUser(string Name, string Password)
		{
			// An empty name is also rejected with ArgumentNullException. The Name setter does not
			// repeat this check.
			if(Name==null ||Name==string.Empty)
				throw new ArgumentNullException("Name");
			m_name = Name;
			m_password = Password;
		}

		public string Name{get{return m_name;}set{m_name=value;}}
		/// <summary>
		/// Empty and null passwords read the same, since both yield null.
		/// </summary>
		public string Password{get{return (m_password==string.Empty?null:m_password);}set{m_password=value;}}
		public bool IsAnonymous{get{return string.Compare(Name, ANONYMOUS_USER, true)==0;}}
		public bool IsWindowsUser{get{return m_windowsUser;}set{m_windowsUser=value;}}
		/// <summary>
		/// Negative quotas are clamped, so -5 is stored as 0.
		/// </summary>
		public long DiskQuota{get{return m_diskQuota;}set{m_diskQuota=value;if(m_diskQuota<0) m_diskQuota=0;}}
		public int  MaxSimultaneousConnections{get{return m_maxSimultaneousConnections;}set{m_maxSimultaneousConnections=value;}}
		public long MaxDownloadBandwidth{get{return m_maxDownloadBandwidth;}set{m_maxDownloadBandwidth=value;}}
	
		public int GetVirtualFolderCount()
		{
			return m_vFolders.Count;
		}

		public FtpVirtuaFolder GetFtpVirtuaFolder(int Index)
		{
			return (FtpVirtuaFolder)m_vFolders[Index];
		}

		public void AddFtpVirtuaFolder(FtpVirtuaFolder folder)
		{
			if(folder==null)
				throw new ArgumentNullException("folder");
			m_vFolders.Add(folder);
		}

		public void ClearVirtualFolders()
		{
			m_vFolders.Clear();
		}

		public override string ToString()
		{
			return m_name;
		}

		/// <summary>
		/// ORs the rights of every folder with an empty virtual name; for example, root entries
		/// with ReadFile and ListDir give 0x101. Folders with a null name do not count, and a user
		/// with no root folder gets None.
		/// </summary>
		public FtpVirtuaFolderAccess GetRootFolderAccess()
		{
			FtpVirtuaFolderAccess access = FtpVirtuaFolderAccess.None;

			for(int i=0; i<this.GetVirtualFolderCount(); i++)
			{
				FtpVirtuaFolder folder = this.GetFtpVirtuaFolder(i);
				if(folder.m_VirtualName==string.Empty)
					access |=folder.m_FolderAccess;
			}

			return access;
		}
	}

	///<summary>Contains collection of FtpUsers</summary>
	///<remarks>
	///Collection class is shareble between .NET Remoting clients 
	///because all method calls passed by value   
	///</remarks>
	public class FtpUsers
	{
		private ArrayList m_users = new ArrayList();

		public int Count{get{return m_users.Count;}}
		public FtpUser this[int Index]{get{return (FtpUser)m_users[Index];}}

		public void Clear()
		{
			m_users.Clear();
		}
		/// <summary>
		/// Creates anonymous user
		/// </summary>
		/// <returns>created user</returns>
		public FtpUser AddAnonymous()
		{
			FtpUser user = this.Add(FtpUser.ANONYMOUS_USER,string.Empty);
			return user;
		}
		/// <summary>
		/// Add user which exist as Windows user
		/// </summary>
		/// <param name="Name">user name</param>
		/// <returns></returns>
		public FtpUser AddWindowsUser(string Name)
		{
			// An existing user, found without regard to case, is reused and only marked as a
			// Windows user, keeping its password.
			FtpUser user = this.Find(Name);
			if(user== null)
			{
				user = new FtpUser(Name,string.Empty);
				this.Add(user);
			}
			user.IsWindowsUser = true;
			return user;
		}


		/// <summary>
		/// Add(USER)
		/// </summary>
		/// <param name="Name">Login</param>
		/// <param name="Password">password</param>
		/// <returns>User</returns>
		public FtpUser Add(string Name, string Password)
		{
			// When the name is already present, returns the existing user unchanged and ignores
			// the given password.
			FtpUser user = Find(Name);
			if(user == null)
			{
				user = new FtpUser(Name,Password);
				Add(user);
			}
			return user;
		}


		public void Add(FtpUser user)
		{
			if(user==null)
				throw new ArgumentNullException("user");
			// Unlike Add(string, string), a duplicate name here throws.
			if(Find(user.Name)!=null)
				throw new Exception(string.Format("User '{0}' already exist!",user.Name));

			m_users.Add(user);
		}

		public FtpUser Find(string Name)
		{
			if(Name==null)
				throw new ArgumentNullException("Name");
			foreach(FtpUser user in m_users)
				if(string.Compare(user.Name,Name,true)==0)
					return user;

			return null;
		}
		public FtpUser FindAnonymous()
		{
			return Find(FtpUser.ANONYMOUS_USER);
		}
	}



	public class FtpVirtuaFolder
	{
		public string m_VirtualName;
		public string m_DumpPath;
		public FtpVirtuaFolderAccess m_FolderAccess;
		public FtpVirtuaFolder(FtpVirtuaFolder folder)
	:this(folder.m_VirtualName, folder.m_DumpPath, folder.m_FolderAccess)
		{}

		public FtpVirtuaFolder(){}

		public FtpVirtuaFolder(string VirtualName, string DumpPath, FtpVirtuaFolderAccess Access)
		{
			m_VirtualName = VirtualName;
			m_DumpPath = DumpPath;
			m_FolderAccess = Access;
		}

		/// <summary>
		/// Only an empty string counts as root; a null virtual name does not.
		/// </summary>
		public bool IsRoot{get{return string.Empty == m_VirtualName;}}
	}
}
