/*
 * Extends APS package dumping with data from the command-line utility's global package settings.
 * The XML output is fetched on first use, cached, and queried by registry uid to add each
 * package's sapp package id, its settings and the location of its archive. dumpApplicationVault
 * drops the cache when it finishes, so a later vault dump fetches fresh settings. Packages are
 * identified by the registryUid column of the record set.
 */
using System;
using System.Xml.XPath;
using System.IO;
using System.Collections.Generic;

using psa9dumpagent;

using psadumpschema;
using psadumpschema.Types;
using psadumpagent;

namespace psa103dumpagent.Dumpers
{
	public class ApsPackagesDumper: psa100dumpagent.Dumpers.ApsPackagesDumper
	{
		public ApsPackagesDumper(Psa9DumpAgent dumpAgent, Server server, Admin admin)
			: base(dumpAgent, server, admin)
		{
		}

		public override ApplicationVault dumpApplicationVault()
		{
			try
			{
				return base.dumpApplicationVault();
			}
			finally
			{
				// Runs even if the base dump throws, so cached settings never outlive one vault
				// dump.
				m_packagesGlobalSettings = null;
			}
		}

		protected override SAppPackage dumpApsPackage(PSASQLRecordSet rs)
		{
			SAppPackage package = base.dumpApsPackage(rs);

			XPathNavigator signatureNav = packagesGlobalSettings.SelectSingleNode(
				String.Format("//package[registryUid='{0}']/sapp-package-id", rs["registryUid"])
			);

			// A package with no matching sapp-package-id node keeps whatever id the base dump gave
			// it.
			if (signatureNav != null)
			{
				package.sappPackageId = signatureNav.ToString();
			}

			dumpPackageGloabalSettings(rs, package);
			return package;
		}

		private void dumpPackageGloabalSettings(PSASQLRecordSet rs, SAppPackage package)
		{
			XPathNodeIterator settingsIter = packagesGlobalSettings.Select(
				String.Format("//package[registryUid='{0}']/settings/setting", rs["registryUid"])
			);

			// With no setting nodes, settings stays unset rather than becoming an empty list.
			if (settingsIter.Count > 0)
			{
				package.settings = new SAppPackageSettings();
				package.settings.setting = new List<SAppPackageSetting>(settingsIter.Count);
				foreach (XPathNavigator i in settingsIter)
				{
					SAppPackageSetting setting = new SAppPackageSetting();
					// Each setting needs a name child, or this line throws; all value children are
					// kept in document order, so a multi-valued setting keeps every value.
					setting.name = i.SelectSingleNode("name").Value;
					setting.value = new List<string>();

					foreach (XPathNavigator value in i.Select("value"))
					{
						setting.value.Add(value.Value);
					}

					package.settings.setting.Add(setting);
				}
			}
		}

		protected override void dumpApsPackageArchive(string cacheId, SAppPackage package)
		{
			XPathNavigator urlLoc = packagesGlobalSettings.SelectSingleNode(
				String.Format("//package[registryUid='{0}']/package-archive", cacheId)
			);

			if (urlLoc != null)
			{
				m_contentBuilder.AddFileToContent(package, CidType.AppPackage, urlLoc.Value, m_admin,
					getApsPackageArchivePrefix(package)
				);
			}
			else
			{
				// A missing archive location is reported as an InformationalException instead of
				// being skipped.
				throw new InformationalException(
					"Information about APS package archive location is not available"
				);
			}
		}

		protected override string getPackageUid(PSASQLRecordSet rs)
		{
			return rs["registryUid"];
		}

		private XPathNavigator m_packagesGlobalSettings = null;
		private XPathNavigator packagesGlobalSettings
		{
			get
			{
				if (m_packagesGlobalSettings == null)
				{
					// The utility runs only on the first access after a reset; its raw output is
					// logged before parsing, and output that is not well-formed XML makes the
					// XPathDocument constructor throw.
					string resp = DumpEnv.execApiCli("aps", new Dictionary<string, string> { { "--get-packages-global-settings", null } }).OutputString;
					DumpEnv.addDebug("Utility result: " + resp);
					using (StringReader reader = new StringReader(resp))
					{
						XPathDocument doc = new XPathDocument(reader);
						m_packagesGlobalSettings = doc.CreateNavigator();
					}
				}
				return m_packagesGlobalSettings;
			}
		}
	}
}
