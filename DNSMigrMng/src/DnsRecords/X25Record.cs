/*
 * X25 record with a single PSDN address, which is also its only format string field.
 */
namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for X25Record.
	/// </summary>
	public class X25Record : DnsRecord
	{
		public string PSDNAddress;

		public X25Record( string Name ) : base( Name, DnsRecordType.X25 )
		{
		}

		public override string GetStdFormatString()
		{
			return "PSDNAddress";
		}
	}
}
