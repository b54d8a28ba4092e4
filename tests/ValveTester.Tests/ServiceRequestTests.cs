/*
 * Builds a service-request line from a connected device's registers, posts it through
 * SoftwareUpdate.ServiceLog to a Python server process on a free loopback port, and checks that
 * the server wrote exactly that line to ServiceLog.txt in a temporary folder; a base address with
 * an extra path must then make the post throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using ValveTesterApp;
using Xunit;

namespace ValveTester.Tests
{
	public class ServiceRequestTests
	{
		/// <summary>
		/// The service request as OptionsWindow sends it, through the update-server stand-in.
		/// </summary>
		[Fact]
		public async Task ServiceRequestIsLoggedByTheServer()
		{
			var device = await DeviceTests.Connect();
			device.SerialNumberRegister.QueryValue();
			device.ServiceCounterRegister.QueryValue();
			Assert.True(await device.ServiceCounterRegister.NextValue());
			// 0xFFFFFFFF is written as "none" in the line.
			var serial = device.SerialNumber != 0xFFFFFFFF ? $"{device.SerialNumber}" : "none";
			// Invariant formatting keeps the version's decimal separator as "." in any culture, so
			// the expected string matches.
			string line = FormattableString.Invariant($"Request,fwVersion={device.Version},Serial={serial},Counter={device.ServiceCounter}");
			await device.Dispose();
			Assert.Equal("Request,fwVersion=2.015,Serial=0,Counter=0", line);

			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			// Port 0 lets the system pick a free port, and the listener is stopped so the server
			// can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var server = Process.Start(new ProcessStartInfo("python3", $"update_server.py --port {port} --dir \"{folder}\"")
			{
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			try
			{
				// Reading the first output line waits until the server is listening before any
				// request is sent.
				Assert.StartsWith("Listening", await server.StandardOutput.ReadLineAsync());
				SoftwareUpdate.Server = $"http://127.0.0.1:{port}/";
				await SoftwareUpdate.ServiceLog(line);
				Assert.Equal(new[] { line }, File.ReadAllLines(Path.Combine(folder, "ServiceLog.txt")));

				SoftwareUpdate.Server = $"http://127.0.0.1:{port}/elsewhere/";
				await Assert.ThrowsAsync<HttpRequestException>(() => SoftwareUpdate.ServiceLog(line));
			}
			finally
			{
				// Waiting for exit makes sure the process has ended before its folder is deleted.
				server.Kill();
				server.WaitForExit();
				Directory.Delete(folder, true);
			}
		}
	}
}
