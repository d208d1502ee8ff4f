namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// MINFO
	/// </summary>
	public class MINFORecord : DnsRecord
	{
		#region Public properties

		/// <summary>
		/// Specifies a host willing to accept mail for the domain (this is the Responsible Mailbox area in the Data field of the SOA record)
		/// </summary>
		public string RMailBox;

		/// <summary>
		///  Specifies a mail box to receive error messages related to the subject mailing list (this is the Email Mailbox area in the Data field of the SOA record)
		/// </summary>
		public string EMailBox;

		#endregion

		/// <summary>
		/// Implements DnsRecord.GetStdFormatString()
		/// </summary>
		/// <returns></returns>
		public override string GetStdFormatString()
		{
			// The two field names are separated by ';' in the order RMailBox then EMailBox, and
			// this order is what callers receive.
			return "RMailBox;EMailBox";
		}
        public MINFORecord(string Name) : base(Name, DnsRecordType.MINFO)
        {
        }
    }
}
