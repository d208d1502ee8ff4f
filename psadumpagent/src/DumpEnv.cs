using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ixvarel.Logger;
using psa9dumpagent;

namespace psadumpagent
{
	/// <summary>
	/// What a dump holds of its selection: everything (the accounts with their domains), or the
	/// domains alone, as domains or as subscriptions.
	/// </summary>
	public enum DumpConfigurationMode { DUMP_ALL, DUMP_DOMAINS_ONLY, DUMP_SUBSCRIPTIONS_ONLY }

	public class DumpParams
	{
		public bool m_migrationMode;
		public bool m_configurationOnly;
		public int m_verboseLevel;
		/// <summary>
		/// The folder the dump is written to.
		/// </summary>
		public string m_sessionPath;
		public string m_repositoryUrl;
		public DumpConfigurationMode m_dumpConfigutaionMode;

		public DumpParams()
		{
			m_dumpConfigutaionMode = DumpConfigurationMode.DUMP_ALL;
		}
	}

	/// <summary>
	/// Dumps the panel's resellers, clients and domains into m_sessionPath/dump.xml:
	/// &lt;dump mode=""&gt;&lt;reseller name=""&gt;&lt;client name=""&gt;&lt;domain name="" ip=""/&gt;...
	/// Every object of a kind is dumped unless some are selected, less the excluded ones. A reseller
	/// is dumped with its clients and domains, a client with its domains, each object once; a
	/// selected name that the panel lacks is a warning.
	/// </summary>
	public abstract class DumpEnv : IDisposable
	{
		public const string DumpFileName = "dump.xml";

		private DumpParams m_params;
		private PsaStructure m_structure;
		private Selection m_resellers = new Selection();
		private Selection m_clients = new Selection();
		private Selection m_domains = new Selection();

		protected DumpEnv(DumpParams dumpParams, PsaStructure structure)
		{
			m_params = dumpParams;
			m_structure = structure;
		}

		public PsaStructure PsaStructure
		{
			get { return m_structure; }
		}

		public void SelectResellers(string[] names) { m_resellers.Selected = names; }
		public void SelectClients(string[] names) { m_clients.Selected = names; }
		public void SelectDomains(string[] names) { m_domains.Selected = names; }
		public void ExcludeResellers(string[] names) { m_resellers.Excluded.AddRange(names); }
		public void ExcludeClients(string[] names) { m_clients.Excluded.AddRange(names); }
		public void ExcludeDomains(string[] names) { m_domains.Excluded.AddRange(names); }

		/// <summary>
		/// False, with the error in the log, when the dump could not be written.
		/// </summary>
		public bool Dump()
		{
			try
			{
				XmlDocument dump = new XmlDocument();
				XmlElement root = dump.CreateElement("dump");
				root.SetAttribute("mode", m_params.m_dumpConfigutaionMode.ToString());
				dump.AppendChild(root);
				if (m_params.m_dumpConfigutaionMode == DumpConfigurationMode.DUMP_ALL)
				{
					string[] resellers = m_structure.GetResellers();
					foreach (string reseller in m_resellers.Of(() => resellers))
					{
						if (Array.IndexOf(resellers, reseller) < 0)
						{
							notFound("reseller", reseller);
							continue;
						}
						XmlElement element = dumpAccount(root, "reseller", reseller);
						if (element != null)
							foreach (string client in m_structure.GetClients(reseller))
								dumpAccount(element, "client", client);
					}
					foreach (string client in m_clients.Of(() => Array.FindAll(m_structure.GetAllAccounts(), m_structure.IsClient)))
					{
						if (m_structure.IsClient(client))
							dumpAccount(root, "client", client);
						else
							notFound("client", client);
					}
				}
				foreach (string domain in m_domains.Of(m_structure.GetAllDomains))
				{
					if (m_structure.GetDomainOwnerId(domain) != null)
						dumpDomain(root, domain);
					else
						notFound("domain", domain);
				}
				Directory.CreateDirectory(m_params.m_sessionPath);
				dump.Save(Path.Combine(m_params.m_sessionPath, DumpFileName));
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error("Dump failed", ex);
				return false;
			}
		}

		/// <summary>
		/// The structure opens a connection for each query, so nothing is held between calls.
		/// </summary>
		public void Dispose()
		{
		}

		private XmlElement dumpAccount(XmlElement parent, string kind, string login)
		{
			XmlElement account = dumpObject(parent, kind, login);
			if (account != null)
				foreach (string domain in m_structure.GetDomains(login))
					dumpDomain(account, domain);
			return account;
		}

		private void dumpDomain(XmlElement parent, string name)
		{
			XmlElement domain = dumpObject(parent, "domain", name);
			string ip = domain == null ? null : m_structure.GetDomainIp(name);
			if (ip != null)
				domain.SetAttribute("ip", ip);
		}

		/// <summary>
		/// A new element for an object that this dump has not written yet, else null.
		/// </summary>
		private static XmlElement dumpObject(XmlElement parent, string kind, string name)
		{
			if (!PSADumpObject.MarkDumped(kind, name))
				return null;
			XmlElement element = parent.OwnerDocument.CreateElement(kind);
			element.SetAttribute("name", name);
			parent.AppendChild(element);
			return element;
		}

		private static void notFound(string kind, string name)
		{
			Logger.Warning(String.Format("{0} ({1}) isn't found in database", kind, name));
		}

		/// <summary>
		/// The objects of one kind to dump: the selected ones, or all, less the excluded ones.
		/// </summary>
		private class Selection
		{
			public string[] Selected;
			public List<string> Excluded = new List<string>();

			public IEnumerable<string> Of(Func<string[]> all)
			{
				foreach (string name in Selected ?? all())
					if (!Excluded.Contains(name))
						yield return name;
			}
		}
	}
}

namespace psadump
{
	/// <summary>
	/// The dump environment of the panel, over its database.
	/// </summary>
	public class PsaDumpEnv : psadumpagent.DumpEnv
	{
		public PsaDumpEnv(psadumpagent.DumpParams dumpParams) : base(dumpParams, new psadumpagent.PsaStructure())
		{
		}
	}
}

namespace psa9dumpagent
{
	/// <summary>
	/// The objects whose content the dumps of this process have written, so that an object that a
	/// selection reaches twice (a selected client of a selected reseller) is written once.
	/// </summary>
	public class PSADumpObject
	{
		private static readonly HashSet<string> s_dumped = new HashSet<string>();

		/// <summary>
		/// True when the object was not written since the last reset; from now on it is.
		/// </summary>
		public static bool MarkDumped(string kind, string name)
		{
			lock (s_dumped)
				return s_dumped.Add(kind + "/" + name);
		}

		public static void ResetContentCache()
		{
			lock (s_dumped)
				s_dumped.Clear();
		}
	}
}
