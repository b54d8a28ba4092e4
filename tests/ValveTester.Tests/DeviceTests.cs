/*
 * Drives the ValveTester device class against a StandIn link that answers as a tester with the
 * fixed injector readings below. The tests cover connecting and the version taken from the id
 * string, rejection of another device, register writes with acknowledgement and read-back,
 * registers the link lacks, and each operating mode. Most follow the same order: set registers,
 * start, wait for the transmit queue to empty, then query each register and await NextValue before
 * reading its property.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PrileVel.Devices;
using Xunit;
using StandIn = ValveTesterStandIn.ValveTesterStandIn;

namespace ValveTester.Tests
{
	using Tester = PrileVel.Devices.ValveTester;

	public class DeviceTests
	{
		public static readonly StandIn.Injector Injector = new StandIn.Injector
		{
			L = 0.000215f, R = 0.52f, OnCurrent = 1.2f, OffCurrent = 0.8f, Gap = 41.5f,
			IonCurrents = new[] { 0.4f, 0.8f, 1.2f, 1.6f }, IonAmps = new ushort[] { 10, 20, 30, 40 },
			IoffCurrents = new[] { 1.5f, 1.1f, 0.8f, 0.3f }, IoffAmps = new ushort[] { 40, 30, 20, 10 },
		};

		/// <summary>
		/// The lacking bytes name registers the link will not answer; MissingRegisterIsUnsupported
		/// passes 51 and expects TrialOnCounterRegister to become unsupported.
		/// </summary>
		public static Task<Tester> Connect(params byte[] lacking)
		{
			return Tester.Connect(new StandIn("ValveTester_v2_15\0", Injector, lacking));
		}

		[Fact]
		public async Task ConnectReadsIdAndVersion()
		{
			Tester device = await Connect();
			Assert.Equal("ValveTester_v2_15\0", device.Id);
			// The id ends in v2_15, read as 2.015; the Inherit test reads v3_2 as 3.002, so the
			// second number counts thousandths.
			Assert.Equal(2.015m, device.Version);
			await device.Dispose();
		}

		[Fact]
		public async Task ConnectToAnotherDeviceFailsAndDisposesIt()
		{
			var link = new StandIn("PowerMeter_v1_2", Injector);
			var e = await Assert.ThrowsAsync<GenericDevice.WrongDeviceException>(() => Tester.Connect(link));
			Assert.Equal("PowerMeter_v1_2", e.DeviceId);
			// A rejected device must release the link, so sending on it afterwards throws.
			await Assert.ThrowsAsync<InvalidOperationException>(() => link.SendAsync(new byte[] { 0 }, CancellationToken.None));
		}

		/// <summary>
		/// As the searches do it: a plain device opened on the link, then taken over by a tester
		/// on the same link.
		/// </summary>
		[Fact]
		public async Task InheritTakesOverAnOpenedDevice()
		{
			// Inherit builds a tester from the device already open on the link, and its version
			// must still come from the id.
			GenericDevice found = GenericDevice.Open(new PrileVel.Connection.ProtocolCRC(), new StandIn("ValveTester_v3_2\0", Injector));
			Tester device = await Tester.Inherit(found);
			Assert.Equal(3.002m, device.Version);
			device.SerialNumberRegister.QueryValue();
			Assert.True(await device.SerialNumberRegister.NextValue());
			await device.Dispose();
		}

		[Fact]
		public async Task RegisterSetIsAcknowledgedAndReadsBack()
		{
			Tester device = await Connect();
			device.PulseQuantity = 7;
			// Acknowledge is awaited before the query so that the read-back sees the written 7.
			Assert.True(await device.PulseQuantityRegister.Acknowledge());
			device.PulseQuantityRegister.QueryValue();
			Assert.True(await device.PulseQuantityRegister.NextValue());
			Assert.Equal((byte)7, device.PulseQuantity);
			await device.Dispose();
		}

		[Fact]
		public async Task MissingRegisterIsUnsupported()
		{
			Tester device = await Connect(51);
			device.TrialOnCounterRegister.QueryValue();
			// NextValue returns false for a register that gets no answer; IsSupported and the
			// property then report it as unsupported and null.
			Assert.False(await device.TrialOnCounterRegister.NextValue());
			Assert.False(device.TrialOnCounterRegister.IsSupported);
			Assert.Null(device.TrialOnCounter);
			await device.Dispose();
		}

		/// <summary>
		/// Sets the mode as the test windows do, then reads the registers as their polls do.
		/// </summary>
		private static async Task<Tester> Run(Tester.OperationModeEnum mode)
		{
			Tester device = await Connect();
			device.InjectorType = Tester.InjectorTypeEnum.CRI2_18;
			device.RequiredOperatingMode = mode;
			device.Start = true;
			// Waits until every queued write has gone out, so the queries below see the new mode
			// and start flag.
			await device.TxQueueEmpty();
			foreach (var r in new GenericDevice.IUserRegister[] { device.OperationModeStatusRegister, device.StartRegister })
			{
				r.QueryValue();
				Assert.True(await r.NextValue());
			}
			Assert.Equal(mode, device.OperationModeStatus);
			Assert.True(device.Start);
			return device;
		}

		private static async Task Read(params GenericDevice.IUserRegister[] registers)
		{
			foreach (var r in registers)
			{
				r.QueryValue();
				Assert.True(await r.NextValue());
			}
		}

		[Fact]
		public async Task LRModeMeasuresInductanceAndResistance()
		{
			Tester device = await Run(Tester.OperationModeEnum.LR);
			await Read(device.L_Register, device.R_Register);
			Assert.Equal(Injector.L, device.L);
			Assert.Equal(Injector.R, device.R);
			await device.Dispose();
		}

		[Fact]
		public async Task GapModeMeasuresCurrentsAndGap()
		{
			Tester device = await Run(Tester.OperationModeEnum.Gap);
			await Read(device.OnCurrentRegister, device.OffCurrentRegister, device.GapRegister,
				device.IonCurrentsRegister, device.IonAmpsRegister, device.IoffCurrentsRegister, device.IoffAmpsRegister);
			Assert.Equal(Injector.OnCurrent, device.OnCurrent);
			Assert.Equal(Injector.OffCurrent, device.OffCurrent);
			Assert.Equal(Injector.Gap, device.Gap);
			Assert.Equal(Injector.IonCurrents, device.IonCurrents);
			Assert.Equal(Injector.IonAmps, device.IonAmps);
			Assert.Equal(Injector.IoffCurrents, device.IoffCurrents);
			Assert.Equal(Injector.IoffAmps, device.IoffAmps);
			await device.Dispose();
		}

		[Fact]
		public async Task PWMModeTakesDutyAndFrequency()
		{
			Tester device = await Connect();
			device.GeneratorPWMDuty = 25;
			device.GeneratorPWMFrequency = 1000;
			device.RequiredOperatingMode = Tester.OperationModeEnum.PWM;
			device.Start = true;
			await device.TxQueueEmpty();
			await Read(device.GeneratorPWMDutyRegister, device.GeneratorPWMFrequencyRegister, device.GeneratorPWMCurrentRegister);
			Assert.Equal(25f, device.GeneratorPWMDuty);
			Assert.Equal(1000u, device.GeneratorPWMFrequency);
			// The expected current is a quarter of the injector's OnCurrent: 1.2 / 4 = 0.3.
			Assert.Equal(Injector.OnCurrent / 4, device.GeneratorPWMCurrent);
			device.Start = false;
			// Stopping is checked the same way: the cleared start flag must be acknowledged.
			Assert.True(await device.StartRegister.Acknowledge());
			await device.TxQueueEmpty();
			Assert.False(device.Start);
			await device.Dispose();
		}

		/// <summary>
		/// As the registers window polls: a register on autoquery follows the tester with no
		/// query of its own.
		/// </summary>
		[Fact]
		public async Task AutoqueryFollowsTheTester()
		{
			Tester device = await Connect();
			var measured = new TaskCompletionSource<bool>();
			// Completes the source only when a change carries the injector's inductance, not on
			// earlier values.
			device.L_Register.Change += () => { if (device.L == Injector.L) measured.TrySetResult(true); };
			device.Autoquery(device.L_Register, 250);
			device.InjectorType = Tester.InjectorTypeEnum.CRI2_18;
			device.RequiredOperatingMode = Tester.OperationModeEnum.LR;
			device.Start = true;
			// WhenAny with a ten-second delay acts as a timeout; Assert.Same fails if the delay
			// finished first.
			Assert.Same(measured.Task, await Task.WhenAny(measured.Task, Task.Delay(10000)));
			await device.Dispose();
		}

		[Fact]
		public async Task TrainModeIsAccepted()
		{
			Tester device = await Run(Tester.OperationModeEnum.Train);
			await device.Dispose();
		}

		[Fact]
		public async Task ServiceCodeIsAcknowledged()
		{
			Tester device = await Connect();
			// Raw bytes sent through the id register must be acknowledged like any write.
			device.IdRegister.Send(new byte[] { 0x12, 0xC0, 0xDB, 0x00 });
			Assert.True(await device.IdRegister.Acknowledge());
			await device.Dispose();
		}
	}
}
