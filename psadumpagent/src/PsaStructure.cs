using System;
using System.Data;
using psaobsolete;

namespace psadumpagent
{
	/// <summary>
	/// The accounts and domains of the panel, read from its database: the administrator, the
	/// resellers and the clients (clients.type, their owner clients.parent_id), each with its IP pool,
	/// and the domains of each account (domains.cl_id) with the address of their A record. Ids are
	/// strings; an unknown login, id or domain gives null or an empty list.
	/// </summary>
	public class PsaStructure
	{
		public string[] GetResellers()
		{
			return list("SELECT login FROM clients WHERE type = 'reseller' ORDER BY login");
		}

		/// <summary>
		/// The clients of a reseller or of the administrator.
		/// </summary>
		public string[] GetClients(string login)
		{
			return list("SELECT c.login FROM clients c, clients owner WHERE owner.login = @0 AND c.parent_id = owner.id " +
				"AND c.type = 'client' ORDER BY c.login", login);
		}

		public string GetAdminId()
		{
			return value("SELECT id FROM clients WHERE type = 'admin'");
		}

		public string[] GetAdminClients()
		{
			return GetClients(GetAccountNameFromId(GetAdminId()));
		}

		public string[] GetAdminDomains()
		{
			return GetDomains(GetAccountNameFromId(GetAdminId()));
		}

		public string[] GetDomains(string login)
		{
			return list("SELECT domains.name FROM domains, clients WHERE clients.login = @0 AND domains.cl_id = clients.id " +
				"ORDER BY domains.name", login);
		}

		public string[] GetAllDomains()
		{
			return list("SELECT name FROM domains ORDER BY name");
		}

		public string[] GetAllAccounts()
		{
			return list("SELECT login FROM clients ORDER BY login");
		}

		public bool IsClient(string login)
		{
			return value("SELECT type FROM clients WHERE login = @0", login) == "client";
		}

		public string GetAccountNameFromId(string id)
		{
			return value("SELECT login FROM clients WHERE id = @0", id);
		}

		public string[] GetAccountIps(string login)
		{
			return list("SELECT IP_Addresses.ip_address FROM clients, ip_pool, IP_Addresses WHERE clients.login = @0 " +
				"AND ip_pool.id = clients.pool_id AND IP_Addresses.id = ip_pool.ip_address_id ORDER BY IP_Addresses.ip_address", login);
		}

		/// <summary>
		/// "shared" or "exclusive", as the account's IP pool has the address; null when it lacks it.
		/// </summary>
		public string GetAccountIpType(string login, string ip)
		{
			return value("SELECT ip_pool.type FROM clients, ip_pool, IP_Addresses WHERE clients.login = @0 " +
				"AND ip_pool.id = clients.pool_id AND IP_Addresses.id = ip_pool.ip_address_id AND IP_Addresses.ip_address = @1", login, ip);
		}

		public string GetDomainIp(string domain)
		{
			return value("SELECT dns_recs.val FROM dns_recs, domains WHERE domains.dns_zone_id = dns_recs.dns_zone_id " +
				"AND domains.name = @0 AND dns_recs.type = 'A' AND dns_recs.host = @1", domain, domain + ".");
		}

		public string GetDomainOwnerId(string domain)
		{
			return value("SELECT cl_id FROM domains WHERE name = @0", domain);
		}

		private static string[] list(string sql, params object[] values)
		{
			using (PSAMySQLDatabase db = new PSAMySQLDatabase())
			{
				DataTable rows = db.query(sql, values);
				string[] result = new string[rows.Rows.Count];
				for (int i = 0; i < result.Length; i++)
					result[i] = Convert.ToString(rows.Rows[i][0]);
				return result;
			}
		}

		private static string value(string sql, params object[] values)
		{
			string[] rows = list(sql, values);
			return rows.Length == 0 ? null : rows[0];
		}
	}
}
