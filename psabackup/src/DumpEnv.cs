using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Threading;
using System.Xml;
using psaobsolete;

namespace psabackup
{
	/// <summary>
	/// What to back up: clients and domains by their database ids, and where to.
	/// </summary>
	public class DumpParams
	{
		public bool m_dumpServerInfo;
		public bool m_nostop;
		public bool m_nostop_domain;
		public bool m_dumpMail = true;
		public string m_dumpFile;
		public ArrayList m_clients = new ArrayList();
		public ArrayList m_domains = new ArrayList();

		/// <summary>
		/// The archive the backup writes.
		/// </summary>
		public string arcName()
		{
			return m_dumpFile;
		}
	}

	/// <summary>
	/// What the backup and restore environments share.
	/// </summary>
	public class CommonEnv
	{
		public static string GetTempPath()
		{
			return Path.GetTempPath();
		}
	}

	/// <summary>
	/// Backs up the selected clients (each with all its domains) and domains of the panel
	/// database into the archive arcName(), as info.xml:
	/// &lt;backup&gt;&lt;client id="" login="" name=""&gt;&lt;domain id="" name=""/&gt;...&lt;/client&gt;...&lt;/backup&gt;.
	/// An id that the database lacks is a warning, written to the warnings log beside the archive
	/// when one is named.
	/// </summary>
	public class DumpEnv : CommonEnv, IDisposable
	{
		private DumpParams m_params;
		private ITaskProgress m_progress;
		private string m_warningsLogName;
		private Thread m_thread;

		public DumpEnv(DumpParams dumpParams, ITaskProgress progress) : this(dumpParams, progress, null)
		{
		}

		public DumpEnv(DumpParams dumpParams, ITaskProgress progress, string warningsLogName)
		{
			m_params = dumpParams;
			m_progress = progress;
			m_warningsLogName = warningsLogName;
		}

		public void start()
		{
			using (ITask task = m_progress.startTask("Backup"))
			using (PSAMySQLDatabase db = new PSAMySQLDatabase())
			{
				XmlDocument info = new XmlDocument();
				XmlElement root = info.CreateElement("backup");
				info.AppendChild(root);
				Hashtable clients = new Hashtable();
				foreach (string id in m_params.m_clients)
				{
					XmlElement client = dumpClient(db, root, clients, id);
					if (client != null)
						foreach (DataRow d in db.query("SELECT id FROM domains WHERE cl_id = @0 ORDER BY name", id).Rows)
							dumpDomain(db, root, clients, Convert.ToString(d["id"]));
				}
				foreach (string id in m_params.m_domains)
					dumpDomain(db, root, clients, id);
				task.addLog("Writing " + arcName());
				using (PSAZipper zip = new PSAZipper(arcName()))
					zip.addXmlToZip("info.xml", info);
			}
		}

		/// <summary>
		/// Runs start on a thread of its own; Dispose waits for it to end.
		/// </summary>
		public void startAsync()
		{
			m_thread = new Thread(delegate()
			{
				try
				{
					start();
				}
				catch (Exception ex)
				{
					m_progress.showError(ex.Message, ex.ToString());
				}
			});
			m_thread.Start();
		}

		public void Dispose()
		{
			if (m_thread != null)
				m_thread.Join();
		}

		private string arcName()
		{
			return m_params.arcName();
		}

		private XmlElement dumpClient(PSAMySQLDatabase db, XmlElement root, Hashtable clients, string id)
		{
			if (clients.ContainsKey(id))
				return (XmlElement)clients[id];
			DataTable rows = db.query("SELECT id, login, pname FROM clients WHERE id = @0", id);
			if (rows.Rows.Count == 0)
			{
				warning(String.Format("Client ({0}) isn't found in database", id));
				return null;
			}
			XmlElement client = root.OwnerDocument.CreateElement("client");
			client.SetAttribute("id", id);
			client.SetAttribute("login", Convert.ToString(rows.Rows[0]["login"]));
			client.SetAttribute("name", Convert.ToString(rows.Rows[0]["pname"]));
			root.AppendChild(client);
			clients[id] = client;
			return client;
		}

		private void dumpDomain(PSAMySQLDatabase db, XmlElement root, Hashtable clients, string id)
		{
			DataTable rows = db.query("SELECT id, name, cl_id FROM domains WHERE id = @0", id);
			if (rows.Rows.Count == 0)
			{
				warning(String.Format("Domain ({0}) isn't found in database", id));
				return;
			}
			XmlElement client = dumpClient(db, root, clients, Convert.ToString(rows.Rows[0]["cl_id"]));
			if (client == null || client.SelectSingleNode("domain[@id='" + id + "']") != null)
				return;
			XmlElement domain = root.OwnerDocument.CreateElement("domain");
			domain.SetAttribute("id", id);
			domain.SetAttribute("name", Convert.ToString(rows.Rows[0]["name"]));
			client.AppendChild(domain);
		}

		private void warning(string message)
		{
			m_progress.showWarning(message, null);
			if (m_warningsLogName != null)
				File.AppendAllText(Path.Combine(Path.GetDirectoryName(arcName()), m_warningsLogName), message + Environment.NewLine);
		}
	}
}
