using System;
using System.Diagnostics;
using System.IO;

namespace FlashModel.Tests {
	/// <summary>
	/// A pseudo-terminal from socat with stubs/EcuStandIn, or with a silent command, at its other end.
	/// </summary>
	sealed class StandIn : IDisposable {
		public const string Vin = "WBAPM71000A123456";

		private readonly Process _socat;

		public string Port { get; } = Path.Combine(Path.GetTempPath(), "dcan-" + Guid.NewGuid().ToString("N"));

		StandIn(string command) {
			var start = new ProcessStartInfo("socat") { RedirectStandardError = true };
			start.ArgumentList.Add("PTY,link=" + Port + ",raw,echo=0");
			start.ArgumentList.Add("EXEC:" + command);
			_socat = Process.Start(start);
		}

		/// <summary>
		/// The engine module with this image; ready once the stand-in says so.
		/// </summary>
		public static StandIn Module(string imageFile) {
			var standIn = new StandIn(string.Join(" ", "dotnet", Path.Combine(AppContext.BaseDirectory, "EcuStandIn.dll"), imageFile, Vin, "12.6", "3"));
			standIn._socat.StandardError.ReadLine();
			return standIn;
		}

		/// <summary>
		/// A cable with no module behind it.
		/// </summary>
		public static StandIn Silent() {
			var standIn = new StandIn("sleep 30");
			while(!File.Exists(standIn.Port))
				System.Threading.Thread.Sleep(10);
			return standIn;
		}

		public void Dispose() {
			_socat.Kill(true);
			_socat.WaitForExit();
		}
	}
}
