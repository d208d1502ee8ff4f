/*
 * MX record with a 16-bit Preference and a MailServer; the format string names these fields in
 * that order.
 */
namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for MXRecord.
	/// </summary>
	public class MXRecord : DnsRecord
	{
		public ushort Preference;
		public string MailServer;

		public MXRecord( string Name ) : base( Name, DnsRecordType.MX )
		{
		}

		public override string GetStdFormatString()
		{
			return "Preference;MailServer";
		}
	}
}
