/*
 * Static helpers for SQL Server connection work: escaping connection-string values, normalizing
 * and classifying host names, and querying a live SqlConnection for file registration, instance
 * name and product version. The query helpers need an already open connection, and no method keeps
 * state between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using ixvarel;

namespace ixvarel {
public class SqlUtils
{
    public static string escapeConString(string arg)
    {
        if(arg == null) return arg;
        // Backslashes are doubled before semicolons are escaped, so the new escape backslashes are
        // not doubled again; e.g. a;b\c becomes a\;b\\c.
        return arg.Replace("\\", "\\\\").Replace(";", "\\;");
    }

    public static bool IsLocalhostMSSQL(string hostName)
    {
        // Drops the instance part after a backslash, then any port after a comma, e.g.
        // myhost\SQLEXPRESS,1433 becomes myhost.
        string host = hostName.IndexOf('\\') > -1 ? hostName.Substring(0, hostName.IndexOf('\\')) : hostName;
        if (host.Contains(",")) host = host.Substring(0, host.IndexOf(','));
        // Dot, empty and (local), case-insensitive, are SQL Server shorthands for this machine;
        // other names go to the general localhost check.
        if (host == "." || host == "" || String.Compare(host, "(local)", true) == 0) return true;

        return ConnectionParameters.IsLocalhost(host);
    }

    public static string PrepareMsSqlHostName(string hostName)
    {
        if(hostName == null || hostName == "")
        {
            hostName = "localhost";
        }
        // A bare instance name such as \SQLEXPRESS gets a dot prefix, giving .\SQLEXPRESS on the
        // local server.
        if(hostName.IndexOf('\\') == 0)
        {
            hostName = "." + hostName;
        }
        return hostName;
    }

    public static bool IsFileExistsInRemoteSql(SqlConnection con, string path, bool useMssql2kCompatibilityMode)
    {
        SqlCommand cmd = con.CreateCommand();
        // sysaltfiles is the SQL Server 2000 catalog; later servers expose the same file list
        // through sys.master_files.
        if (useMssql2kCompatibilityMode)
        {
            cmd.CommandText = string.Format("select name from master.dbo.sysaltfiles where filename = @path", path);
        }
        else
        {
            cmd.CommandText = string.Format("select name from master.sys.master_files where physical_name = @path", path);
        }
        cmd.Parameters.Add("path", SqlDbType.NVarChar, 260).Value = path;
        using (SqlDataReader rdr = cmd.ExecuteReader())
        {
            // True when at least one row matches, meaning the server already has a database file
            // at that physical path.
            return rdr.Read();
        }
    }

    public static string GetMsSqlInstanceName(SqlConnection con)
    {
        string ret = null;
        SqlCommand cmd = new SqlCommand("SELECT SERVERPROPERTY('InstanceName')", con);
        SqlDataReader rdr = cmd.ExecuteReader();
        // SERVERPROPERTY yields NULL for the default instance, so the result is then null.
        while (rdr.Read())
        {
            ret = rdr.IsDBNull(0) ? null : rdr.GetString(0);
        }
        rdr.Close();
        return ret;
    }

    public static string GetMsSqlVersion(SqlConnection con)
    {
        string ret = null;
        SqlCommand cmd = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", con);
        SqlDataReader rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            ret = rdr.IsDBNull(0) ? null : rdr.GetString(0);
        }
        rdr.Close();
        return ret;
    }

    public static String FixPathStructure(string path)
    {
	if(path == null) return null;
	// Collapses doubled backslashes, e.g. C:\\data\\x.mdf becomes C:\data\x.mdf.
	return path.Replace("\\\\","\\");
    }
}


}
