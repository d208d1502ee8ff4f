/*
 * Restore scope: unknown, full, or limited to selected clients or domains.
 */
namespace psabackup {
	public enum RestoreType {
		Unknown,
		Full,
		ByClients,
		ByDomains
	};
}
