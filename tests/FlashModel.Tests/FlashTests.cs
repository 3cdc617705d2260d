/*
 * Runs Flash through a real DCAN connector against a pseudo-terminal whose far end is either a
 * StandIn.Module process serving a saved image or a silent command. Images are random bytes from a
 * per-test seed, so the byte comparisons catch any misplaced or missing block. After each job the
 * tests check the static flags and messages, and after writes they also check the module's image
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FlashObjects;
using VehicleConnector;
using Xunit;

namespace FlashModel.Tests {
	/// <summary>
	/// Each job as the window runs it: a Flash over a DCAN on the stand-in's pseudo-terminal.
	/// One class, since Flash's state is static.
	/// </summary>
	public class FlashTests {
		/// <summary>
		/// These mirror Flash's private constants; MapSize is MapEnd − MapStart + 1.
		/// </summary>
		const int ImageSize = 0x214000;
		const int MapStart = 0x180000;
		const int MapSize = 0x80000;

		/// <summary>
		/// A flash image of random bytes with this software code and part number 1234ABCD.
		/// </summary>
		static byte[] Image(string softwareCode, int seed) {
			var image = new byte[ImageSize];
			new Random(seed).NextBytes(image);
			// The offsets 0x400 and 0x408 match where Flash reads the software code and the part
			// number.
			Encoding.ASCII.GetBytes(softwareCode).CopyTo(image, 0x400);
			new byte[] { 0x12, 0x34, 0xAB, 0xCD }.CopyTo(image, 0x408);
			return image;
		}

		static string Save(byte[] image) {
			var file = Path.GetTempFileName();
			File.WriteAllBytes(file, image);
			return file;
		}

		/// <summary>
		/// IdentifyECU opens the port, and PopulateECUInfo then fills the ECUInfo that
		/// GetRecomendedWriteType and WriteFlash rely on.
		/// </summary>
		static Flash IdentifiedFlash(StandIn standIn) {
			var flash = new Flash(new DCAN(standIn.Port), new ECUInfo());
			Assert.Equal(CommStatus.OK, flash.IdentifyECU());
			flash.PopulateECUInfo();
			return flash;
		}

		/// <summary>
		/// A failed job must leave an error message and the flag set, and the finally block must
		/// have ended the process.
		/// </summary>
		static void AssertFailedWithError() {
			Assert.True(Flash.CriticalError);
			Assert.NotEmpty(Flash.ErrorMessages);
			Assert.True(Flash.ProcessComplete);
			Assert.False(Flash.CommInProcess);
		}

		[Fact]
		public void IdEcuShowsEveryFieldOfTheModule() {
			// The module reports this VIN, 12.6 V and variant 3, with status 1 until an erase.
			using var standIn = StandIn.Module(Save(Image("I8A0S1AB", 1)));

			var info = IdentifiedFlash(standIn).ECUInfo;

			Assert.True(info.ModulePresent);
			Assert.Equal("D-CAN", info.Protocol);
			Assert.Equal(StandIn.Vin, info.Vin);
			Assert.Equal("3", info.VariantIndex);
			Assert.Equal("1234ABCD", info.PartNumber);
			Assert.Equal("I8A0S1AB", info.SoftwareCode);
			Assert.Equal("01", info.ProgramStatus);
			// 12.6 becomes 12600 mV in StandIn, then "12.6 V" after Flash divides and formats it.
			Assert.Equal("12.6 V", info.BatteryVoltage);
		}

		[Fact]
		public void IdEcuTellsAMissingCableFromAMissingModule() {
			// Opening a path that doesn't exist fails, which gives NoCable. The silent port opens,
			// but nothing answers within 1000 ms, which gives NoModule.
			Assert.Equal(CommStatus.NoCable, new Flash(new DCAN("/nonexistent/dcan"), new ECUInfo()).IdentifyECU());

			using var silent = StandIn.Silent();
			Assert.Equal(CommStatus.NoModule, new Flash(new DCAN(silent.Port), new ECUInfo()).IdentifyECU());
		}

		[Fact]
		public void IdEcuOfAnErasedIdentGivesTheRecoveryPartNumber() {
			var image = Image("I8A0S1AB", 2);
			// Twelve 0xFF bytes cover both the software code and the part number, yet the memory
			// read still succeeds.
			image.AsSpan(0x400, 12).Fill(0xFF);
			using var standIn = StandIn.Module(Save(image));

			Assert.Equal("FFFFFFFF", IdentifiedFlash(standIn).ECUInfo.PartNumber);
		}

		[Fact]
		public void ReadFlashSavesTheModulesWholeImage() {
			var imageFile = Save(Image("I8A0S1AB", 3));
			using var standIn = StandIn.Module(imageFile);
			var readFile = Path.GetTempFileName();

			IdentifiedFlash(standIn).ReadFlash(readFile);

			Assert.Equal(File.ReadAllBytes(imageFile), File.ReadAllBytes(readFile));
			Assert.True(Flash.ProcessComplete);
			Assert.False(Flash.CriticalError);
			// 0x213FFF is ImageSize − 1, the last byte of the final 6-byte block.
			Assert.Equal(0x213FFF, Flash.ProgressValue);
		}

		[Fact]
		public void ReadFlashWithoutAnswerEndsWithCriticalError() {
			using var silent = StandIn.Silent();
			var connector = new DCAN(silent.Port);
			// The port is opened here because ReadFlash itself never opens it; the first
			// ReadMemory then times out.
			Assert.True(connector.Open());

			new Flash(connector, new ECUInfo()).ReadFlash(Path.GetTempFileName());

			AssertFailedWithError();
		}

		[Fact]
		public void ValidateFileAcceptsAnImageAndGivesItsSoftwareCode() {
			var file = Save(Image("I8A0S1AB", 4));
			// With a null ECUInfo and an unopened port, only the file is read.
			var flash = new Flash(new DCAN(), null);

			Assert.True(flash.ValidateFile(file));
			Assert.Equal("I8A0S1AB", flash.GetSoftwareCodeFromFile(file).SoftwareCode);
		}

		[Fact]
		public void ValidateFileRejectsAWrongSizeAndAnErasedCode() {
			var flash = new Flash(new DCAN(), null);
			var shortFile = Save(new byte[0x300]);
			var erased = Image("I8A0S1AB", 5);
			erased.AsSpan(0x400, 8).Fill(0xFF);

			Assert.False(flash.ValidateFile(shortFile));
			// A 0x300-byte file is shorter than 0x408, so the code is empty.
			Assert.Equal("", flash.GetSoftwareCodeFromFile(shortFile).SoftwareCode);
			Assert.False(flash.ValidateFile(Save(erased)));
		}

		[Fact]
		public void RecommendedWriteTypeComparesTheFileWithTheModule() {
			using var standIn = StandIn.Module(Save(Image("I8A0S1AB", 6)));
			var flash = IdentifiedFlash(standIn);

			// The same software code with different bytes gives Map, a different code gives
			// Complete, and an invalid file gives None.
			Assert.Equal(FlashWriteType.Map, flash.GetRecomendedWriteType(Save(Image("I8A0S1AB", 7))));
			Assert.Equal(FlashWriteType.Complete, flash.GetRecomendedWriteType(Save(Image("I8A0S2CD", 7))));
			Assert.Equal(FlashWriteType.None, flash.GetRecomendedWriteType(Save(new byte[0x300])));
		}

		[Fact]
		public void CompleteWriteLeavesTheModuleWithTheFile() {
			var imageFile = Save(Image("I8A0S1AB", 8));
			using var standIn = StandIn.Module(imageFile);
			var flash = IdentifiedFlash(standIn);
			var file = Save(Image("I8A0S2CD", 9));

			Flash.WriteType = FlashWriteType.Complete;
			Assert.True(flash.WriteFlash(file));

			// StandIn saves its memory to imageFile on the 11 01 reset, so the file already holds
			// the result when WriteFlash returns.
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(imageFile));
			Assert.Equal("I8A0S2CD", flash.ECUInfo.SoftwareCode);
			Assert.Equal("01", flash.ECUInfo.ProgramStatus);
			Assert.Equal(FlashWriteType.None, Flash.WriteType);
			Assert.False(Flash.CriticalError);
		}

		[Fact]
		public void MapWriteChangesTheMapRegionOnly() {
			var module = Image("I8A0S1AB", 10);
			var imageFile = Save(module);
			using var standIn = StandIn.Module(imageFile);
			var flash = IdentifiedFlash(standIn);
			var file = Image("I8A0S1AB", 11);

			Flash.WriteType = FlashWriteType.Map;
			Assert.True(flash.WriteFlash(Save(file)));

			var written = File.ReadAllBytes(imageFile);
			// The bytes before 0x180000 and from 0x200000 on must stay as they were.
			Assert.Equal(module.Take(MapStart), written.Take(MapStart));
			Assert.Equal(file.Skip(MapStart).Take(MapSize), written.Skip(MapStart).Take(MapSize));
			Assert.Equal(module.Skip(MapStart + MapSize), written.Skip(MapStart + MapSize));
		}

		[Fact]
		public void WriteFlashWithoutAnswerFailsWithCriticalError() {
			using var silent = StandIn.Silent();
			var connector = new DCAN(silent.Port);
			Assert.True(connector.Open());

			Flash.WriteType = FlashWriteType.ForceComplete;
			// ForceComplete writes the full range, and the unanswered 0x10 0x02 request fails at
			// the first step.
			Assert.False(new Flash(connector, new ECUInfo()).WriteFlash(Save(Image("I8A0S1AB", 12))));

			AssertFailedWithError();
			Assert.Equal(FlashWriteType.None, Flash.WriteType);
		}
	}
}
