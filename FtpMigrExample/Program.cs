using System;
using System.IO;
using ForeignMigratorCore;
using FTPMigrMng;

namespace FtpMigrExample
{
	/// <summary>
	/// The caller's part of FTPMigrMng: loads the FTP providers, lists the FTP domains they find
	/// and backs up one domain into a dump folder.
	/// Usage: FtpMigrExample.exe [domain dumpFolder]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			int errors = 0;
			ForeignMigratorCore.Logger.Logger.Error_Registered += delegate(object o, ixvarel.Logger.ErrorEventArgs e)
			{
				errors++;
				Console.WriteLine("error: " + e.Error.Message);
			};

			FtpMigrMng mng = new FtpMigrMng();
			for (int i = 0; i < FtpProvider.ProviderCount; i++)
			{
				FtpProvider p = FtpProvider.GetProvider(i, false);
				Console.WriteLine("provider: {0}, available: {1}", p.DisplayName, p.Available);
			}

			mng.BackupDomainsList();
			Console.WriteLine(mng.GetDomainsListAsXml());

			if (args.Length == 2)
			{
				DumpDescription desc = new DumpDescription(null, new MigrationParameters());
				desc.m_RemoteNativeDumpDirectory = Path.GetFullPath(args[1]);
				mng.BackupFtpDomains(desc, new string[] { args[0] });
				Console.WriteLine("dump: " + Path.Combine(desc.m_RemoteNativeDumpDirectory, "FtpMigrator", "FtpMigrator.xml"));
			}
			return errors == 0 ? 0 : 1;
		}
	}
}
