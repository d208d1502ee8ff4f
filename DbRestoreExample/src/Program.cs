using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using DbMigrMng;

namespace DbRestoreExample
{
	/// <summary>
	/// Restores one database of a dump made by the database agent (the folder that holds
	/// DbMigrator/DbMigrator.xml) under a new name:
	/// DbRestoreExample.exe dumpFolder database newName dbType address login password
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 7)
			{
				Console.Error.WriteLine("usage: DbRestoreExample.exe dumpFolder database newName dbType address login password");
				return 2;
			}
			int errors = 0;
			Logger.Error_Registered += delegate(object userData, ixvarel.Logger.ErrorEventArgs e) { Console.Error.WriteLine(e.Error.InnerException == null ? e.Error.Message : e.Error.Message + ": " + e.Error.InnerException.Message); errors++; };

			DatabaseMigratorParameters dbParams = new DatabaseMigratorParameters();
			dbParams.DbType = args[3];
			dbParams.Address = args[4];
			dbParams.Login = args[5];
			dbParams.Password = args[6];
			DbMigrMng.DbMigrMng mng = new DbMigrMng.DbMigrMng();
			mng.CheckRestoreConnection(dbParams);

			DumpDescription dumpDesc = new DumpDescription(null, new MigrationParameters());
			dumpDesc.m_LocalTransformedDumpDirectory = args[0];
			CDumper dumper = new CDumper(dumpDesc);
			dumper.BeginRestoreDatabase(args[1]);
			try
			{
				dumper.RestoreDatabaseName = args[2];
				mng.RestoreDatabase(dumper, dumper.GetDatabaseUsers());
			}
			finally
			{
				dumper.EndRestoreDatabase();
			}
			if (errors > 0)
				return 1;
			Console.WriteLine("Restored {0} as {1}.", args[1], args[2]);
			return 0;
		}
	}
}
