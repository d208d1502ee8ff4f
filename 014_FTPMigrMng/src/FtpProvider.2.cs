using System;

namespace FTPMigrMng
{
	/// <summary>
	/// Capabilities combine, e.g. 0x03 means domain list and backup.
	/// </summary>
	[Flags]
	public enum FTPProviderFlags
	{
		///<summary>Provider can return list of domains</summary>
		CanDomainList	= 0x00000001,
		///<summary>Provider can backup settings</summary>
		CanBackup		= 0x00000002,
		///<summary>Provider can restore settings</summary>
		CanRestore		= 0x00000004,
		///<summary>Provider can check existing of exact domain</summary>
		CanCheckDomain	= 0x00000008
	}

	/// <summary>
	/// Not flags: one option applies, and 0 (Migrate) is the default.
	/// </summary>
	public enum AnonymousFTPMigration
	{
		Migrate			= 0x00000000,
		CreateUser		= 0x00000001,
		CreateFTPUser	= 0x00000002
	}

	public enum ExistingContentMigration
	{
		Overwrite		= 0x00000000,
		Skip			= 0x00000001,
		NewFileName		= 0x00000002,
		NewFolderName	= 0x00000003
	}
}
