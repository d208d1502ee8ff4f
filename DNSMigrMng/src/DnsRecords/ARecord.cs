using System.Net;

namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// A
	/// </summary>
	public class ARecord : DnsRecord
	{
		#region Public properties

		/// <summary>
		/// See RFC 1035 for details
		/// </summary>
		public TTLValue TTL;

		/// <summary>
		/// See RFC 1035 for details
		/// A 32 bit Internet address. (dotted-decimal for example the IP: 10.10.1.1)
		/// </summary>
		public IPAddress IPAddress = null;

		#endregion

        #region Class constructor

		/// <summary>
		/// Default class constructor
		/// </summary>
		/// <param name="Name"></param>
		public ARecord(string Name) : base(Name, DnsRecordType.A)
        {
        }

        #endregion


		/// <summary>
		/// Implements DnsRecord.GetStdFormatString()
		/// </summary>
		/// <returns>string in std format</returns>
		public override string GetStdFormatString()
		{
			// The returned text is the field name IPAddress, not the address value; it names which
			// member of this record holds the data.
			return "IPAddress";
		}
	}
}
