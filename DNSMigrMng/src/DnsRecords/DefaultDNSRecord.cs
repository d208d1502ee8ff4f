namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// DefaultDNSRecord is ancestor for MF, MD, CNAME, MB, NS, PTR, MG, MR
	/// </summary>
	public class DefaultDNSRecord : DnsRecord
	{
		#region Public properties

		/// <summary>
		/// Time to live
		/// </summary>
		public TTLValue TTL;

		/// <summary>
		/// Host name
		/// </summary>
		public string Host;

		#endregion

        #region Class constructor

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="Name"></param>
		/// <param name="RecordType"></param>
		protected DefaultDNSRecord(string Name, DnsRecordType RecordType) : base(Name, RecordType)
        {
        }

        #endregion


		/// <summary>
		/// Implements DnsRecord.GetStdFormatString()
		/// </summary>
		/// <returns>string in std format</returns>
		public override string GetStdFormatString()
		{
			// Derived types that do not override this, such as MFRecord, all report the single
			// inherited Host field, whatever their record type.
			return "Host";
		}
	}
}
