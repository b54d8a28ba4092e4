/*
 * Carries bytes over a serial port that is opened in the constructor with the given options.
 * Writes go to the port's base stream. Reads fill one 4096-byte buffer, and the received count is
 * copied out. Both pass through the base class's Transfer and Receive, so a cancel only ends the
 * wait and leaves a pending read for the next ReceiveAsync.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using PrileVel.Devices;

namespace PrileVel.Connection
{
	/// <summary>
	/// A serial port link.
	/// </summary>
	public class TransportCOM : Transport
	{
		public struct OptionsStruct
		{
			public int BaudRate;
			public int DataBits;
			public Parity Parity;
			public StopBits StopBits;
		}

		private readonly SerialPort Port;
		/// <summary>
		/// This buffer is reused by every read, and Receive runs at most one read at a time.
		/// </summary>
		private readonly byte[] ReadBuffer = new byte[4096];

		public TransportCOM(string port, OptionsStruct options)
		{
			Port = new SerialPort(port, options.BaudRate, options.Parity, options.DataBits, options.StopBits);
			Port.Open();
		}

		public override string Path
		{
			get
			{
				return Port.PortName;
			}
		}

		public static string[] GetPortNames()
		{
			return SerialPort.GetPortNames();
		}

		public static Task DiscoverDevices(Protocol protocol, OptionsStruct options, Func<GenericDevice, Task<bool>> found)
		{
			// Every port name the system reports is tried, and a port that fails to open is
			// skipped by the base method.
			return DiscoverDevices(GetPortNames(), port => new TransportCOM(port, options), protocol, found);
		}

		public override async Task SendAsync(byte[] data, CancellationToken cancel)
		{
			await Transfer(Port.BaseStream.WriteAsync(data, 0, data.Length), cancel);
		}

		public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
		{
			int count = await Receive(() => Port.BaseStream.ReadAsync(ReadBuffer, 0, ReadBuffer.Length), cancel);
			// A read of zero bytes throws the nested Transport.Exception, which the name Exception
			// resolves to here.
			if (count == 0)
				throw new Exception("Serial port closed");
			byte[] bytes = new byte[count];
			// The bytes are copied out because the next read overwrites ReadBuffer.
			Array.Copy(ReadBuffer, bytes, count);
			return bytes;
		}

		public override void Dispose()
		{
			Port.Dispose();
		}
	}
}
