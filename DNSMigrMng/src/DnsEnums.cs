using System;

namespace DNSMigrMng
{
	#region Enums

	/// <summary>
	/// Dns record type is a type of standard RFC formats Dns record
	/// </summary>
	public enum DnsRecordType
	{
		/// <summary>
		/// The numbers are this library's own codes, not the DNS wire type numbers; do not treat
		/// them as wire values or renumber them.
		/// </summary>
		Unknown = 0,
		
		/// <summary>
		/// A type maps a domain name to an IP address
		/// </summary>
		A 		= 3,

		/// <summary>
		/// Af type provides the domain name of a host that is a database server for a specified domain.
		/// </summary>
		AFSDB   = 9,

		ATMA	= 10,

		/// <summary>
		/// AAAAA type record is used to map a domain name that is fully qualified to an IP version 6 address. The structure of an IPv6 address is 128 bits in length. It is a 32 character hexadecimal number broken into 8 sections of 4 characters each.
		/// </summary>
		AAAA 	= 12,

		/// <summary>
		/// CNAME mapping is an alias and must point to a valid HOST .
		/// </summary>
		CNAME 	= 4,

		HINFO 	= 11,

		ISDN 	= 13,

		KEY 	= 20,

		MB 		= 15,

		MD 		= 16,

		MF 		= 17,

		MG 		= 14,

		MINFO 	= 18,

		MR		= 21,

		/// <summary>
		/// MX Records map your domain name to a valid mail server. These can be name (CNAME) mappings, or IP Addresses. Multiple records may be present for a domain, and each will have a priority
		/// </summary>
		MX 		= 5,

		/// <summary>
		/// NS Records map your domain name to a valid nameserver. These can be name (CNAME) mappings, or IP Addresses. Multiple records may be present for a domain.
		/// </summary>
		NS 		= 1,

		NXT 	= 19,

		/// <summary>
		/// PTR Mappings provide a sort of reverse DNS by mapping an IP Address to a valid domain name (fully qualified).
		/// </summary>
		PTR 	= 6,

		RP 		= 22,

		RT 		= 23,

		SIG 	= 24,

		/// <summary>
		/// SOA type provides a way to store various information about the zone and to establish zone access parameters & configuration parameters for other DNS servers making zone transfers. This record summarizes your zone to make it easier for other DNS servers to determine how to handle the domain. Only one SOA record is allowed per zone
		/// </summary>
		SOA 	= 2,

		SRV 	= 7,

		TXT 	= 8,

		WKS 	= 25,

		X25 = 26

	}

	/// <summary>
	/// Dns zone type flags
	/// </summary>
	public enum DnsZoneType
	{
		/// <summary>
		/// Primary zone
		/// </summary>
		Primary     = 0,

		/// <summary>
		/// Secondary zone
		/// </summary>
		Secondary   = 1,

		/// <summary>
		/// Unsupported zone
		/// </summary>
		Unsupported = 2
	}

	/// <summary>
	/// DNS provider flags
	/// </summary>
	[Flags]
	public enum DNSProviderFlags
	{
		/// <summary>
		/// Backup feature
		/// </summary>
		CanBackup						= 1,		

		/// <summary>
		/// Restore feature
		/// </summary>
		CanRestore						= 2,

		CanRestoreSecondaryRecords		= 4,

		CanGetZonesList					= 8,

		/// <summary>
		/// Values are single bits so they can be combined with the OR operator.
		/// </summary>
		CanCheckZone					= 0x10

	}
	#endregion Enums
}
