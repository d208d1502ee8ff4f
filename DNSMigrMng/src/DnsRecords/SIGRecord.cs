namespace DNSMigrMng.DnsRecords
{
	/************************************************************************
 The SIG  or "signature" resource record. This resource record is used to secure other data in the Domain Name System such as 
 resource record sets (RRsets).  See Domain Name System Security Extensions [Domain Name System Security Extensions] (tbd when
 document is an RFC) and Secret Key Transaction Authentication for DNS (TSIG) [Secret Key Transaction Authentication for DNS (TSIG)] (tbd 
 when document is an RFC) for details on the use of the SIG in securing the DNS. The type value for the SIG record type is 24. The 
 SIG  resource record consists of the following:

 Query:

        <owner> [<class>] [ttl]  IN  SIG  <Type Covered>  <Algorithm>  <Labels>  <Original TTL>  <Signature Expiration>  
        <Signature Inception>  <Key Tag>  <Signer's Name>  <Signature>

 Files:
		./dnsqueries/sig
************************************************************************/

	public class SIGRecord : DnsRecord
	{
		/// <summary>
		/// Algoritm is spelled this way on purpose: GetStdFormatString names fields by this
		/// spelling, so a rename must change both.
		/// </summary>
		public string    RType = null;

		public ushort    Algoritm = 0;

		public ushort    Labels = 0;

		public TTLValue  OriginalTTL = null;

		public string    Expiration = null;

		public string    TimeSigned = null;

		public ushort    FootPrint = 0;

		public string 	 SignerName = null;

		public string    Signature = null;

		public SIGRecord(string Name)
			: base(Name, DnsRecordType.SIG)
		{
		}

		public override string GetStdFormatString()
		{
			// The order follows the SIG text form, from type covered through signature. Each name
			// must match a field exactly.
			return "RType;Algoritm;Labels;OriginalTTL;Expiration;TimeSigned;FootPrint;SignerName;Signature";
		}
	}
}
