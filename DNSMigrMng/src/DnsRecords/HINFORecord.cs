namespace DNSMigrMng.DnsRecords
{

/************************************************************************
 The HINFO RR is used to acquire general information about a
 host.  The main use is for protocols such as FTP that can use
 special procedures when talking between machines or operating
 systems of the same type.

 Query:

        <owner> [<class>] [ttl]      IN HINFO       <CPU>  <OS>

 Files:
        ./dnsqueries/hinfo
************************************************************************/

	public class HINFORecord : DnsRecord
	{
		public string CPU;
		public string OS;

		public HINFORecord(string Name) : base(Name, DnsRecordType.HINFO)
		{
		}

		public override string GetStdFormatString()
		{
			// The order follows the HINFO text form, with CPU before OS.
			return "CPU;OS";
		}
	}
}
