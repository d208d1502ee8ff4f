using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using WinAgentWebIntf;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ixvarel.Logger;
using Logger = ForeignMigratorCore.Logger.Logger;

namespace WinAgentWebSrv
{
	/// <summary>
	/// Summary description for PMMWebServer.
	/// </summary>
	public class PMMWebServer : MarshalByRefObject
	{
		/// <summary>
		/// Create new instance of PMMWebServer.
		/// </summary>
		public PMMWebServer()
		{
			try
			{
				// Subscribing to unload lets the listener be closed and the launcher restart the
				// server when this application domain goes away.
				Thread.GetDomain().DomainUnload += new EventHandler(domainUnload);
				string logFileName = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PMMWebServer.log");
				// The old log is deleted so each instance starts with a fresh file. A failed
				// delete is reported but does not stop the rest of the setup.
				if (File.Exists(logFileName))
				{
					try
					{
						File.Delete(logFileName);
					}
					catch(Exception ex)
					{
					  Msc.HandleException(ex);
					}
				}
				AbstractLogWriter writer = new TraceFileLogWriter("PMMWebServerLog", logFileName);
				Logger.AddLogWriter(writer);
			}
			catch(Exception ex)
			{
			  Msc.HandleException(ex);
			}
			Logger.Debug("PMMWebServer was created");
		}

		/// <summary>
		/// Stops the web server on domain unload and restarts it through the launcher.
		/// </summary>
		private void domainUnload(object Sender, EventArgs e)
		{
			try
			{
				StopWebServer();
			}
			catch(Exception ex)
			{
				Msc.HandleException(ex);
			}
			// Restart only when a launcher was supplied and it is not exiting. Otherwise the
			// server stays stopped after the domain unloads.
			if (m_launcher != null && !m_launcher.IsExit)
			{
				m_launcher.Start();
			}
		}

		/// <summary>
		/// Disable Lifetime for this object.
		/// </summary>
		/// <returns>Always returns null</returns>
		public override object InitializeLifetimeService()
		{
			// A null lifetime means the remoting lease never expires, so a proxy to this object
			// stays usable for as long as the domain lives.
			return null;
		}


		private WinAgentWebIntf.WebServerLauncher m_launcher;

		private int m_maxConnections = 10000;
		/// <summary>
		/// Maximum connections
		/// </summary>
		public int MaxConnections
		{
			get
			{
				return m_maxConnections;
			}
			set
			{
				m_maxConnections = value;
				// Values of zero or below are clamped to 1. For example, setting -5 gives a listen
				// backlog of 1.
				if (m_maxConnections <= 0)
				{
					m_maxConnections = 1;
				}
			}
		}

		private IPAddress m_ip;
		/// <summary>
		/// IP address for bind of Web Server.
		/// </summary>
		public IPAddress IPAddress
		{
			get
			{
				return m_ip;
			}
		}

		private ushort m_port;
		/// <summary>
		/// Port for bind of Web Server.
		/// </summary>
		public ushort Port
		{
			get
			{ 
				return m_port;
			}
		}

		// This event paces the accept loop: it is reset before each accept and set when that
		// accept's callback finishes.
		private ManualResetEvent m_event = new ManualResetEvent(false);
		private Socket m_socket;

		/// <summary>
		/// Start Web Server with specified IP address and port of listening 
		/// and launcher of Web Server.
		/// </summary>
		/// <param name="ipAddress">IP address of listening socket</param>
		/// <param name="port">port for listening</param>
		/// <param name="launcher">launcher used to restart Web Server</param>
		public void StartWebServer(IPAddress ipAddress, ushort port, WinAgentWebIntf.WebServerLauncher launcher)
		{
			m_launcher = launcher;
			m_ip = ipAddress;
			m_port = port;
			doStartWebServer();
		}

		/// <summary>
		/// Starting Web Server instance.
		/// </summary>
		protected void doStartWebServer()
		{
			Logger.Debug("Starting web server...");
			IPEndPoint ep;
			// A null address binds to all local interfaces.
			if (IPAddress != null)
			{
				ep = new IPEndPoint(IPAddress, Port);
			}
			else
			{
				ep = new IPEndPoint(System.Net.IPAddress.Any, Port);
			}
			Logger.Debug("Do connect");
			m_socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			m_socket.Bind(ep);
			// MaxConnections is used as the listen backlog, not as a limit on requests being
			// handled.
			m_socket.Listen(MaxConnections);
			// The accept loop runs on a pool thread, so this method returns as soon as the socket
			// is bound and listening.
			ThreadPool.QueueUserWorkItem(new WaitCallback(webServerProc));
			Logger.Debug("Web server started");
		}

		/// <summary>
		/// Stop Web Server instance.
		/// </summary>
		public void StopWebServer()
		{
			Logger.Debug("Stopping web server...");
			if (m_socket != null)
			{
				Socket s = m_socket;
				// Clearing the field before closing makes the accept loop's while condition fail
				// on its next check.
				m_socket = null; // forbid further operations
				try
				{
					// Wakes the loop waiting in WaitOne so it can see the null socket and exit.
					m_event.Set();
					s.Close();
					Thread.Sleep(100);
				}
				catch(Exception ex)
				{
					Logger.IgnoreError(ex);
				}
			}
			Logger.Debug("Web server stopped");
		}

		/// <summary>
		/// Procedure for accept request from client and process their.
		/// </summary>
		/// <param name="o">stub.</param>
		private void webServerProc(object o)
		{ 
			while(m_socket != null)
			{
				// Reset before BeginAccept so the loop waits for this accept's callback. Only one
				// accept is pending at a time, so requests are handled one after another.
				m_event.Reset();
				try
				{
					m_socket.BeginAccept(
						new AsyncCallback(processWebRequest), 
						m_socket);  
				}
				catch(Exception ex) when (m_socket == null)
				{
					// StopWebServer ran between the check and the accept.
					Logger.IgnoreError(ex);
					break;
				}
				m_event.WaitOne();
			}
		}

		/// <summary>
		/// Process request from client.
		/// </summary>
		/// <param name="ar">state of socket operation.</param>
		private void processWebRequest(IAsyncResult ar)
		{
			try
			{
				// After a stop, m_socket may be null or closed here. The resulting exception goes
				// to the handler, and the finally block still signals the loop.
				Socket s = m_socket.EndAccept(ar);
				if (s != null)
				{
					try
					{
						Logger.Debug("Creating PMMWebRequest");
						using(PMMWebRequest request = new PMMWebRequest(s))
							request.ProcessWebRequest();
						Logger.Debug("Ending PMMWebRequest");
					}
					finally
					{
						if (s.Connected)
						{
							s.Close();
						}
					}
				}
			}
			catch(Exception ex)
			{
				Msc.HandleException(ex);
			}
			finally
			{
				// Always signal, so the loop resumes even when a request failed.
				m_event.Set();
			}
		}
	}
}
