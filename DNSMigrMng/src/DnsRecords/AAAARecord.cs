namespace DNSMigrMng.DnsRecords
{

/************************************************************************
2.4. AAAA Record

The AAAA resource record is specified in [9]. No changes to it are needed
other than to update the value of the TYPE field.

 Query:

        <owner> [<class>] [ttl] IN AAAA    <IP Address>

 Files:
        ./dnsqueries/aaaa
************************************************************************/
	public class AAAARecord : DnsRecord
	{
		/// <summary>
		/// The address is kept as text, so ApplyIpMap matches and replaces it by exact string.
		/// </summary>
		public string IPV6Adress;
		
		public AAAARecord(string Name) : base(Name, DnsRecordType.AAAA)
		{
		}

		public override string GetStdFormatString()
		{
			return "IPV6Adress;";
		}

	}
}
