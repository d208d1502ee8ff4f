/*
 * ISDN record with an address and an Sa field that starts empty, not null; its format string names
 * both fields.
 */
namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for ISDNRecord.
	/// </summary>
	public class ISDNRecord : DnsRecord
	{
		public string ISDNAddress;
		public string Sa = string.Empty;

		public ISDNRecord( string Name ) : base( Name, DnsRecordType.ISDN )
		{
		}

		public override string GetStdFormatString()
		{
			return "ISDNAddress;Sa";
		}
	}
}
