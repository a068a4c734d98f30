// Stand-in for the game's server as a console program: Server [--port N] [--data FOLDER] serves on 127.0.0.1:N
// (default 8080) from FOLDER (default ./ServerData) until Ctrl+C.
using System;
using System.Threading;

namespace LocalServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 8080;
			string data = "ServerData";
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
				{
					i++;
				}
				else if (args[i] == "--data" && i + 1 < args.Length)
				{
					data = args[++i];
				}
				else
				{
					Console.Error.WriteLine("usage: Server [--port N] [--data FOLDER]");
					return 2;
				}
			}
			using (GameServer server = new GameServer(port, data))
			{
				server.Start();
				Console.WriteLine("serving http://127.0.0.1:{0}/ from {1}", server.Port, server.DataFolder);
				ManualResetEventSlim done = new ManualResetEventSlim();
				Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					done.Set();
				};
				done.Wait();
			}
			return 0;
		}
	}
}
