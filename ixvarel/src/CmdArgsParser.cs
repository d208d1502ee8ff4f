/*
 * Splits command-line arguments into names and optional values. An argument with '=' after its
 * first character becomes a name and a value; any other argument becomes a name with a null value.
 * Names keep their original order for positional access, and setNames can later add entries to the
 * name-to-value table.
 */
using System;
using System.Collections;

namespace ixvarel
{
	public class CmdArgsParser
	{
		protected ArrayList m_args = new ArrayList();
		protected Hashtable m_values = new Hashtable();
        
		public CmdArgsParser(string[] args)
		{
			foreach(string arg in args)
			{
				string name = null;
				string val  = null;
				
				// Look --option=value
				int x = arg.IndexOf('=');
				
				// The x > 0 test keeps an argument that starts with '=' whole as its name;
				// "--mode=fast" gives "--mode" and "fast".
				if(x > 0)
				{
					name = arg.Substring(0,x);
					val = arg.Substring(x+1);
				}
				else
				{
					name = arg;
				}

				// A repeated name throws even when only the values differ.
				if(m_values.Contains(name))
				{
					throw new ApplicationException(String.Format("Duplicate parameter {0}", name));
				}

				m_args.Add(name);
				m_values.Add(name, val);
			}
		}
		/// <summary>
		/// Now, only for positional parameters.
		/// </summary>
		/// <param name="names"></param>
		public void setNames(string[] names)
		{
			// Index 0 is skipped, so for args "run a b" and names {"src","dst","out"} this sets
			// src=a, dst=b and out=null.
			int arg_index = 1;
			foreach(string opt_name in names)
			{
				if (arg_index < m_args.Count)
				{
					m_values[opt_name] = m_args[arg_index];
				}
				else
				{
					m_values[opt_name] = null;
				}
				arg_index++;
			}
		}
		//返回得到的Count数量
		public int Count
		{
			get
			{
				return m_args.Count;
			}
		}

		//返回命令时带的参数
        public string this[int index] 
		{
			get
			{
				return (string)m_args[index];
			}
		}

		//返回指定index
		public int Index(string name)
		{
			return m_args.IndexOf(name);
		}

		//取得命令传入的参数
		public string this[string name] 
		{
			get
			{
				if(!m_values.ContainsKey(name))
                {
					throw new Exception(String.Format("Missing expected parameter {0}", name));
				}
				return (string)m_values[name];
            }
		}
		//绝对命令中是否指定带带的参数
		public bool Contains(string name)
		{
			return m_values.ContainsKey(name);
		}
	}
}
