/*
 * Formats an A record as a zone-file line: the name from GetNameToAbsolute, a tab, optionally IN
 * and the record type name, then the address, which adds nothing when null.
 */
using System.Text;
using System.Net;

namespace DNSMigrMng.DnsRecords
{
	public class ARecord : DefaultDNSRecord
	{
		public IPAddress IPAddress = null;

		public ARecord(string Name) : base(Name, DnsRecordType.A)
		{			
		}

		public override string ToDnsString(DnsZone DNSZone, bool WriteSOAName, bool WriteType, bool Quoting)
		{
			StringBuilder result = new StringBuilder( GetNameToAbsolute( DNSZone, WriteSOAName ) );
			result.Append( '\t' );
			if ( WriteType )
			{
				result.Append( "IN" );
				result.Append( '\t' );
				result.Append( RecordType );
				result.Append( '\t' );
			}
			result.Append( IPAddress );
			return result.ToString();
		}
	}
}
