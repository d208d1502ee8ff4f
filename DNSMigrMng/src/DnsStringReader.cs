using System;
using System.IO;

namespace DNSMigrMng
{
	using DNSMigrMng.DnsRecords;
	/// <summary>
	/// Summary description for DnsStringReader.
	/// </summary>
	public class DnsStringReader
	{
		private string m_data = null;
		int m_position = 0;
		/// <summary>
		/// Default Constructor
		/// </summary>
		/// <param name="data">Text to read tokens from</param>
		public DnsStringReader(string data)
		{
			m_data = data;
		}
		/// <summary>
		/// Moves the reader back to the beginning of the text
		/// </summary>
		public void Reset()
		{
			m_position = 0;
		}
		/// <summary>
		/// Reads the next token
		/// </summary>
		/// <returns>Next token</returns>
		public string Read()
		{
			return Read(false);
		}
		/// <summary>
		/// Reads the next token
		/// </summary>
		/// <param name="Peek">True to leave the current position unchanged</param>
		/// <returns>Next token</returns>
		public string Read(bool Peek)
		{
			string result = null;
			int cur = m_position;
			bool done = false;
			while ((cur < m_data.Length) && Char.IsWhiteSpace(m_data, cur))
			{
				cur++;
			}
			if (cur < m_data.Length)
			{
				if (m_data[cur] == '(' || m_data[cur]== ')')
				{
					cur ++;
					done = true;
				}
			}
			if (!done && (cur < m_data.Length) && (m_data[cur] == '"'))
			{
				cur ++;
				while (cur < m_data.Length)
				{
					if ((m_data[cur] == '"') && (m_data[cur-1] != '\\'))
					{
						break;
					}
					cur++;
				}
				if ((cur < m_data.Length) && (m_data[cur] == '"'))
				{
					cur ++;
				}
				done = true;
			}

			if (!done)
			{
				while ((cur < m_data.Length) && !(Char.IsWhiteSpace(m_data, cur)||(m_data[cur] == '(')||(m_data[cur] == ')')))
				{
					cur++;
				}
			}

			if (cur <= m_data.Length)
			{
				result = m_data.Substring(m_position, cur - m_position).Trim();
			}
			if (!Peek)
			{
				m_position = cur;
			}
			return result;
		}
		/// <summary>
		/// Reads all text up to the given token, or to the end for "END"
		/// </summary>
		/// <param name="Format">Token to stop at</param>
		/// <returns>Text read</returns>
		public string ReadTo(string Format)
		{
			string result = string.Empty;
			int begin = m_position;
			if (Format == "END")
			{
				m_position = m_data.Length;
			}
			else
			{
				while (true)
				{	
					string text = Read(true);
					if ((text == null) || (text == Format))
					{
						break;
					}
					Read();
				}
			}
			if (begin <= m_data.Length)
			{
				result = m_data.Substring(begin, m_position - begin);
			}
			return result;
		}
		/// <summary>
		/// Checks whether the value is a DNS class name
		/// </summary>
		/// <param name="value">Value to check</param>
		/// <returns>True if the value is a DNS class name</returns>
		public static bool IsClassString(string value)
		{
			return ((value != null)&&((value == "IN")||(value == "ANY")||(value == "CS")||(value == "CH")||(value == "HS")));
		}
		/// <summary>
		/// Checks whether the value is a supported DNS record type name
		/// </summary>
		/// <param name="value">Value to check</param>
		/// <returns>True if the value is a DNS record type name</returns>
		public static bool IsDnsTypeString(string value)
		{
			return (DnsRecord.GetDnsRecordType(value) != null);
		}
		/// <summary>
		/// Creates a DNS record from a line in standard format
		/// </summary>
		/// <param name="Text">Line in standard format</param>
		/// <returns>DNS record or null</returns>
		/// <param name="defaultTTL">TTL of a line that gives none ($TTL of the zone file), or null</param>
		public static DnsRecord DnsRecordFromStdString(string Text, string defaultTTL = null)
		{
			try
			{
				if (Text == null)
				{
					Text = string.Empty;
				}
				DnsStringReader reader = new DnsStringReader(Text);
				string name = reader.Read();
				string tmp = reader.Read();
				string Class = null;
				if (IsClassString(tmp))
				{
					Class = tmp;
					tmp = reader.Read();
				}
				string type = null;
				if (IsDnsTypeString(tmp))
				{
					type = tmp;
					tmp = null;
				}
				if (type == null)
				{
					type = reader.Read();
				}
				if (IsClassString(type))
				{
					Class = type;
					type = null;
				}
				if (type == null)
				{
					type = reader.Read();
				}
				if (tmp == null)
				{
					tmp = defaultTTL != null ? defaultTTL : TTLValue.DefaultTTL.ToString();
				}
				Type recordType = DnsRecord.GetDnsRecordType(type);
				if (recordType != null)
				{
					DnsRecord result = (DnsRecord)System.Activator.CreateInstance(recordType, new object[]{name});
					if (Class != null)
						result.RecordClass = Class;
					if (tmp != null)
						result.SetValue("TTL", tmp);
					ReadFormatString(result, reader, result.GetStdFormatString());
					return result;
				}
				DnsLogger.Warning("Cannot read DNS from string or unsupported DNS type.", Text);
			}
			catch(Exception e)
			{
				DnsLogger.HandleException(e, false, true);
				DnsLogger.Debug("Error while parse DNS string",Text);
			}
			return null;
		}
		/// <summary>
		/// Reads the fields of a record as described by the format string
		/// </summary>
		/// <param name="record">Record to fill</param>
		/// <param name="reader">Reader positioned at the record data</param>
		/// <param name="Format">Format string of the record</param>
		protected static void ReadFormatString(DnsRecord record, DnsStringReader reader, string Format)
		{
			string[] FieldList = Format.Split(';');
			string text = null;
			for (int i = 0; i < FieldList.Length; i++)
			{
				if (DnsRecord.IsName(FieldList[i]))
				{
					string value = text;
					text = null;
					if (value == null)
					{
						do
						{
							value = reader.Read();
						}
						while ((value == "(")||(value == ")"));
					}
					if ((value != null) && !record.SetValue(FieldList[i], value))
					{
						throw new InvalidOperationException(string.Format("Can not set DNS Field '{0}'", FieldList[i]));
					}
				}
				else if (FieldList[i].StartsWith("%%"))
				{
					text = reader.ReadTo(FieldList[i].Substring(2));
				}
			}
		}
		/// <summary>
		/// Removes a comment from a line and replaces tabs with spaces
		/// </summary>
		/// <param name="text">Line</param>
		/// <returns>Line without comment</returns>
		private static string killComments(string text)
		{
			int begin = -1;
			bool quoted = false;
			for (int i = 0; i < text.Length && begin < 0; i++)
			{
				if (text[i] == '"' && (i == 0 || text[i - 1] != '\\'))
					quoted = !quoted;
				else if (text[i] == ';' && !quoted)
					begin = i;
			}
			if (begin >= 0)
			{
				text = text.Substring(0, begin).TrimEnd(new char[0]);
			}
			if (text.Trim() == string.Empty)
			{
				return string.Empty;
			}
			return text.Replace('\t', ' ');
		}
		/// <summary>
		/// Throws if the bracket count went negative
		/// </summary>
		/// <param name="brackets">Open bracket count</param>
		/// <param name="text">Text read so far</param>
		private static void checkBracketValue(int brackets, string text)
		{
			if (brackets < 0)
			{
				throw new InvalidOperationException(string.Format("Cannot parse DNS string '{0}'.", text));
			}
		}
		/// <summary>
		/// Reads one logical line, joining lines inside brackets
		/// </summary>
		/// <param name="reader">Source reader</param>
		/// <returns>Logical line or null at the end</returns>
		private static string readDnsLine(TextReader reader)
		{
			string text = null;
			string line;
			int brackets = 0;
			while ((line = reader.ReadLine()) != null)
			{
				line = killComments(line);
				if (line != string.Empty)
				{
					// A space keeps joined lines apart: a continuation line need not be indented.
					text = text == null ? line : text + " " + line;
					for (int i = 0; i < line.Length; i++)
					{
						if (line[i] == '(')
						{
							brackets++;
						}
						else if (line[i] == ')')
						{
							brackets--;
						}
						checkBracketValue(brackets, text);
					}
					if (brackets == 0)
					{
						break;
					}
					checkBracketValue(brackets, text);
				}
			}
			checkBracketValue(brackets, text);
			return text;
		}
		/// <summary>
		/// Collapses whitespace into single spaces
		/// </summary>
		/// <param name="Text">Text to clean</param>
		/// <returns>Cleaned text</returns>
		public static string KillSpaces(string Text)
		{
			if (Text == null)
			{
				return Text;
			}
			Text = Text.Replace('\t', ' ').Replace("\n", " ").Replace("\r", " ");
			while (Text.IndexOf("  ") >= 0)
			{
				Text = Text.Replace("  ", " ");
			}
			return Text.Trim();
		}
		/// <summary>
		/// Reads zone records from a file in standard format
		/// </summary>
		/// <param name="zone">Zone to fill</param>
		/// <param name="fileName">Zone file</param>
		public static void ReadZoneFromStandardFile(DnsZone zone, string fileName)
		{
			if (zone == null)
			{
				throw new ArgumentNullException("zone");
			}
			if (fileName == null)
			{
				throw new ArgumentNullException("fileName");
			}
			try
			{
				DnsLogger.Debug(string.Format("ReadZoneFromStandardFile from file '{0}'", fileName));
				using (StreamReader reader = new StreamReader(fileName))
				{
					ReadZoneStandardFromTextReader(zone, reader);
				}

			}
			catch(Exception e)
			{
				DnsLogger.HandleException(e, false, true);
				throw new DnsProviderZoneException(string.Format("Cannot read zone '{0}' from file {1}. Reason {2}", zone.Name, fileName, e.Message), e);
			}
		}
		/// <summary>
		/// Reads zone records from text in standard format
		/// </summary>
		/// <param name="zone">Zone to fill</param>
		/// <param name="Data">Zone text</param>
		public static void ReadZoneStandardFromText(DnsZone zone, string Data)
		{
			if (zone == null)
			{
				throw new ArgumentNullException("zone");
			}
			if (Data == null)
			{
				throw new ArgumentNullException("Data");
			}
			if (Data == string.Empty)
			{
				throw new ArgumentException("Data");
			}
			try
			{
				ReadZoneStandardFromTextReader(zone, new StringReader(Data));
			}
			catch(Exception e)
			{
				DnsLogger.HandleException(e, false, true);
				throw e;
			}
		}
		/// <summary>
		/// Reads zone records from a text reader in standard format
		/// </summary>
		/// <param name="zone">Zone to fill</param>
		/// <param name="Reader">Source reader</param>
		public static void ReadZoneStandardFromTextReader(DnsZone zone, TextReader Reader)
		{
			if (zone == null)
			{
				throw new ArgumentNullException("zone");
			}
			if (Reader == null)
			{
				throw new ArgumentNullException("Reader");
			}
			string owner = zone.Name;
			string defaultTTL = null;
			try
			{
				string line;
				while ((line = readDnsLine(Reader)) != null)
				{
					if (line != string.Empty)
					{
						if (line.ToUpper().StartsWith("$ORIGIN"))
						{
							owner = line.Substring("$ORIGIN".Length).Trim();
						}
						else if (line.ToUpper().StartsWith("$TTL"))
						{
							defaultTTL = line.Substring("$TTL".Length).Trim();
						}
						else if (line.ToUpper().StartsWith("$INCLUDE"))
						{
							line = line.Substring("$INCLUDE".Length).Trim();
							ReadZoneFromStandardFile(zone, line);
						}
						else
						{
							if (line.IndexOf('@') == 0)
							{
								line = zone.Name + line.Substring(1);
							}
							else if ((line.IndexOf(' ') == 0) && (owner != null))
							{
								line = owner + line;
							}
							line = line.Replace("@", zone.Name);
							try
							{
								DnsRecord record = DnsRecordFromStdString(line, defaultTTL);
								if (record != null)
								{
									zone.AddDnsRecord(record);
									owner = record.Name;
								}
							}
							catch(Exception e)
							{
								DnsLogger.Error("Cannot read record", line);
								DnsLogger.HandleException(e, false, true);
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				DnsLogger.HandleException(e, false, true);
				throw new DnsProviderZoneException(string.Format("Cannot read zone '{0}'. Reason {1}", zone.Name, e.Message), e);
			}
		}
	}
}
