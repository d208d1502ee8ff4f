/*
 * Checks conditions at run time and throws AssertException, with a fixed or given message, when
 * one is false.
 */
using System;

namespace ixvarel
{
	public class AssertException : SystemException
	{
		public AssertException(string msg)
			: base(msg)
		{
		}
	};
	
    public class Diagnostics
    {
        public static void Assert( bool cond )
        {
			if ( !cond )
			{
				throw new AssertException("assertion failed");
			}
		}

        public static void Assert(bool cond, string message)
        {
			if ( !cond )
			{
				throw new AssertException(message);
			}
		}
    }
}
