using System;

namespace DNSMigrMng.DnsRecords
{
	public class CNAMERecord : DefaultDNSRecord
	{
		/// <summary>
		/// The owner name is passed through as the Name of the base record.
		/// </summary>
		public CNAMERecord(String Data) : base(Data, DnsRecordType.CNAME)
		{
		}
	}
}
