namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for MGRecord.
	/// </summary>
	public class MGRecord : DefaultDNSRecord
	{
		/// <summary>
		/// All data handling comes from DefaultDNSRecord, with the type fixed to MG.
		/// </summary>
		public MGRecord(string Name) : base( Name, DnsRecordType.MG )
		{
		}
	}
}
