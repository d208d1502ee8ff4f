using System;
using System.IO;
using System.Text;
using ForeignMigratorCore;

namespace DNSMigrMng
{
	/// <summary>
	/// Tokenizer for BIND-style configuration text, built on CommonParser, that adds two
	/// brace-aware reads. ReadToBindDNSWord skips statements and braced blocks until a keyword
	/// starts a statement. ReadBindConfigData collects the tokens of a block whose opening brace
	/// was already consumed.
	/// </summary>
	public class DnsParser : CommonParser
	{

		public DnsParser(string Text) : base(Text)
		{
		}

		public DnsParser(BinaryReader reader) : base(reader)
		{
		}

		public DnsParser(string Data, bool LoadFromFile) : base(Data, LoadFromFile)
		{
		}

		public DnsParser(string Data, bool LoadFromFile, Encoding Encoder) : base(Data, LoadFromFile, Encoder)
		{
		}

		protected override void doInit()
		{
			NoCommentStrings = true;
			NoEmptyStirng = true;
		}

		public bool ReadToBindDNSWord(string Word)
		{
			if (Word == null)
				throw new ArgumentNullException( "Word" );
			string tmps;
			bool Ok = true;
			// A token matches only when it starts a statement: at the start, or right after ';' or
			// a skipped block. Example: with tokens zone, x, {, ..., }, ; a search for zone
			// matches, but one for x does not, since x follows zone. The comparison ignores case,
			// and false means the input ran out.
			while (true)
			{
				tmps = NextWord();
				if (tmps == null)
					break;
                if (tmps == ";")
					Ok = true;
				else if (tmps == "{")
				{
					ReadBindConfigData();
					Ok = true;
				}
				else
				{
					if (Ok && String.Compare( tmps, Word, true ) == 0 )
						return true;
					Ok = false;
				}
			}
			return false;
		}

		public string ReadBindConfigData()
		{
			string Data;
			int nOpenBrace;
			StringBuilder sb = new StringBuilder();
			nOpenBrace = 1;
			Data = String.Empty;
			// The depth check comes before NextWord, so the token after the final closing brace is
			// left for the next read.
			while (nOpenBrace != 0 && (Data = NextWord()) != null)
			{
				if (Data == "{")
					++nOpenBrace;
				if (Data == "}")
				{
					if (nOpenBrace > 0)
						--nOpenBrace;
					else
						throw new Exception("Open brace '{' not found!");
				}
				// The closing brace that brings the depth to zero is not appended, but nested
				// braces are. Example: 'a { b } }' yields a, {, b and } each followed by a
				// newline.
				if (nOpenBrace > 0)
				{
					sb.Append(Data);
					sb.Append("\n");
				}
			}
			if (nOpenBrace != 0)
				throw new Exception("Closed brace '}' not found!");
			return sb.ToString();
		}

	}
}
