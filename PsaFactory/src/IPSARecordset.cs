/*
 * Declares a recordset read row by row through next, with column values returned as strings by
 * column index or column name.
 */
using System;

namespace PsaFactory
{

	public interface IPSARecordset : IDisposable
	{
		void close();

		bool next();

		int Count { get; }
		int columnCount { get; }
		string getColumnName(int index);

		string getItemByName(string Name);
		
		bool isNull(int index);
		bool isEmpty(int index);

		string getItem(int Index);
		string this[int Index] { get; }

	}
}
