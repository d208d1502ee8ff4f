namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// MF
	/// </summary>
	public class MFRecord : DefaultDNSRecord
	{
        #region Class constructor

		/// <summary>
		/// Default class constructor
		/// </summary>
		/// <param name="Name"></param>
		public MFRecord(string Name) : base(Name, DnsRecordType.MF)
        {
        }

        #endregion

	}
}
