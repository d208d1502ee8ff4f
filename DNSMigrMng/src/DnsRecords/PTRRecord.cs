/*
 * PTR record that can build its reverse address from the owner name and a zone.
 */
using System;

namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// Summary description for PTRRecord.
	/// </summary>
	public class PTRRecord : DefaultDNSRecord
	{
		public PTRRecord( string Name ) : base( Name, DnsRecordType.PTR)
		{
		}

		/// <summary>
		/// Returns null for a null Name. When Name ends with the zone name (case-sensitive), that
		/// suffix is replaced by the zone's reverse name and the dot-separated labels are reversed,
		/// so "a.b.c" becomes "c.b.a". Otherwise the explicit reverse name is prefixed.
		/// </summary>
		public string GetAddresStringFromZoneName( DnsZone zone )
		{
			string addrString = null;
			if ( Name != null )
			{
				if ( Name.EndsWith( zone.Name ) )
				{
					//
					// Build addrString with zon name cut
					//
					addrString = Name.Substring(0, Name.Length - zone.Name.Length )+zone.GetReverseZoneName();
					
					string[] addrParts = addrString.Split('.');

					addrString = string.Empty;
					for ( int i = 1; i <= addrParts.Length; i++ )
					{
						if ( addrString != string.Empty )
							addrString = addrString + '.';
                        
						addrString = addrString + addrParts[addrParts.Length-i];
					}
				}
				else
				{
					addrString = zone.GetExplicitReverseZoneName()+'.'+Name;
				}

			}
			return addrString;	
		}
	}
}
