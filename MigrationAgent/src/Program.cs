using System;
using Mono.Unix;
using Mono.Unix.Native;
using WinAgentWebIntf;

namespace MigrationAgent
{
	/// <summary>
	/// The agent's host: serves the web service until it gets SIGINT (Ctrl+C) or SIGTERM.
	/// </summary>
	class Program
	{
		static void Main()
		{
			UnixSignal[] stop = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
			WebServerLauncher.StartWebServer();
			Console.WriteLine("Migration agent started.");
			UnixSignal.WaitAny(stop);
			WebServerLauncher.StopWebServer();
			Console.WriteLine("Migration agent stopped.");
		}
	}
}
