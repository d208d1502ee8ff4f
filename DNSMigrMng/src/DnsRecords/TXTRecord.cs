namespace DNSMigrMng.DnsRecords
{

/************************************************************************
 TXT RRs are used to hold descriptive text. The semantics of the text
 depends on the domain where it is found.

 Query:

        <owner> [<class>] [ttl] IN TXT          <TXT-DATA>

 Files:
        ./dnsqueries/txt
************************************************************************/

	public class TXTRecord : DnsRecord
	{
		public string Text = null;

		public TXTRecord(string Name) : base(Name, DnsRecordType.TXT)
		{}

		public override string GetStdFormatString()
		{
			// The text is taken as a single field; quoting is left to the shared parser and
			// writer.
			return "Text";
		}
	}
}
