// Stand-in for the Valve Tester hardware, which can't be had here: a Transport whose far end acts
// as the tester. It answers the framed register protocol on its own thread and "measures" the
// injector it is given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrileVel.Connection;
using PrileVel.Devices;

namespace ValveTesterStandIn
{
	public class ValveTesterStandIn : Transport
	{
		/// <summary>
		/// The readings of the injector on the tester.
		/// </summary>
		public class Injector
		{
			public float L, R, OnCurrent, OffCurrent, Gap;
			public float[] IonCurrents = new float[4], IoffCurrents = new float[4];
			public ushort[] IonAmps = new ushort[4], IoffAmps = new ushort[4];
		}

		private const byte Binary = 0, RegisterSet = 7, RegisterQuery = 8, Ack = 130;
		private const byte OK = 0, WrongDataType = 16, WrongRegisterNumber = 18;

		// The register types of the protocol, by the field type that ValveTester declares.
		private static readonly Dictionary<Type, byte> TypeCodes = new Dictionary<Type, byte>
		{
			{ typeof(GenericDevice.IUserRegister<byte[]>), 0 },
			{ typeof(GenericDevice.IUserRegister<string>), 1 },
			{ typeof(GenericDevice.IUserIdServiceRegister), 1 },
			{ typeof(GenericDevice.IUserRegister<byte?>), 2 },
			{ typeof(GenericDevice.IUserRegister<sbyte?>), 3 },
			{ typeof(GenericDevice.IUserRegister<ushort?>), 4 },
			{ typeof(GenericDevice.IUserRegister<short?>), 5 },
			{ typeof(GenericDevice.IUserRegister<uint?>), 6 },
			{ typeof(GenericDevice.IUserRegister<int?>), 7 },
			{ typeof(GenericDevice.IUserRegister<float?>), 8 },
			{ typeof(GenericDevice.IUserRegister<double?>), 9 },
		};
		// The size of a fresh register's zero value, by type code.
		private static readonly int[] Sizes = { 16, 0, 1, 1, 2, 2, 4, 4, 4, 8 };

		private readonly Dictionary<string, byte> Numbers = new Dictionary<string, byte>();
		private readonly Dictionary<byte, byte> Types = new Dictionary<byte, byte>();
		private readonly Dictionary<byte, byte[]> Values = new Dictionary<byte, byte[]>();

		private readonly Injector Measured;
		private readonly Protocol.Encoder Encoder = new ProtocolCRC().GetEncoder();
		private readonly BlockingCollection<byte[]> ToDevice = new BlockingCollection<byte[]>();
		private readonly ConcurrentQueue<byte[]> FromDevice = new ConcurrentQueue<byte[]>();
		private readonly SemaphoreSlim FromDeviceCount = new SemaphoreSlim(0);

		/// <summary>
		/// A tester with the id string given (such as "ValveTester_v2_15\0"), holding every
		/// register ValveTester declares but those its firmware lacks.
		/// </summary>
		public ValveTesterStandIn(string id, Injector injector, params byte[] lacking)
		{
			Measured = injector;
			foreach (FieldInfo fi in typeof(ValveTester).GetFields())
			{
				var attr = fi.GetCustomAttribute<GenericDevice.RegisterAttribute>();
				if (attr == null || lacking.Contains(attr.Number))
					continue;
				Numbers[fi.Name] = attr.Number;
				Types[attr.Number] = TypeCodes[fi.FieldType];
				Values[attr.Number] = new byte[Sizes[Types[attr.Number]]];
			}
			Values[0] = Encoding.ASCII.GetBytes(id);
			new Thread(Run) { IsBackground = true, Name = "Valve Tester stand-in" }.Start();
		}

		public override string Path => "ValveTesterStandIn";

		public override Task SendAsync(byte[] data, CancellationToken cancel)
		{
			ToDevice.Add(data, cancel);
			return Task.CompletedTask;
		}

		public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
		{
			await Receive(() => FromDeviceCount.WaitAsync(Timeout.Infinite), cancel);
			FromDevice.TryDequeue(out byte[] bytes);
			return bytes;
		}

		public override void Dispose()
		{
			ToDevice.CompleteAdding();
		}

