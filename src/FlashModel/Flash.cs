/*
 * Drives the engine module over an IVehicleConnector with diagnostic requests. Each request goes
 * through Request, which keeps only positive answers, and ReadMemory builds on it to fetch bytes
 * at an address. IdentifyECU opens the connector and checks that the module answers;
 * PopulateECUInfo then fills the held ECUInfo, which GetRecomendedWriteType compares with a file's
 * software code. ReadFlash and WriteFlash run long jobs: StartProcess resets the static progress
 * state, the loops advance it block by block, Fail records errors, and EndProcess in a finally
 * block marks completion however the job ends. WriteFlash takes its range from the static
 * WriteType, which must be set beforehand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FlashObjects;
using VehicleConnector;

namespace FlashModel {
	/// <summary>
	/// Talks to the engine module through the connector. A read or write reports through the
	/// static state, which the window polls until ProcessComplete or CriticalError is set.
	/// </summary>
	public class Flash {
		/// <summary>
		/// 0x214000 bytes, or 2,179,072: the whole image, in the file and in the module alike.
		/// </summary>
		private const int ImageSize = 0x214000;
		private const int MapStart = 0x180000;
		/// <summary>
		/// The map runs from 0x180000 through 0x1FFFFF inclusive, which is 0x80000 bytes.
		/// </summary>
		private const int MapEnd = 0x1FFFFF;
		/// <summary>
		/// The software code is 8 ASCII bytes at 0x400, and the 4-byte part number follows at
		/// 0x408.
		/// </summary>
		private const int SoftwareCodeAddress = 0x400;
		private const int PartNumberAddress = 0x408;
		/// <summary>
		/// Both sizes put 255 data bytes in a frame: the service byte plus 254 read bytes, or an
		/// 8-byte header plus 247 written bytes. 255 is the most that DCAN's single length byte can
		/// carry.
		/// </summary>
		private const int ReadBlockSize = 0xFE;
		private const int WriteBlockSize = 0xF7;

		private readonly IVehicleConnector _connector;

		public Flash(IVehicleConnector connector, ECUInfo ecuInfo) {
			_connector = connector;
			ECUInfo = ecuInfo;
		}

		public ECUInfo ECUInfo { get; private set; }

		/// <summary>
		/// These are static, so every Flash instance shares them, and each job overwrites what the
		/// last one left.
		/// </summary>
		public static bool CommInProcess { get; private set; }
		public static FlashWriteType WriteType { get; set; }
		public static bool ProcessComplete { get; set; }
		public static int ProgressValue { get; private set; }
		public static int ProgressMax { get; private set; }
		public static string TopStatus { get; private set; }
		public static List<string> ProgressMessages { get; } = new List<string>();
		public static List<string> ErrorMessages { get; } = new List<string>();
		public static bool CriticalError { get; private set; }

		public CommStatus IdentifyECU() {
			if(!_connector.Open())
				return CommStatus.NoCable;

			// 0x3E 0x00 asks the module to answer, and any positive 0x7E reply counts as present.
			if(Request(0x3E, 0x00) == null)
				return CommStatus.NoModule;

			return CommStatus.OK;
		}

		public ECUInfo PopulateECUInfo() {
			var vin = Request(0x22, 0xF1, 0x90);
			var variantIndex = Request(0x22, 0xF1, 0x50);
			var programStatus = Request(0x22, 0xF1, 0x51);
			// This reads 12 bytes from 0x400: the 8-byte software code, then the 4-byte part
			// number.
			var ident = ReadMemory(SoftwareCodeAddress, PartNumberAddress + 4 - SoftwareCodeAddress);

			ECUInfo.ModulePresent = Request(0x3E, 0x00) != null;
			ECUInfo.Protocol = _connector.Protocol;
			// Each 0x22 answer starts with 0x62 and the two identifier bytes, so the value begins
			// at index 3.
			ECUInfo.Vin = vin == null ? "" : Encoding.ASCII.GetString(vin, 3, vin.Length - 3);
			// The variant index is shown in decimal, so 3 gives "3"; the status uses X2, so 1
			// gives "01".
			ECUInfo.VariantIndex = variantIndex == null ? "" : variantIndex[3].ToString();
			ECUInfo.ProgramStatus = programStatus == null ? "" : programStatus[3].ToString("X2");
			ECUInfo.SoftwareCode = ident == null ? "" : Encoding.ASCII.GetString(ident, 0, 8);
			// Takes bytes 8 to 11 of ident as hex without dashes: 12 34 AB CD gives "1234ABCD",
			// and an erased ident gives "FFFFFFFF".
			ECUInfo.PartNumber = ident == null ? "" : BitConverter.ToString(ident, PartNumberAddress - SoftwareCodeAddress, 4).Replace("-", "");
			ECUInfo.BatteryVoltage = string.Format("{0:0.0} V", GetECUVoltage());

			return ECUInfo;
		}

		/// <summary>
		/// The battery voltage that the module measures, 0 where it doesn't answer.
		/// </summary>
		public double GetECUVoltage() {
			var answer = Request(0x22, 0xF1, 0x52);
			// The value is millivolts, high byte first: 0x31 0x38 is 12600, which gives 12.6.
			return answer == null ? 0 : (answer[3] << 8 | answer[4]) / 1000.0;
		}

		/// <summary>
		/// False only when the PC runs on battery. Windows only.
		/// </summary>
		public bool CheckForACPower() {
			SystemPowerStatus status;
			// A failed call counts as AC power; only an ACLineStatus of 0 (offline) gives false,
			// so 255 (unknown) passes.
			return !GetSystemPowerStatus(out status) || status.ACLineStatus != 0;
		}

		public bool ValidateFile(string file) {
			var image = File.ReadAllBytes(file);
			// The file must be exactly 0x214000 bytes, with printable ASCII from 0x20 to 0x7E at
			// 0x400 to 0x407. An erased code of 0xFF bytes fails, and a missing file throws.
			return image.Length == ImageSize && image.Skip(SoftwareCodeAddress).Take(8).All(b => b >= 0x20 && b < 0x7F);
		}

		public ECUInfo GetSoftwareCodeFromFile(string file) {
			var image = File.ReadAllBytes(file);
			// Only SoftwareCode is set, and a file shorter than 0x408 bytes gives an empty string.
			return new ECUInfo {
				SoftwareCode = image.Length < SoftwareCodeAddress + 8 ? "" : Encoding.ASCII.GetString(image, SoftwareCodeAddress, 8)
			};
		}

		/// <summary>
		/// A file with the identified module's software code needs only its map written.
		/// </summary>
		public FlashWriteType GetRecomendedWriteType(string file) {
			if(!ValidateFile(file))
				return FlashWriteType.None;

			// A null ECUInfo leaves nothing to compare, so Complete is recommended. A valid file's
			// code is 8 printable bytes, so it never matches the empty code left by a failed read.
			if(ECUInfo != null && GetSoftwareCodeFromFile(file).SoftwareCode == ECUInfo.SoftwareCode)
				return FlashWriteType.Map;

			return FlashWriteType.Complete;
		}

		public void ReadFlash(string file) {
			StartProcess(ImageSize - 1, "Reading ECU");

			try {
				var image = new byte[ImageSize];

				for(var address = 0; address < ImageSize; address += ReadBlockSize) {
					// The last block is short: 254 × 8579 reaches 0x213FFA, which leaves 6 bytes,
					// so ProgressValue ends at 0x213FFF.
					var size = Math.Min(ReadBlockSize, ImageSize - address);
					var data = ReadMemory(address, size);

					if(data == null) {
						Fail(string.Format("No answer reading 0x{0:X6}", address));
						// The return still runs the finally block, so ProcessComplete gets set.
						return;
					}

					Array.Copy(data, 0, image, address, size);
					ProgressValue = address + size - 1;
				}

				File.WriteAllBytes(file, image);
				ProgressMessages.Add("Read complete");
			}
			catch(Exception e) {
				Fail(e.Message);
			}
			finally {
				EndProcess();
			}
		}

		/// <summary>
		/// Writes the range that Flash.WriteType names, from the same offsets of the file.
		/// </summary>
		public bool WriteFlash(string file) {
			// None and Complete, like ForceComplete, write the whole image; only Map and ForceMap
			// narrow the range.
			var map = WriteType == FlashWriteType.Map || WriteType == FlashWriteType.ForceMap;
			var start = map ? MapStart : 0;
			var end = map ? MapEnd : ImageSize - 1;

			StartProcess(end, map ? "Writing map" : "Writing ECU");

			try {
				var image = File.ReadAllBytes(file);

				// 0x10 0x02 opens the programming session; the StandIn module refuses the erase
				// and the writes without it.
				if(Request(0x10, 0x02) == null)
					return Fail("Programming session refused");

				ProgressMessages.Add("Erasing");
				// This is routine 31 01 FF 00, then the start and the length, 4 bytes each with
				// the high byte first. For a map write these are 00 18 00 00 and 00 08 00 00.
				var erase = new byte[] {0x31, 0x01, 0xFF, 0x00, 0, 0, 0, 0, 0, 0, 0, 0};
				PutNumber(erase, 4, start, 4);
				PutNumber(erase, 8, end - start + 1, 4);
				if(Request(erase) == null)
					return Fail("Erase refused");

				ProgressMessages.Add("Writing");
				for(var address = start; address <= end; address += WriteBlockSize) {
					// A map of 0x80000 bytes takes 2123 blocks, and the last one holds 154 bytes.
					var count = Math.Min(WriteBlockSize, end + 1 - address);
					var request = new byte[count + 8];
					request[0] = 0x3D;
					request[1] = 0x24;
					PutNumber(request, 2, address, 4);
					PutNumber(request, 6, count, 2);
					// A file too short for the address throws here, and the catch turns that into
					// a Fail.
					Array.Copy(image, address, request, 8, count);

					if(Request(request) == null)
						return Fail(string.Format("No answer writing 0x{0:X6}", address));

					ProgressValue = address + count - 1;
				}

				// 0x11 0x01 resets the module. PopulateECUInfo then rereads it, so ECUInfo shows
				// the new software code and status.
				if(Request(0x11, 0x01) == null)
					return Fail("Reset refused");

				PopulateECUInfo();
				ProgressMessages.Add("Write complete");
				return true;
			}
			catch(Exception e) {
				return Fail(e.Message);
			}
			finally {
				// WriteType is cleared on success and on failure alike, so every write needs it
				// set again.
				WriteType = FlashWriteType.None;
				EndProcess();
			}
		}

		/// <summary>
		/// ProcessComplete is left as it is here; only EndProcess sets it.
		/// </summary>
		static void StartProcess(int progressMax, string topStatus) {
			CommInProcess = true;
			CriticalError = false;
			ProgressMessages.Clear();
			ErrorMessages.Clear();
			ProgressValue = 0;
			ProgressMax = progressMax;
			TopStatus = topStatus;
			ProgressMessages.Add(topStatus);
		}

		static void EndProcess() {
			ProcessComplete = true;
			CommInProcess = false;
		}

		/// <summary>
		/// The message goes in before the flag, so the watcher always finds one.
		/// </summary>
		static bool Fail(string message) {
			ErrorMessages.Add(message);
			CriticalError = true;
			return false;
		}

		byte[] ReadMemory(int address, int size) {
			var request = new byte[8];
			request[0] = 0x23;
			request[1] = 0x24;
			PutNumber(request, 2, address, 4);
			PutNumber(request, 6, size, 2);
			var answer = Request(request);
			// A positive answer is 0x63 followed by exactly size bytes. Any other length,
			// including a short reply, gives null.
			return answer == null || answer.Length != size + 1 ? null : answer.Skip(1).ToArray();
		}

		/// <summary>
		/// Puts the number into count bytes of the request, high byte first.
		/// </summary>
		static void PutNumber(byte[] request, int offset, int number, int count) {
			// PutNumber(request, 2, 0x180000, 4) writes 00 18 00 00; bytes above count are
			// dropped.
			for(var i = 0; i < count; i++)
				request[offset + i] = (byte)(number >> 8 * (count - 1 - i));
		}

		/// <summary>
		/// The answer where it is positive (the service plus 0x40), else null.
		/// </summary>
		byte[] Request(params byte[] request) {
			var answer = _connector.SendMessage(request);
			// Negative answers begin with 0x7F, so they fail the service + 0x40 check and give
			// null as well.
			return answer != null && answer.Length > 0 && answer[0] == request[0] + 0x40 ? answer : null;
		}

		/// <summary>
		/// The fields follow the Win32 SYSTEM_POWER_STATUS layout so that GetSystemPowerStatus can
		/// fill them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SystemPowerStatus {
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte SystemStatusFlag;
			public int BatteryLifeTime;
			public int BatteryFullLifeTime;
		}

		[DllImport("kernel32.dll")]
		static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
	}
}
