namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// NXT
	/// </summary>
	public class NXTRecord : DnsRecord
	{
		#region Public properties

		/// <summary>
		/// The next name in canonical ordering.
		/// </summary>
		public string NextDomainName;

		/// <summary>
		/// The record types which exist at this owner's name
		/// </summary>
		public string RRBitMap;

		#endregion

        #region Class constructor

		/// <summary>
		///  Default class constructor
		/// </summary>
		/// <param name="Name"></param>
		public NXTRecord(string Name) : base(Name, DnsRecordType.NXT)
        {
        }

        #endregion


		/// <summary>
		/// Implements DnsRecord.GetStdFormatString()
		/// </summary>
		/// <returns>string in std format</returns>
		public override string GetStdFormatString()
		{
			// A %%END entry sits between the two field names, so splitting this text on ';' yields
			// three items, not two.
			return "NextDomainName;%%END;RRBitMap";
		}
	}
}
