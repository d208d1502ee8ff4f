using System;

namespace DNSMigrMng.DnsRecords
{

	/************************************************************************
 A KEYRecord RR specifies the public key associated with a domain name.  
 The type value for the KEY RR is 25.

 Query:

        <owner> [<class>] [ttl]      IN KEY         <Flags>  <Protocol> <Algorithm>     <Public Key>

 Files:
        ./dnsqueries/key
************************************************************************/

	public class KEYRecord : DnsRecord
	{
		/// <summary>
		/// The field order follows the KEY text form: flags, protocol, algorithm, then the key
		/// data.
		/// </summary>
		public UInt16 Flags;

		public byte Protocol;

		public byte Algorithm;

		public string Key;

		public KEYRecord(string Name) : base( Name, DnsRecordType.KEY )
		{
		}

		public override string GetStdFormatString()
		{
			return "Flags;Protocol;Algorithm;Key";
		}
	}
}
