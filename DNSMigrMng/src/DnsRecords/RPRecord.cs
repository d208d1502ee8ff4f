/*
 * RP record holding a mailbox name and a text name; the format string lists both fields.
 */
namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for RPRecord.
	/// </summary>
	public class RPRecord : DnsRecord
	{
		public string MboxDname;
		public string TxtDname;

		public RPRecord( string Name ) : base( Name, DnsRecordType.RP )
		{
		}

		public override string GetStdFormatString()
		{
			return "MboxDname;TxtDname";
		}
	}
}
