/*
 * Wraps a legacy record set behind IPSARecordset. Every read member goes through the rs property,
 * which throws InvalidOperationException once close or Dispose has released the wrapped set. close
 * may be called repeatedly, and only the first call reaches the legacy object.
 */
#region Using directives

using System;
using PsaFactory;
using psaobsolete = PsaObsolete.PSA;

#endregion

namespace PsaFactory
{
	public class PSARecordSet 
        : IPSARecordset, IDisposable
	{
		internal PSARecordSet(psaobsolete.PSAMySQLRecordSet rs)
		{
			m_rs = rs;
		}

		private psaobsolete.PSAMySQLRecordSet m_rs;

		/// <summary>
		/// Guards every reader: after close this throws instead of passing a null record set to
		/// callers.
		/// </summary>
		protected psaobsolete.PSAMySQLRecordSet rs
		{
			get
			{ 
				if ( m_rs == null )
					throw new InvalidOperationException("rs==null");
				return m_rs;
			}
		}

		public void close()
        {
			if(m_rs!=null)
            {
                m_rs.close();
                // Clearing the field makes later close calls no-ops and makes readers fail through
                // rs.
                m_rs = null;
            }
        }

		public bool next()
        {
            return rs.next();
        }

		public int Count 
        {
            get
            {
                return rs.Count;
            }
        }
		public int columnCount 
        {
            get
            {
                return rs.columnCount;
            }
        }
		public string getColumnName(int index)
        {
            return rs.getColumnName(index);
        }
	    public string getItemByName(string Name)
        {
            return rs.getItemByName(Name);
        }
		public bool isNull(int index)
        {
            return rs.isNull(index);
        }
		public bool isEmpty(int index)
        {
            return rs.isEmpty(index);
        }
		/// <summary>
		/// Same lookup as the indexer below, offered as a method.
		/// </summary>
		public string getItem(int Index)
        {
            return rs[Index];
        }

        public string this[int Index]
        {
            get
            {
                return rs[Index];
            }
        }

        void IDisposable.Dispose()
        {
            this.close();
        }
	}
}
