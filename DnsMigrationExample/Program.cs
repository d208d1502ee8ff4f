using System;
using System.Collections.Specialized;
using System.IO;
using System.Security;
using DNSMigrMng;
using ForeignMigratorCore;
using ixvarel.Logger;

namespace DnsMigrationExample
{
	/// <summary>
	/// Backs up the zones of one BIND configuration into a dump and restores them, with an IP
	/// map, into another:
	///   DnsMigrationExample.exe source/named.conf target/named.conf dumpdir [old=new ...] [zone ...]
	/// Zones named on the command line are backed up beside those the source configuration lists.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: DnsMigrationExample.exe source/named.conf target/named.conf dumpdir [old=new ...] [zone ...]");
				return 2;
			}
			string dumpDir = Path.GetFullPath(args[2]);
			Directory.CreateDirectory(dumpDir);
			ForeignMigratorCore.Logger.Logger.AddLogWriter(new TraceFileLogWriter("DnsMigrator", Path.Combine(dumpDir, "DnsMigrator.log")));
			ForeignMigratorCore.Logger.Logger.Error_Registered += (o, e) => Console.Error.WriteLine("error: " + e.Error.Message);

			DumpDescription desc = new DumpDescription("Bind", new MigrationParameters());
			desc.m_RemoteNativeDumpDirectory = desc.m_LocalTransformedDumpDirectory = dumpDir;
			StringDictionary ipMap = new StringDictionary();
			DnsMigrMng mng = new DnsMigrMng();

			UseConfiguration(args[0], dumpDir);
			mng.BackupZonesList();
			for (int i = 3; i < args.Length; i++)
			{
				string[] pair = args[i].Split('=');
				if (pair.Length == 2)
					ipMap[pair[0]] = pair[1];
				else
					mng.AddDnsZone(args[i]);
			}
			mng.BackupDnsZones(desc);
			Console.WriteLine("zones: " + String.Join(" ", mng.GetDnsZones(true)));
			Console.WriteLine("dump: " + Path.Combine(dumpDir, "DnsMigrator", "DnsMigrator.xml"));

			UseConfiguration(args[1], dumpDir);
			mng.RestoreDnsZonesFromDump(desc, null, ipMap);
			Console.WriteLine("restored into: " + args[1]);
			return 0;
		}

		/// <summary>
		/// Points the "Bind" provider at a configuration (the settings DNS.config would hold) and
		/// loads the providers again. The target's old files are saved under dumpdir/OldBackups.
		/// </summary>
		static void UseConfiguration(string namedConf, string dumpDir)
		{
			DnsMigratorConfig.ReadConfig(String.Format("<Platform><Providers><Provider idString=\"Bind\" NamedConf=\"{0}\"/></Providers><ExistingDNS BackupDir=\"{1}\"/></Platform>",
				SecurityElement.Escape(Path.GetFullPath(namedConf)), SecurityElement.Escape(Path.Combine(dumpDir, "OldBackups"))));
			DnsMigrMng.ReloadProviders();
		}
	}
}
