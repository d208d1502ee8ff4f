using System;
using System.Collections.Generic;
using System.Xml;
using ForeignMigratorAgentCore;
using PleskBackupMigratorCore;

namespace MisaTec
{
	/// <summary>
	/// What a selection may ask of its dump, in the filter attribute of its root.
	/// </summary>
	public enum QuickInfoBackupFilter { BackupDomainsOnlyFilter, BackupSubscriptionsOnlyFilter }

	/// <summary>
	/// The quick-info forms of the 9.x agent: a selection is a migration-objects-list of reseller,
	/// client and domain elements with a name child, whose root may name a QuickInfoBackupFilter
	/// (filter="BackupDomainsOnlyFilter"); an IP map lists the shared and the exclusive addresses.
	/// </summary>
	public class QuickInfo
	{
		public static void parseQuickInfo(string selection, out Dictionary<string, object> backupParams,
			out string[] resellers, out string[] clients, out string[] domains)
		{
			XmlDocument sel = new XmlDocument();
			sel.LoadXml(selection);
			backupParams = new Dictionary<string, object>();
			string filter = sel.DocumentElement.GetAttribute("filter");
			if (filter.Length > 0)
				backupParams["filter"] = Enum.Parse(typeof(QuickInfoBackupFilter), filter);
			resellers = (string[])AgentQuickInfo.SelectedNames(sel, "reseller").ToArray(typeof(string));
			clients = (string[])AgentQuickInfo.SelectedNames(sel, "client").ToArray(typeof(string));
			domains = (string[])AgentQuickInfo.SelectedNames(sel, "domain").ToArray(typeof(string));
		}

		public static string writeIpMap(string[] shared, string[] exclusive)
		{
			return IPInfoWriter.GetIPInfo(shared, exclusive, true);
		}
	}
}
