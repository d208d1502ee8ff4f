using System;
using System.Threading;
using WinAgentWebIntf;

namespace MigrationAgent
{
	/// <summary>
	/// The agent's host: serves the web service until it is interrupted (Ctrl+C or SIGINT).
	/// </summary>
	class Program
	{
		static void Main()
		{
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
			WebServerLauncher.StartWebServer();
			Console.WriteLine("Migration agent started.");
			stop.WaitOne();
			WebServerLauncher.StopWebServer();
			Console.WriteLine("Migration agent stopped.");
		}
	}
}
