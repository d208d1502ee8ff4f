/*
 * Declares the exceptions that providers throw. DnsProviderException is the base;
 * DnsProviderZoneException (with DnsProviderZoneNotFoundException under it),
 * DnsProviderConnectException and DnsProviderServerException derive from it. Each type offers a
 * message constructor, a message-with-inner constructor and the serialization constructor used
 * with [Serializable].
 */
using System;

namespace DNSMigrMng
{
	/// <summary>
	/// Summary description for DnsProviderException.
	/// </summary>
	[Serializable]
	public class DnsProviderException: Exception
	{
		public DnsProviderException( string Message ) : base(Message)
		{
		}

		public DnsProviderException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected DnsProviderException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>
	/// defaultRestoreDnsZone rethrows this type, and its subclass, out of the per-record loop, so
	/// it ends the whole zone restore.
	/// </summary>
	[Serializable]
	public class DnsProviderZoneException : DnsProviderException 
	{
		public DnsProviderZoneException( string Message ) : base(Message)
		{
		}

		public DnsProviderZoneException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected DnsProviderZoneException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class DnsProviderZoneNotFoundException : DnsProviderZoneException 
	{
		public DnsProviderZoneNotFoundException( string Message ) : base(Message)
		{
		}

		public DnsProviderZoneNotFoundException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected DnsProviderZoneNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>
	/// Also rethrown from the record loop, so a lost connection stops the restore instead of
	/// failing each record.
	/// </summary>
	[Serializable]
	public class DnsProviderConnectException : DnsProviderException 
	{
		public DnsProviderConnectException( string Message ) : base(Message)
		{
		}

		public DnsProviderConnectException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected DnsProviderConnectException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class DnsProviderServerException : DnsProviderException 
	{
		public DnsProviderServerException( string Message ) : base(Message)
		{
		}

		public DnsProviderServerException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected DnsProviderServerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
