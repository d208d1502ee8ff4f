namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for CNAMERecord.
	/// </summary>
	public class CNAMERecord : DefaultDNSRecord
	{
		/// <summary>
		/// All data handling comes from DefaultDNSRecord, with the type fixed to CNAME.
		/// </summary>
		public CNAMERecord( string Name ) : base( Name, DnsRecordType.CNAME )
		{
		}
	}
}
