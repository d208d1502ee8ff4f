namespace DNSMigrMng.DnsRecords
{
	/// <summary>
	/// SRV
	/// </summary>
	public class SRVRecord : DnsRecord
	{
		#region Public properties

		/// <summary>
		/// See RFC 2782 for details
		/// </summary>
		public TTLValue TTL;

		/// <summary>
		/// See RFC 2782 for details
		/// Priority for this target host.  0..65535. (16 bit integer)
		/// </summary>
		public ushort Priority = 0;

		/// <summary>
		/// See RFC 2782 for details
		/// Weight for this target host.  0..65535. (16 bit integer)
		/// </summary>
		public ushort Weight = 0;

		/// <summary>
		/// See RFC 2782 for details
		/// Port number.  0..65535. (16 bit integer)
		/// 
		/// </summary>
		public ushort Port = 0;

		/// <summary>
		/// See RFC 2782 for details
		///  Host name, no default, no compression
		/// </summary>
		public string Target = null;

		#endregion

        #region Class constructor

		/// <summary>
		/// Default class constructor
		/// </summary>
		/// <param name="Name"></param>
		public SRVRecord(string Name) : base(Name, DnsRecordType.SRV)
        {
        }

        #endregion


		/// <summary>
		/// Implements DnsRecord.GetStdFormatString()
		/// </summary>
		/// <returns>string in std format</returns>
		public override string GetStdFormatString()
		{
			// Four ';'-separated field names in a fixed order: priority first, target host last,
			// matching the field names declared above.
			return "Priority;Weight;Port;Target";
		}

        #region Public properties

		/// <summary>
		/// The symbolic name of the desired service
		/// </summary>
		public string Service
		{
			get
			{
				// Service is the first dot-separated label of Name, e.g. "_ldap._tcp.example.com"
				// gives "_ldap"; a null Name gives null.
				string name = Name;
				if (name != null)
				{
					int i = name.IndexOf('.');
					// With no dot the whole Name is returned unchanged.
					if (i >= 0)
					{
						name = name.Substring(0, i);
					}
				}
				return name;
			}
		}

		/// <summary>
		/// The symbolic name of desired protocol (_TCP, _UDP etc)
		/// </summary>
		public string Protocol
		{
			get
			{
				// Protocol is the second label, e.g. "_ldap._tcp.example.com" gives "_tcp"; with
				// no dot the whole Name is returned, as in Service.
				string name = Name;
				if (name != null)
				{
					int i = name.IndexOf('.');
					if (i >= 0)
					{
						int j = name.IndexOf('.', i + 1);
						if (j >= 0)
						{
							name = name.Substring(i + 1, j - i - 1);
						}
						else
						{
							// Only one dot: everything after it is taken, so "_ldap._tcp" gives
							// "_tcp" and "_ldap." gives an empty string.
							name = name.Substring(i + 1);
						}
					}
				}
				return name;
			}
		}

		#endregion
	}
}
