namespace DNSMigrMng.DnsRecords
{

/************************************************************************
 The AFSDB resource record has the following format:

 Query:

        <owner> [<class>] [ttl] IN AFSDB   <SubType> <domain name>

 Files:
        ./dnsqueries/afsdb
************************************************************************/

	public class AFSDBRecord : DnsRecord
	{
		public short  SubType;

		public string Host;

		public AFSDBRecord(string Name) : base(Name, DnsRecordType.AFSDB)
		{
		}

		public override string GetStdFormatString()
		{
			// Field order follows the AFSDB text form, subtype then host name.
			return "SubType;Host";
		}
	}
}
