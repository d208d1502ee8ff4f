/*
 * Declares the kinds of dump operation and two delegate types, each taking a DumpEnv, for
 * load-side and save-side hooks.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace psabackup {
	public enum DumpOperation { SaveToDump, LoadFromDatabase, StopDump, ResolveLinks, PrepareSaving };

	public delegate void PostLoadDatabase( DumpEnv env );
	public delegate void PreSaveDump( DumpEnv env );

}
