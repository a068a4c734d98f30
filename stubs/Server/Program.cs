// Stand-in for the game's server as a console program: Server [--port N] [--data FOLDER] serves on 127.0.0.1:N
// (default 8080) from FOLDER (default ./ServerData) until Ctrl+C; the operator switches are in GameServer.Maintenance.cs.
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
			string maintenance = null;
			bool timeError = false, forceUpdate = false, otherDevice = false;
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
				else if (args[i] == "--maintenance" && i + 1 < args.Length)
				{
					maintenance = args[++i];
				}
				else if (args[i] == "--time-error" || args[i] == "--force-update" || args[i] == "--other-device")
				{
					timeError |= args[i] == "--time-error";
					forceUpdate |= args[i] == "--force-update";
					otherDevice |= args[i] == "--other-device";
				}
				else
				{
					Console.Error.WriteLine("usage: Server [--port N] [--data FOLDER] [--maintenance MESSAGE] [--time-error] [--force-update] [--other-device]");
					return 2;
				}
			}
			using (GameServer server = new GameServer(port, data) { Maintenance = maintenance, TimeError = timeError, ForceUpdate = forceUpdate, OtherDevice = otherDevice })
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
