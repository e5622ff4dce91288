using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace BrabeZa
{
	static class Program
	{
		/// <summary>Serves the dongle's data until standard input closes or Ctrl-C. Options come from TalraZo.xml beside the exe.</summary>
		static int Main(string[] args)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			string optionsFile = Path.Combine(dir, "TalraZo.xml");
			var options = new TalraZoOptions();
			if (File.Exists(optionsFile))
				using (var f = File.OpenRead(optionsFile))
					options = (TalraZoOptions)new XmlSerializer(typeof(TalraZoOptions)).Deserialize(f);

			if (options.NO_LOG == 1)
				global::TalraZo.Log.disabled = true;
			else
				global::TalraZo.Log.Init(Path.Combine(dir, "TalraZo.log"));

			var hl = new USBHIDLink(options.DONGLE_VID, options.DONGLE_PID, TalraZo.IsRunningOnMono());
			var server = new TalraZo(hl, options);
			server.StartServer();
			if (server.LastError != ServerError.NONE)
				Console.WriteLine("Error: " + server.LastError);
			Console.WriteLine("TalraZo serving on port " + options.TCP_SOCKET_PORT + (hl.dongle_init_error ? ", no dongle found" : ""));

			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
			stop.WaitOne();

			server.StopServer();
			hl.destroy();
			return server.LastError == ServerError.NONE ? 0 : 1;
		}
	}
}
