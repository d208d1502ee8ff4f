/*
 * Defines combinable log severity bits, one bit per level, and an error-callback signature.
 */
using System;

namespace ixvarel.Logger {

	[Flags]
	public enum LogLevel : byte {
		Trace=(byte)1,
		Debug=(byte)2,
		Info=(byte)4,
		Warning=(byte)8,
		Error=(byte)16,
		Admin=(byte)32
	}
   	public delegate void ErrorEventHandler( object userData, ErrorEventArgs args );
}
