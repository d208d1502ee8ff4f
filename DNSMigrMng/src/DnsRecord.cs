using System;
using System.Collections;
using System.Reflection;
using System.Globalization;


namespace DNSMigrMng
{
	using DNSMigrMng.DnsRecords;

	/// <summary>
	/// Base class for all DNS records
	/// </summary>
	public abstract class DnsRecord
	{
		DnsRecordType	m_type;
		string			m_name;

		#region abstract methods
		/// <summary>
		/// Return standard string format for this DNS record
		/// </summary>
		/// <returns></returns>
		public abstract string GetStdFormatString();

		#endregion
		#region Class constructor

		/// <summary>
		/// Default class constructor
		/// </summary>
		/// <param name="Name">Name for this DNS record</param>
		/// <param name="RecordType">DNS record type for this DNS record</param>
		protected DnsRecord(string Name, DnsRecordType RecordType)
		{
			if (!Enum.IsDefined(typeof(DnsRecordType), RecordType))
			{
				throw new ArgumentOutOfRangeException("RecordType");
			}
			m_name = Name;
			m_type = RecordType;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// DNS record type type
		/// </summary>
		public DnsRecordType RecordType
		{
			get
			{
				return m_type;
			}
		}

		/// <summary>
		/// Dns Record name
		/// </summary>
		public string Name
		{
			get
			{
				return m_name;
			}
		}

		/// <summary>
		///  Get the name of this record in FDQN format
		/// </summary>
		/// <param name="zone">DNS zone witch reference to this DNS record</param>
		/// <returns>FDQN name</returns>
		public string GetNameToFDQN(DnsZone zone)
		{
			return DnsZone.NameToFDQN(Name, zone);
		}

		#endregion

		/// <summary>
		/// Set a value for a field of this DNS record
		/// </summary>
		/// <param name="FieldName">name of a DNS record field</param>
		/// <param name="Value">value to set to the field</param>
		/// <returns>True if 'OK'</returns>
		public virtual bool SetValue(string FieldName, string Value)
		{
			if (FieldName == null)
			{
				throw new ArgumentNullException("FieldName");
			}
			if (FieldName == string.Empty)
			{
				throw new ArgumentException("FieldName");
			}
			foreach (FieldInfo field in this.GetType().GetFields())
			{
				if (field.Name == FieldName)
				{
					if (field.FieldType == typeof(TTLValue))
					{
						field.SetValue(this, new TTLValue(Value));
					}
					else if (field.FieldType == typeof(System.Net.IPAddress))
					{
						field.SetValue(this, System.Net.IPAddress.Parse(Value));
					}
					else
					{
						if (Value.Trim().ToLower().StartsWith("0x"))
						{
							TypeCode code = Type.GetTypeCode(field.FieldType);
							if ((code >= TypeCode.Byte) && (code <= TypeCode.Int64))
							{
								Value = long.Parse(Value.Trim().Substring(2), NumberStyles.HexNumber).ToString();
							}
						}
						field.SetValue(this, Convert.ChangeType(Value, field.FieldType));
					}
					return true;
				}
			}
			return false;
		}

		#region Convert DNS record to string

		/// <summary>
		/// Convert a DNS record to a string in a standard format
		/// </summary>
		/// <returns>DNS record string representation</returns>
		public string ToDnsString()
		{
			return ToString(GetStdFormatString(), null, true, true, true);
		}

		/// <summary>
		/// Convert a DNS record to a string in a standard format
		/// </summary>
		/// <param name="owner">DNS zone - witchs is owner of this DNS record</param>
		/// <param name="writeDefaultTTL">True if the TTL value should be written</param>
		/// <param name="writeClass">True if the class name should be written</param>
		/// <param name="writeHeader">True - write dns header (DNS name, defaut TTL, class name, dns type), false - write shot string</param>
		/// <returns>Strng DNS record representation</returns>
		public string ToDnsString(DnsZone owner, bool writeDefaultTTL, bool writeClass, bool writeHeader)
		{
			return ToString(GetStdFormatString(), owner, writeDefaultTTL, writeClass, writeHeader);
		}

		/// <summary>
		/// Convert a DNS record to a string using the format string
		/// </summary>
		/// <param name="Format">Format string using for representation DNS record as string</param>
		/// <param name="owner">DNS zone - witchs is owner of this DNS Record</param>
		/// <param name="writeDefaultTTL">True if DNS should write Default TTL</param>
		/// <param name="writeClass">True if DNS and write CLASS value</param>
		/// <param name="writeHeader">True if DNS and write Header (name, TTL, Class, DNSType)</param>
		/// <returns>String DNS representation</returns>
		public virtual string ToString(string Format, DnsZone owner, bool writeDefaultTTL, bool writeClass, bool writeHeader)
		{
			if (Format == null)
			{
				throw new ArgumentNullException("Format");
			}

            string[] FieldList = Format.Split(';');
			string[] Fields = new string[FieldList.Length];

			string TTL = null;

			for (int i = 0; i < FieldList.Length; i++)
			{
				if (IsName(FieldList[i]))
				{
					string FieldName = FieldList[i];
					foreach (FieldInfo fieldref in this.GetType().GetFields())
					{
						if (FieldName == fieldref.Name)
						{
							object o = fieldref.GetValue(this);
							if (o == null)
							{
								break;
							}
							Fields[i] = o.ToString();
							break;
						}
						else if (TTL == null)
						{
							if (fieldref.Name == "TTL")
							{
								object v = fieldref.GetValue(this);
								if (v != null)
								{
									TTL = v.ToString();
								}
							}
						}
					}
				}
			}
			if (!writeDefaultTTL)
			{
				TTL = string.Empty;
			}
			string Name = this.Name;

			if (owner != null)
			{
				Name = GetNameToFDQN(owner);
			}
			string Class = RecordClass;

			if (!writeClass)
			{
				Class = string.Empty;
			}

			string result = string.Empty;

			if (writeHeader)
			{
				result = string.Format("{0} {1} {2} {3}", new object[] {Name, TTL, Class, RecordType.ToString() }).Trim();
			}
			for (int j = 0; j < FieldList.Length; j++)
			{
				if (IsName(FieldList[j]))
				{
					if (Fields[j] != null)
					{
						result = result + string.Format(" {0} ", Fields[j]);
					}
					else
					{
						result = result + string.Format(" {0} ", FieldList[j]);
					}
				}
				else if (!FieldList[j].StartsWith("%%"))
				{
					result = result + " " + FieldList[j] + " ";
				}
			}
			return result.Trim();
		}

		#endregion
		public static bool IsName(string value)
		{
			return ((value != null) && ((value != string.Empty) && (!value.StartsWith("%%") && ((value != "(") && (value != ")")))));
		}
        public string RecordClass
        {
            get
            {
                return m_class;
            }
            set
            {
                m_class = value;
            }

        }
        string m_class;

		#region Helper methods
		static Hashtable m_enumvalues;
		static DnsRecord()
		{
			m_enumvalues = new Hashtable();
			string[] enumNames = Enum.GetNames(typeof(DnsRecordType));

			foreach (string str in enumNames)
			{
				if (str != DnsRecordType.Unknown.ToString())
				{
					Type type = typeof(DnsRecord).Assembly.GetType(string.Format("DNSMigrMng.DnsRecords.{0}Record", str), false, true);
					if (type != null)
					{
						if (type.IsAbstract || !type.IsSubclassOf(typeof(DnsRecord)))
						{
							type = null;
						}
					}
					m_enumvalues.Add(str.ToLower(), type);
				}
			}
		}
        public static Type GetDnsRecordType(DnsRecordType DnsRecordType)
        {
            return GetDnsRecordType(DnsRecordType.ToString());
        }
		public static Type GetDnsRecordType(string DnsRecordType)
		{
			if (DnsRecordType != null)
			{
				if (m_enumvalues.ContainsKey(DnsRecordType.ToLower()))
				{
					return (Type)m_enumvalues[DnsRecordType.ToLower()];
				}
			}
			return null;
		}

		#endregion
	}
}
