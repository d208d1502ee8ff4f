using System.Net;

namespace DNSMigrMng.DnsRecords
{
/************************************************************************
 The WKS record is used to describe the well known services supported by
 a particular protocol on a particular internet address.

 Query:

        <owner> [<class>] [ttl] IN WKS  <ip address> <protocol> <services bit map>

 Files:
        ./dnsqueries/wks
************************************************************************/


	public class WKSRecord : DnsRecord
	{
		public IPAddress Address = null;

		public string    Protocol = null;

		public string    ServiceMap = null;

		public WKSRecord(string Name) : base(Name, DnsRecordType.WKS)
		{
		}

		public override string GetStdFormatString()
		{
			// The fields are ordered by this list. "%%END" marks that ServiceMap takes
			// the rest of the line.
			return "Address;Protocol;%%END;ServiceMap;";
		}
	}
}
