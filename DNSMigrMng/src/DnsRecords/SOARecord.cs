using System;

namespace DNSMigrMng.DnsRecords
{
	/************************************************************************
 Classes, ttls  and/or TYPEs  appearing in the first field of SOA  records are parsed specially in hosttype and line_type  (see file named.c). A TYPE value of 255 appearing in the SOA record
 matches all classes.  The  name server 4.x  implementation only provides "INTERNET" and "ANY" classes.  The "ANY" class matches all classes.

 Query:

        <name> [<class>] [ttl]  IN  SOA  <origin>  <person>  <serial number>  <refresh>  <retry>  <expire>  <minimum ttl>

 Files:
        ./dnsqueries/serial, ./dnsqueries/serialmaster, ./dnsqueries/serialslave
		 
 SOA - Start of authority record
		The SOA record marks the beginning of a zone; every zone must have an SOA record, and there needs to be exactly one SOA record at the beginning
		of a zone. There are several fields depends on the SOA record; they include:
		* Domain.name - the name that identifies the start of the zone.
		* Origin. Name - the name that identifies the domain name server that is the original or primary source of data for this zone.
		* Serial number - 32 bits that hold the version number of the original copy of the database. Secondary domain name servers compare their value for
		  Serial number with the primary domain name serverís Serial number to determine when to copy the database (when the primary domain name server has
		  been updated with changes).
		* Refresh - 32 bits that hold the time interval in seconds that a secondary domain name server waits between attempts to relode its data from the
		  primary domain name server.
		* Retry - 32 bits that hold the time interval in seconds that a seconday domain name server waits when communication with the primary domain name
		  server fails before trying again to reload its data.
		* Expire - 32 bits that hold the time intreval in seconds that a secondary domain name server waits for a reply periodically during the refresh
		  interval. If no reply is received after that time, the data for that zone is flushed from the domain name server.
		* TTL - 32 bits that hold the default TTL for records that do not have their own explicit TTL. The value for TTL set in the SOA record may be overriden
		  by other specific TTL values within the record.
 *************************************************************************/

	public class SOARecord : DnsRecord
	{
		/// <summary>
		/// TTI for return reply form the DNS server
		/// </summary>
		public TTLValue TTL = null;

		/// <summary>
		/// Primary DNS server name
		/// </summary>
		public string PrimaryServer = null;

		/// <summary>
		/// Mailbox of the person or entity responsible for the zone
		/// </summary>
		public string HostMaster = null;

		/// <summary>
		/// Serial number identifying version of the zone file
		/// </summary>
		public int SerialNumber = 0;

		/// <summary>
		/// Time between data transfers
		/// </summary>
		public TTLValue Refresh = null;

		/// <summary>
		/// Time between update attempts
		/// </summary>
		public TTLValue Retry = null;

		/// <summary>
		/// Time before cached is to expire
		/// </summary>
		public TTLValue Expire = null;

		/// <summary>
		/// Used to set the default TTL for negative responses
		/// </summary>
		public TTLValue MinimalTTL = null;

		public SOARecord(string Name) : base( Name, DnsRecordType.SOA)
		{
		}

		public override string GetStdFormatString()
		{
			// Parentheses mark the multi-line group, matching how SaveToStandardTextWriter writes
			// the SOA.
			return "PrimaryServer;HostMaster;(;SerialNumber;Refresh;Retry;Expire;MinimalTTL;)";
		}

		public string HostMasterMailAddress
		{
			get
			{
				string result = HostMaster;
				
				if ( result != null )
				{
					for (int i = 1; i < result.Length; i++)
					{
						if (result[i] == '.' && result[i-1] != '\\')
						{
							result = result.Substring(0,i) + '@' + result.Substring(i + 1);
							if ( result.EndsWith( "." ) )
								result = result.Substring( 0, result.Length - 1);
							break;
						}
					}
				}

				return result;
			}
		}
	}
}
