/*
 * Each user type is a distinct bit of an int, so types can be combined; IsUndefined is 1 << 10 =
 * 1024.
 */
using System.Data.SqlClient;
using System.Security.AccessControl;
using System.Security.Principal;

namespace psabackup {
	public enum UserType : int {
		IsAdmin = 1 << 0
		,
		IsReseller = 1 << 1
		,
		IsClient = 1 << 2
		,
		IsDomain = 1 << 3
		,
		IsMailUser = 1 << 4
		,
		IsUndefined = 1 << 10
	}

}
