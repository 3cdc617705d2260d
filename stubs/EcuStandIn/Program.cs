// A stand-in, not the real thing: the engine module and the K+DCAN cable, for a machine with no car.
// It answers the cable's D-CAN frames on standard input/output, keeps the flash image in memory and
// saves it back to the image file on reset (11 01). socat puts it behind a pseudo-terminal:
//   socat PTY,link=/tmp/dcan,raw,echo=0 EXEC:"dotnet EcuStandIn.dll ecu.bin WBAPM71000A123456 12.6 3"
// Usage: EcuStandIn <image file> <VIN> <battery volts> <variant index>
using System;
using System.Globalization;
using System.IO;
using System.Text;

var imageFile = args[0];
var memory = File.ReadAllBytes(imageFile);
var vin = Encoding.ASCII.GetBytes(args[1]);
var millivolts = (int)Math.Round(double.Parse(args[2], CultureInfo.InvariantCulture) * 1000);
var variantIndex = byte.Parse(args[3]);
byte programStatus = 1;
var programming = false;

var input = Console.OpenStandardInput();
var output = Console.OpenStandardOutput();
Console.Error.WriteLine("EcuStandIn ready");

while(true) {
	var request = ReadFrame();
	if(request == null)
		return;
	if(request.Length == 0)
		continue;

	var answer = Answer(request);
	var frame = new MemoryStream();
	frame.WriteByte((byte)(answer.Length < 64 ? 0x80 + answer.Length : 0x80));
	frame.WriteByte(0xF1);
	frame.WriteByte(0x12);
	if(answer.Length >= 64)
		frame.WriteByte((byte)answer.Length);
	frame.Write(answer);
	var sum = 0;
	foreach(var b in frame.ToArray())
		sum += b;
	frame.WriteByte((byte)sum);
	output.Write(frame.ToArray());
	output.Flush();
}

// The request's data; empty for a frame to another address or with a wrong checksum; null at the end
// of the input.
byte[] ReadFrame() {
	var first = input.ReadByte();
	if(first < 0)
		return null;
	var target = ReadByte();
	var source = ReadByte();
	var length = first == 0x80 ? ReadByte() : first & 0x3F;
	var sum = first + target + source + (first == 0x80 ? length : 0);
	var data = new byte[length];
	for(var i = 0; i < length; i++) {
		data[i] = (byte)ReadByte();
		sum += data[i];
	}
	var checksum = ReadByte();
	return target == 0x12 && source == 0xF1 && (byte)sum == checksum ? data : new byte[0];
}

int ReadByte() {
	var b = input.ReadByte();
	if(b < 0)
		Environment.Exit(0);
	return b;
}

byte[] Answer(byte[] request) {
	switch(request[0]) {
		case 0x3E:
			return [0x7E, 0x00];
		case 0x22 when request.Length == 3 && request[1] == 0xF1:
			switch(request[2]) {
				case 0x90:
					return [0x62, 0xF1, 0x90, .. vin];
				case 0x50:
					return [0x62, 0xF1, 0x50, variantIndex];
				case 0x51:
					return [0x62, 0xF1, 0x51, programStatus];
				case 0x52:
					return [0x62, 0xF1, 0x52, (byte)(millivolts >> 8), (byte)millivolts];
			}
			return Refuse(request, 0x31);
		case 0x23 when request.Length == 8: {
			var address = Number(request, 2, 4);
			var size = Number(request, 6, 2);
			if(size > 0xFE || address + size > memory.Length)
				return Refuse(request, 0x31);
			return [0x63, .. memory.AsSpan(address, size)];
		}
		case 0x10 when request.Length == 2 && request[1] == 0x02:
			programming = true;
			return [0x50, 0x02];
		case 0x31 when request.Length == 12 && request[1] == 0x01 && request[2] == 0xFF && request[3] == 0x00: {
			if(!programming)
				return Refuse(request, 0x22);
			var address = Number(request, 4, 4);
			var size = Number(request, 8, 4);
			if(address + size > memory.Length)
				return Refuse(request, 0x31);
			memory.AsSpan(address, size).Fill(0xFF);
			programStatus = 0;
			return [0x71, 0x01, 0xFF, 0x00];
		}
		case 0x3D when request.Length >= 8 && request[1] == 0x24: {
			if(!programming)
				return Refuse(request, 0x22);
			var address = Number(request, 2, 4);
			var size = Number(request, 6, 2);
			if(size > 0xF7 || request.Length != 8 + size || address + size > memory.Length)
				return Refuse(request, 0x31);
			request.AsSpan(8).CopyTo(memory.AsSpan(address));
			return [0x7D, .. request.AsSpan(1, 7)];
		}
		case 0x11 when request.Length == 2 && request[1] == 0x01:
			programming = false;
			programStatus = 1;
			File.WriteAllBytes(imageFile, memory);
			return [0x51, 0x01];
	}
	// 0x11: service not supported.
	return Refuse(request, 0x11);
}

static byte[] Refuse(byte[] request, byte code) {
	return [0x7F, request[0], code];
}

static int Number(byte[] bytes, int offset, int count) {
	var number = 0;
	for(var i = 0; i < count; i++)
		number = number << 8 | bytes[offset + i];
	return number;
}
