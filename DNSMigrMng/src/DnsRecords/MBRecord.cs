namespace DNSMigrMng.DnsRecords
{
	/************************************************************************

 Query:
        <owner> [<class>] [ttl]      IN MB          <hostname>

 Files:
        ./dnsqueries/mb
************************************************************************/

	public class MBRecord : DefaultDNSRecord
	{
		/// <summary>
		/// Reading and writing come from DefaultDNSRecord, since an MB record holds one host name.
		/// </summary>
		public MBRecord(string Name) : base(Name, DnsRecordType.MB)
		{
		}
	}
}
