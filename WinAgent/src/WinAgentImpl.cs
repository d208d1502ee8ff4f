using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace WinAgent
{
	/// <summary>
	/// The agent of one migration session, living in the session's AppDomain. It finds the
	/// migrator platforms (IMigratorPlatform classes of the *MigratorPlatform.dll assemblies
	/// beside it) and hands out the agents of the detected ones, and the database agent.
	/// </summary>
	public class WinAgentImpl : MarshalByRefObject
	{
		public const string SessionLogFileName = "SessionLog.txt";

		private Guid m_sessionKey;
		private string m_sessionFolder;
		private ArrayList m_platforms;

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Binds the agent to its session folder, whose name is the session id, and writes the
		/// session's log there.
		/// </summary>
		public void Init(string sessionFolder)
		{
			m_sessionKey = new Guid(Path.GetFileName(sessionFolder));
			m_sessionFolder = sessionFolder;
			Logger.AddLogWriter(new ixvarel.Logger.TraceFileLogWriter("SessionLog", Path.Combine(sessionFolder, SessionLogFileName)));
			Logger.Debug("Session agent started", sessionFolder);
		}

		public Version CoreVersion
		{
			get { return typeof(WinAgentImpl).Assembly.GetName().Version; }
		}

		/// <summary>
		/// The detected platforms as &lt;panel-detection&gt;&lt;panel id="..." name="..."/&gt;...&lt;/panel-detection&gt;.
		/// </summary>
		public string GetHostInfo()
		{
			StringBuilder sb = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				w.WriteStartElement("panel-detection");
				foreach (IMigratorPlatform platform in DetectedPlatforms)
				{
					w.WriteStartElement("panel");
					w.WriteAttributeString("id", platform.PlatformID);
					w.WriteAttributeString("name", platform.PlatformName);
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
			Logger.Debug("Host info", sb.ToString());
			return sb.ToString();
		}

		/// <summary>
		/// The agent of a detected platform, as a proxy that crosses the AppDomain boundary.
		/// </summary>
		public IAgent SelectAgent(string platformId)
		{
			// The database agent is no panel: it is asked for by its id, never detected.
			if (String.Compare(DatabaseAgent.DatabaseAgentImpl.DatabaseAgentId, platformId, true) == 0)
				return new AgentProxy(new DatabaseAgent.DatabaseAgentImpl(), m_sessionFolder);
			foreach (IMigratorPlatform platform in DetectedPlatforms)
			{
				if (String.Compare(platform.PlatformID, platformId, true) == 0)
					return new AgentProxy(platform.GetAgent(m_sessionKey), m_sessionFolder);
			}
			throw new ApplicationException(String.Format("Platform '{0}' is not detected on this host.", platformId));
		}

		private ArrayList DetectedPlatforms
		{
			get
			{
				ArrayList detected = new ArrayList();
				foreach (IMigratorPlatform platform in Platforms)
				{
					try
					{
						if (platform.PlatformDetected)
							detected.Add(platform);
					}
					catch (Exception ex)
					{
						Msc.HandleException(ex);
					}
				}
				return detected;
			}
		}

		private ArrayList Platforms
		{
			get
			{
				if (m_platforms == null)
				{
					m_platforms = new ArrayList();
					string dir = Path.GetDirectoryName(typeof(WinAgentImpl).Assembly.Location);
					foreach (string file in ixvarel.FileUtils.GetFiles(dir, "*MigratorPlatform.dll"))
					{
						Assembly asm = ixvarel.AssemblyLoader.LoadAssembly(file);
						if (asm == null)
							continue;
						foreach (Type t in asm.GetTypes())
						{
							if (!t.IsAbstract && typeof(IMigratorPlatform).IsAssignableFrom(t))
							{
								try
								{
									m_platforms.Add(Activator.CreateInstance(t));
								}
								catch (Exception ex)
								{
									Msc.HandleException(ex);
								}
							}
						}
					}
				}
				return m_platforms;
			}
		}
	}

	/// <summary>
	/// Hands an agent's calls on across the AppDomain boundary. A dump whose description names no
	/// folder goes to the folder of the session named after the platform.
	/// </summary>
	public class AgentProxy : MarshalByRefObject, IAgent
	{
		private IAgent m_agent;
		private string m_sessionFolder;

		public AgentProxy(IAgent agent, string sessionFolder)
		{
			m_agent = agent;
			m_sessionFolder = sessionFolder;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public DumpDescription InitializeDump(DumpDescription dumpDesc) { return m_agent.InitializeDump(dumpDesc); }
		public Version AgentVersion { get { return m_agent.AgentVersion; } }

		public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts)
		{
			if (dumpDesc != null && dumpDesc.m_RemoteNativeDumpDirectory == null)
				dumpDesc.m_RemoteNativeDumpDirectory = Path.Combine(m_sessionFolder, dumpDesc.m_SourcePlatformID);
			return m_agent.PrepareDump(dumpDesc, selectedAccounts);
		}

		public string PlatformID { get { return m_agent.PlatformID; } }
		public bool Initialize(MigrationParameters param) { return m_agent.Initialize(param); }
		public AgentStatus Status { get { return m_agent.Status; } }
		public string GetQuickInfoXml() { return m_agent.GetQuickInfoXml(); }
		public string GetIPAddressesXml(string selectedAccounts) { return m_agent.GetIPAddressesXml(selectedAccounts); }
	}
}
