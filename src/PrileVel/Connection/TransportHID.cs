/*
 * Carries a byte stream over a USB HID device that is looked up by path and opened for reading
 * with no timeout. Devices are found by the hexadecimal VID and PID parsed from a filter string.
 * SendAsync cuts the data into zero-filled output reports, each with a count byte. ReceiveAsync
 * reads whole input reports and ignores those that carry no bytes. Cancellation comes from the
 * base class's Transfer and Receive, not from the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using PrileVel.Devices;

namespace PrileVel.Connection
{
	/// <summary>
	/// A USB HID link. Both ways a report is laid out [report id 0][count][count bytes][zeros to
	/// the report length].
	/// </summary>
	public class TransportHID : Transport
	{
		private readonly HidDevice Device;
		private readonly HidStream Stream;
		private readonly byte[] InputReport;

		public TransportHID(string path)
		{
			// The path must equal a local HID device's path exactly, or the nested
			// Transport.Exception is thrown.
			Device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == path);
			if (Device == null)
				throw new Exception("No HID device " + path);
			Stream = Device.Open();
			// Reads wait until a report arrives, and a cancel ends only the wait.
			Stream.ReadTimeout = Timeout.Infinite;
			// One buffer of the largest input report length is reused by every read.
			InputReport = new byte[Device.GetMaxInputReportLength()];
		}

		public override string Path
		{
			get
			{
				return Device.DevicePath;
			}
		}

		static readonly Regex FilterRegex = new Regex(@"VID_(?<vid>[0-9a-fA-F]+)&PID_(?<pid>[0-9a-fA-F]+)", RegexOptions.Compiled);

		/// <summary>
		/// The HID devices that a filter such as "VID_0483&amp;PID_4f53" names.
		/// </summary>
		internal static IEnumerable<HidDevice> Find(string filter)
		{
			Match m = FilterRegex.Match(filter);
			// Both groups are read as base 16, so "VID_0483&PID_4f53" gives 0x0483 and 0x4F53.
			return DeviceList.Local.GetHidDevices(Convert.ToInt32(m.Groups["vid"].Value, 16), Convert.ToInt32(m.Groups["pid"].Value, 16));
		}

		public static Task DiscoverDevices(string filter, Protocol protocol, Func<GenericDevice, Task<bool>> found)
		{
			// The paths are listed before any device is opened.
			return DiscoverDevices(Find(filter).Select(d => d.DevicePath).ToList(), path => new TransportHID(path), protocol, found);
		}

		public override async Task SendAsync(byte[] data, CancellationToken cancel)
		{
			int length = Device.GetMaxOutputReportLength();
			// Each report carries length - 2 data bytes. With length 64, 100 bytes go as 62 and
			// then 38, and empty data sends no report.
			for (int offset = 0; offset < data.Length; offset += length - 2)
			{
				// A new array is all zeros, which gives report id 0 and the zero padding.
				byte[] report = new byte[length];
				report[1] = (byte)Math.Min(length - 2, data.Length - offset);
				Array.Copy(data, offset, report, 2, report[1]);
				await Transfer(Stream.WriteAsync(report, 0, length), cancel);
			}
		}

		public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
		{
			while (true)
			{
				await Receive(() => Stream.ReadAsync(InputReport, 0, InputReport.Length), cancel);
				// A report with count 0 carries nothing, so the loop reads again. Skip/Take copies
				// the bytes out of the shared buffer.
				if (InputReport[1] > 0)
					return InputReport.Skip(2).Take(InputReport[1]).ToArray();
			}
		}

		public override void Dispose()
		{
			Stream.Dispose();
		}
	}
}
