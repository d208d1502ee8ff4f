using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace Agent.Tests
{
	/// <summary>
	/// The agent's session jobs over SOAP, against the agent started from its install folder.
	/// </summary>
	public class SessionJobsTests : IDisposable
	{
		private AgentHost m_agent = new AgentHost();

		public void Dispose()
		{
			m_agent.Dispose();
		}

		private string open(string description)
		{
			return AgentHost.Field(m_agent.Call("OpenMigrationSession", "Description", description), "SessionId");
		}

		[Fact]
		public void StopFreesThePort()
		{
			Assert.Contains("Invalid request path!", m_agent.Get("/x"));
			m_agent.Stop();
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_agent.Port));
		}

		[Fact]
		public void RequestOutsideTheApplicationGetsTheInvalidPathPage()
		{
			string page = m_agent.Get("/other");
			Assert.Contains("Invalid request path!", page);
			Assert.Contains("/MigrationAgent/Default.aspx", page);
			Assert.Contains("AgentWebService.asmx", m_agent.Get("/MigrationAgent/Default.aspx"));
		}

		[Fact]
		public void SessionsAreOpenedListedAndClosed()
		{
			string first = open("first");
			string second = open("second");
			XmlElement list = m_agent.Call("SessionList");
			Assert.Equal(new[] { "first", "second" }, list.GetElementsByTagName("Description").Cast<XmlNode>().Select(n => n.InnerText).OrderBy(s => s));
			m_agent.Call("CloseMigrationSession", "SessionId", first);
			string ids = m_agent.Call("SessionList").InnerXml;
			Assert.DoesNotContain(first, ids);
			Assert.Contains(second, ids);
			Assert.False(Directory.Exists(Path.Combine(m_agent.Folder, "Sessions", first)));
		}

		[Fact]
		public void HostInfoOfEachSessionAndFaultForAnUnknownOne()
		{
			string sid = open("host");
			XmlElement info = m_agent.Call("GetHostInfo", "SessionId", sid);
			Assert.Equal("1.0.0.0", AgentHost.Field(info, "Version"));
			string unknown = Guid.NewGuid().ToString();
			SoapFault fault = Assert.Throws<SoapFault>(() => m_agent.Call("GetHostInfo", "SessionId", unknown));
			Assert.Contains(unknown, fault.Message);
		}

		[Fact]
		public void SessionLogIsListedAndReadInChunks()
		{
			string sid = open("log");
			m_agent.Call("GetHostInfo", "SessionId", sid);
			XmlElement files = m_agent.Call("GetSessionLogFiles", "SessionId", sid);
			string name = files.GetElementsByTagName("string").Cast<XmlNode>().Single().InnerText;
			byte[] read = m_agent.ReadInChunks(50, offset => m_agent.Call("GetSessionLogFile", "SessionId", sid, "FileName", name, "Offset", offset, "Length", 50));
			Assert.Equal(File.ReadAllBytes(Path.Combine(m_agent.Folder, "Sessions", sid, name)), read);
			Assert.Contains("Host info", System.Text.Encoding.UTF8.GetString(read));
			SoapFault outside = Assert.Throws<SoapFault>(() => m_agent.Call("GetSessionLogFile", "SessionId", sid, "FileName", "../../MigrationAgent.exe.config", "Offset", 0, "Length", 10));
			Assert.Contains("outside", outside.Message);
		}
	}
}
