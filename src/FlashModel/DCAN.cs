using System;
using System.Diagnostics;
using System.IO.Ports;

namespace VehicleConnector {
	/// <summary>
	/// D-CAN frames on the K+DCAN cable's serial port: [0x80|n] target source data checksum, or
	/// 0x80 target source n data checksum for 64 data bytes and more. The checksum is the low
	/// byte of the sum of all bytes before it.
	/// </summary>
	public class DCAN : IVehicleConnector {
		private const byte EngineModule = 0x12;
		private const byte Tester = 0xF1;
		private const int AnswerTimeout = 1000;

		private readonly SerialPort _port;

		public DCAN(string portName = "COM1") {
			_port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
		}

		public string Protocol {
			get { return "D-CAN"; }
		}

		public bool Open() {
			try {
				if(!_port.IsOpen)
					_port.Open();
				return true;
			}
			catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// Null where the port isn't open or no whole answer with a right checksum comes within
		/// the timeout.
		/// </summary>
		public byte[] SendMessage(byte[] data) {
			if(!_port.IsOpen)
				return null;

			var lengthByte = data.Length < 64 ? 1 : 2;
			var frame = new byte[data.Length + lengthByte + 3];
			frame[0] = (byte)(lengthByte == 1 ? 0x80 | data.Length : 0x80);
			frame[1] = EngineModule;
			frame[2] = Tester;
			if(lengthByte == 2)
				frame[3] = (byte)data.Length;
			Array.Copy(data, 0, frame, lengthByte + 2, data.Length);
			frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);

			try {
				_port.DiscardInBuffer();
				_port.Write(frame, 0, frame.Length);
				return ReadAnswer(Stopwatch.StartNew());
			}
			catch(Exception) {
				// A timeout, or a port that went away.
				return null;
			}
		}

		byte[] ReadAnswer(Stopwatch clock) {
			var header = Read(3, clock);
			var length = header[0] & 0x3F;
			if(length == 0)
				length = Read(1, clock)[0];

			var data = Read(length, clock);
			var checksum = Read(1, clock)[0];
			var sum = Checksum(header, 3) + (header[0] == 0x80 ? length : 0) + Checksum(data, length);

			if(header[1] != Tester || header[2] != EngineModule || (byte)sum != checksum)
				return null;

			return data;
		}

		byte[] Read(int count, Stopwatch clock) {
			var buffer = new byte[count];
			var offset = 0;

			while(offset < count) {
				var timeLeft = AnswerTimeout - (int)clock.ElapsedMilliseconds;
				if(timeLeft <= 0)
					throw new TimeoutException();

				_port.ReadTimeout = timeLeft;
				offset += _port.Read(buffer, offset, count - offset);
			}

			return buffer;
		}

		static byte Checksum(byte[] bytes, int count) {
			var sum = 0;
			for(var i = 0; i < count; i++)
				sum += bytes[i];
			return (byte)sum;
		}
	}
}