		private void Run()
		{
			Protocol.Decoder decoder = new ProtocolCRC().GetDecoder(Answer);
			foreach (byte[] chunk in ToDevice.GetConsumingEnumerable())
				decoder.Process(chunk);
		}

		private void Send(params byte[] body)
		{
			FromDevice.Enqueue(Encoder.Encode(body).Bytes());
			FromDeviceCount.Release();
		}

		private void Answer(byte[] body)
		{
			if (body.Length < 2)
				return;
			byte n = body[1];
			bool known = Types.ContainsKey(n);
			if (body[0] == RegisterQuery)
			{
				if (known)
					Send(new byte[] { RegisterSet, n, Types[n] }.Concat(Values[n]).ToArray());
				else
					Send(Ack, RegisterQuery, n, WrongRegisterNumber);
			}
			else if (body[0] == RegisterSet && body.Length >= 3)
			{
				// A Binary set of register 0 is a service code.
				if (n == 0 && body[2] == Binary)
					Send(Ack, RegisterSet, n, OK);
				else if (!known)
					Send(Ack, RegisterSet, n, WrongRegisterNumber);
				else if (body[2] != Types[n])
					Send(Ack, RegisterSet, n, WrongDataType);
				else
				{
					Values[n] = body.Skip(3).ToArray();
					Send(Ack, RegisterSet, n, OK);
					if (n == Numbers[nameof(ValveTester.StartRegister)] && Values[n][0] != 0)
						Values[Numbers[nameof(ValveTester.OperationModeStatusRegister)]] = Values[Numbers[nameof(ValveTester.RequiredOperatingModeRegister)]];
					if (Values[Numbers[nameof(ValveTester.StartRegister)]][0] != 0)
						Measure();
				}
			}
		}

		/// <summary>
		/// Fills the readings of the running mode from the injector.
		/// </summary>
		private void Measure()
		{
			// Each reading here is copied from the fixed values of the given injector, not
			// measured from a coil as the tester does. Copying happens again after every accepted
			// set while the start register's first byte is nonzero. A mode other than these three
			// leaves every reading as it was.
			switch ((ValveTester.OperationModeEnum)Values[Numbers[nameof(ValveTester.OperationModeStatusRegister)]][0])
			{
				case ValveTester.OperationModeEnum.LR:
					Set(nameof(ValveTester.L_Register), Measured.L);
					Set(nameof(ValveTester.R_Register), Measured.R);
					break;
				case ValveTester.OperationModeEnum.Gap:
					Set(nameof(ValveTester.OnCurrentRegister), Measured.OnCurrent);
					Set(nameof(ValveTester.OffCurrentRegister), Measured.OffCurrent);
					Set(nameof(ValveTester.GapRegister), Measured.Gap);
					Set(nameof(ValveTester.IonCurrentsRegister), Measured.IonCurrents.SelectMany(BitConverter.GetBytes).ToArray());
					Set(nameof(ValveTester.IonAmpsRegister), Measured.IonAmps.SelectMany(BitConverter.GetBytes).ToArray());
					Set(nameof(ValveTester.IoffCurrentsRegister), Measured.IoffCurrents.SelectMany(BitConverter.GetBytes).ToArray());
					Set(nameof(ValveTester.IoffAmpsRegister), Measured.IoffAmps.SelectMany(BitConverter.GetBytes).ToArray());
					break;
				case ValveTester.OperationModeEnum.PWM:
					// The mean current through the coil follows the duty, in percent.
					float duty = BitConverter.ToSingle(Values[Numbers[nameof(ValveTester.GeneratorPWMDutyRegister)]], 0);
					// The PWM current is simply the on current scaled by the duty, so a duty of 50
					// with an on current of 2.0 reads 1.0.
					Set(nameof(ValveTester.GeneratorPWMCurrentRegister), Measured.OnCurrent * duty / 100);
					break;
			}
		}

		private void Set(string register, float value)
		{
			Set(register, BitConverter.GetBytes(value));
		}

		private void Set(string register, byte[] value)
		{
			if (Numbers.ContainsKey(register))
				Values[Numbers[register]] = value;
		}
	}
}
