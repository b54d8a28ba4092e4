/*
 * Models a valve tester that is reached through a CRC-checked protocol, as a set of numbered
 * device registers. Each IUserRegister field is paired with a public property that reads or writes
 * its Value. Null passes through these properties unchanged, byte registers become enums or
 * booleans, and byte-array registers become arrays of four numbers. Outside subclasses, instances
 * come from Connect, which works on a fresh transport, or from Inherit, which takes over an
 * existing GenericDevice after calling its Dispose(false). Both then run Match, which checks the
 * Id string against a name-and-version pattern and fills Version. If Match fails, they dispose the
 * new device before rethrowing.
 */
using PrileVel.Connection;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PrileVel.Devices {
	public class ValveTester : CommonDevice {
		/// <summary>
		/// The first RegisterAttribute argument runs from 2 to 54 with no gaps. The same number is
		/// the argument of the Value, ConfigValue or DebugValue attribute on the matching property
		/// below, so a new register should keep that pairing in both places.
		/// </summary>
		[RegisterAttribute(2, 0, 0x0)]
		public IUserRegister<uint?> SerialNumberRegister;
		[RegisterAttribute(3, 0, 0x0)]
		public IUserRegister<float?> TotalLatencyRegister;
		[RegisterAttribute(4, 0, 0x0)]
		public IUserRegister<float?> MaxCurrentRegister;
		[RegisterAttribute(5, 0, 0x0)]
		public IUserRegister<float?> GeneratorPWMDutyRegister;
		[RegisterAttribute(6, 0, 0x0)]
		public IUserRegister<byte?> Debug_6_Register;
		[RegisterAttribute(7, 0, 0x0)]
		public IUserRegister<Int16?> Debug_7_Register;
		[RegisterAttribute(8, 0, 0x0)]
		public IUserRegister<Int16?> Debug_8_Register;
		[RegisterAttribute(9, 0, 0x0)]
		public IUserRegister<Int16?> Debug_9_Register;
		[RegisterAttribute(10, 0, 0x0)]
		public IUserRegister<Int16?> Debug_10_Register;
		[RegisterAttribute(11, 0, 0x0)]
		public IUserRegister<uint?> InjectorPWMFrequencyRegister;
		[RegisterAttribute(12, 0, 0x0)]
		public IUserRegister<byte?> InjectorTypeRegister;
		[RegisterAttribute(13, 0, 0x0)]
		public IUserRegister<byte?> PulseQuantityRegister;
		[RegisterAttribute(14, 0, 0x0)]
		public IUserRegister<byte?> SignalQtyRegister;
		[RegisterAttribute(15, 0, 0x0)]
		public IUserRegister<float?> SignalPauseRegister;
		[RegisterAttribute(16, 0, 0x0)]
		public IUserRegister<uint?> Debug_16_Register;
		[RegisterAttribute(17, 0, 0x0)]
		public IUserRegister<byte?> TrackingRegister;
		[RegisterAttribute(18, 0, 0x0)]
		public IUserRegister<float?> SignalQtyFRegister;
		[RegisterAttribute(19, 0, 0x0)]
		public IUserRegister<UInt16?> Debug_19_Register;
		[RegisterAttribute(20, 0, 0x0)]
		public IUserRegister<float?> Debug_20_Register;
		[RegisterAttribute(21, 0, 0x0)]
		public IUserRegister<float?> Debug_21_Register;
		[RegisterAttribute(22, 0, 0x0)]
		public IUserRegister<float?> Debug_22_Register;
		[RegisterAttribute(23, 0, 0x0)]
		public IUserRegister<float?> Debug_23_Register;
		[RegisterAttribute(24, 0, 0x0)]
		public IUserRegister<float?> Debug_24_Register;
		[RegisterAttribute(25, 0, 0x0)]
		public IUserRegister<byte?> LogoRegister;
		[RegisterAttribute(26, 0, 0x0)]
		public IUserRegister<byte?> ExpertViewRegister;
		[RegisterAttribute(27, 0, 0x0)]
		public IUserRegister<byte?> LanguageRegister;
		[RegisterAttribute(28, 0, 0x0)]
		public IUserRegister<byte?> OperationModeStatusRegister;
		[RegisterAttribute(29, 0, 0x0)]
		public IUserRegister<byte?> RequiredOperatingModeRegister;
		[RegisterAttribute(30, 0, 0x0)]
		public IUserRegister<byte?> StartRegister;
		[RegisterAttribute(31, 0, 0x0)]
		public IUserRegister<uint?> GeneratorPWMFrequencyRegister;
		[RegisterAttribute(32, 0, 0x0)]
		public IUserRegister<byte?> Debug_32_Register;
		[RegisterAttribute(33, 0, 0x0)]
		public IUserRegister<float?> PulseLengthRegister;
		[RegisterAttribute(34, 0, 0x0)]
		public IUserRegister<float?> PulsePeriodRegister;
		[RegisterAttribute(35, 0, 0x0)]
		public IUserRegister<uint?> DebugEnableRegister;
		[RegisterAttribute(36, 0, 0x0)]
		public IUserRegister<uint?> ScopeEnableRegister;
		[RegisterAttribute(37, 0, 0x0)]
		public IUserRegister<byte?> PWMGeneratorEnableRegister;
		[RegisterAttribute(38, 0, 0x0)]
		public IUserRegister<float?> TopCurrentRegister;
		[RegisterAttribute(39, 0, 0x0)]
		public IUserRegister<float?> OnCurrentRegister;
		[RegisterAttribute(40, 0, 0x0)]
		public IUserRegister<float?> OnTimeRegister;
		[RegisterAttribute(41, 0, 0x0)]
		public IUserRegister<float?> OffCurrentRegister;
		[RegisterAttribute(42, 0, 0x0)]
		public IUserRegister<float?> OffTimeRegister;
		[RegisterAttribute(43, 0, 0x0)]
		public IUserRegister<float?> GapRegister;
		[RegisterAttribute(44, 0, 0x0)]
		public IUserRegister<float?> R_Register;
		[RegisterAttribute(45, 0, 0x0)]
		public IUserRegister<float?> L_Register;
		/// <summary>
		/// These four byte-array registers are unpacked below into four values each: floats from
		/// the first 16 bytes, or UInt16 from the first 8.
		/// </summary>
		[RegisterAttribute(46, 0, 0x0)]
		public IUserRegister<byte[]> IonCurrentsRegister;
		[RegisterAttribute(47, 0, 0x0)]
		public IUserRegister<byte[]> IonAmpsRegister;
		[RegisterAttribute(48, 0, 0x0)]
		public IUserRegister<byte[]> IoffCurrentsRegister;
		[RegisterAttribute(49, 0, 0x0)]
		public IUserRegister<byte[]> IoffAmpsRegister;
		[RegisterAttribute(50, 0, 0x0)]
		public IUserRegister<float?> GeneratorPWMCurrentRegister;
		[RegisterAttribute(51, 0, 0x0)]
		public IUserRegister<uint?> TrialOnCounterRegister;
		[RegisterAttribute(52, 0, 0x0)]
		public IUserRegister<uint?> TrialStartCounterRegister;
		[RegisterAttribute(53, 0, 0x0)]
		public IUserRegister<uint?> TrialTimeCounterRegister;
		[RegisterAttribute(54, 0, 0x0)]
		public IUserRegister<UInt16?> ServiceCounterRegister;

		/// <summary>
		/// Plain numeric properties hand the register's Value straight through in both directions,
		/// so a null register reads as null and assigning null stores null.
		/// </summary>
		[ConfigValue(2)]
		public uint? SerialNumber {
			get { return SerialNumberRegister.Value; }
			set { SerialNumberRegister.Value = value; }
		}

		[Value(3)]
		public float? TotalLatency {
			get { return TotalLatencyRegister.Value; }
			set { TotalLatencyRegister.Value = value; }
		}

		[Value(4)]
		public float? MaxCurrent {
			get { return MaxCurrentRegister.Value; }
			set { MaxCurrentRegister.Value = value; }
		}

		[Value(5)]
		public float? GeneratorPWMDuty {
			get { return GeneratorPWMDutyRegister.Value; }
			set { GeneratorPWMDutyRegister.Value = value; }
		}

		[DebugValue(6)]
		public byte? Debug_6 {
			get { return Debug_6_Register.Value; }
			set { Debug_6_Register.Value = value; }
		}

		[DebugValue(7)]
		public Int16? Debug_7 {
			get { return Debug_7_Register.Value; }
			set { Debug_7_Register.Value = value; }
		}

		/// <summary>
		/// Debug_8 has only a getter, unlike Debug_7 and Debug_9 around it, so it cannot be
		/// assigned through this property.
		/// </summary>
		[DebugValue(8)]
		public Int16? Debug_8 {
			get { return Debug_8_Register.Value; }
		}

		[DebugValue(9)]
		public Int16? Debug_9 {
			get { return Debug_9_Register.Value; }
			set { Debug_9_Register.Value = value; }
		}

		[DebugValue(10)]
		public Int16? Debug_10 {
			get { return Debug_10_Register.Value; }
		}

		[Value(11)]
		public uint? InjectorPWMFrequency {
			get { return InjectorPWMFrequencyRegister.Value; }
			set { InjectorPWMFrequencyRegister.Value = value; }
		}

		/// <summary>
		/// Member values are the raw bytes held in register 12, with Custom at 0.
		/// </summary>
		public enum InjectorTypeEnum : byte {
			Custom = 0,
			_799XXX = 1,
			_755XXX = 2,
			_720XXX = 3,
			_701XXX = 4,
			CRI1 = 5,
			CRI2_18 = 6,
			CRI2_20 = 7,
			CRI_2_2 = 8,
			CRI1_14 = 9,
			DENSO_3 = 10,
			DENSO_0_5 = 11,
			_120288scv = 12,
			_120288ncv = 13,
			DelphiSmart = 14,
			Delphi_E1 = 15,
			Delphi_E3 = 16,
			Delphi_CR = 17,
			Cummins_XPI = 18
		};
		[Value(12)]
		public InjectorTypeEnum? InjectorType {
			get {
				byte? value = InjectorTypeRegister.Value;
				// The byte is cast without a range check, so a stored byte with no named member,
				// such as 25, comes back as an unnamed InjectorTypeEnum value rather than as null
				// or an error.
				if (value == null) return null; else return (InjectorTypeEnum)value;
			}
			// Casting through byte? keeps null as null and otherwise writes the enum's underlying
			// byte, for example 0 for Custom.
			set { InjectorTypeRegister.Value = (byte?)value; }
		}

		[Value(13)]
		public byte? PulseQuantity {
			get { return PulseQuantityRegister.Value; }
			set { PulseQuantityRegister.Value = value; }
		}

		[DebugValue(14)]
		public byte? SignalQty {
			get { return SignalQtyRegister.Value; }
			set { SignalQtyRegister.Value = value; }
		}

		[DebugValue(15)]
		public float? SignalPause {
			get { return SignalPauseRegister.Value; }
			set { SignalPauseRegister.Value = value; }
		}

		[DebugValue(16)]
		public uint? Debug_16 {
			get { return Debug_16_Register.Value; }
			set { Debug_16_Register.Value = value; }
		}

		[Value(17)]
		public bool? Tracking {
			get {
				if (TrackingRegister.Value == null) return null;
				// Any nonzero byte reads as true, so a stored 2 comes back true, while the setter
				// below only ever writes 1 or 0.
				return TrackingRegister.Value != 0;
			}
			// Null maps to a null register. The same byte-to-bool pattern is repeated for
			// ExpertView, Start and PWMGeneratorEnable.
			set { TrackingRegister.Value = (value is null) ? (byte?)null : (byte?)(value.Value ? 1 : 0); }
		}

		[DebugValue(18)]
		public float? SignalQtyF {
			get { return SignalQtyFRegister.Value; }
			set { SignalQtyFRegister.Value = value; }
		}

		[DebugValue(19)]
		public UInt16? Debug_19 {
			get { return Debug_19_Register.Value; }
			set { Debug_19_Register.Value = value; }
		}

		[DebugValue(20)]
		public float? Debug_20 {
			get { return Debug_20_Register.Value; }
			set { Debug_20_Register.Value = value; }
		}

		[DebugValue(21)]
		public float? Debug_21 {
			get { return Debug_21_Register.Value; }
			set { Debug_21_Register.Value = value; }
		}

		[DebugValue(22)]
		public float? Debug_22 {
			get { return Debug_22_Register.Value; }
			set { Debug_22_Register.Value = value; }
		}

		[DebugValue(23)]
		public float? Debug_23 {
			get { return Debug_23_Register.Value; }
			set { Debug_23_Register.Value = value; }
		}

		[DebugValue(24)]
		public float? Debug_24 {
			get { return Debug_24_Register.Value; }
			set { Debug_24_Register.Value = value; }
		}

		public enum LogoEnum : byte {
			None = 0,
			OpenSystem = 1
		};
		[ConfigValue(25)]
		public LogoEnum? Logo {
			get {
				byte? value = LogoRegister.Value;
				// Only 0 and 1 have names here. Any other byte casts to an unnamed LogoEnum value,
				// as with InjectorType.
				if (value == null) return null; else return (LogoEnum)value;
			}
			set { LogoRegister.Value = (byte?)value; }
		}

		[Value(26)]
		public bool? ExpertView {
			get {
				if (ExpertViewRegister.Value == null) return null;
				return ExpertViewRegister.Value != 0;
			}
			set { ExpertViewRegister.Value = (value is null) ? (byte?)null : (byte?)(value.Value ? 1 : 0); }
		}

		public enum LanguageEnum : byte {
			English = 0,
			Russian = 1,
			Ukrainian = 2
		};
		[ConfigValue(27)]
		public LanguageEnum? Language {
			get {
				byte? value = LanguageRegister.Value;
				if (value == null) return null; else return (LanguageEnum)value;
			}
			set { LanguageRegister.Value = (byte?)value; }
		}

		/// <summary>
		/// This enum is shared by OperationModeStatus (register 28, getter only) and
		/// RequiredOperatingMode (register 29, read and write), so the requested mode and the
		/// reported mode use the same byte codes and can be compared directly.
		/// </summary>
		public enum OperationModeEnum : byte {
			Gap = 0,
			Type = 1,
			LR = 2,
			PWM = 3,
			Train = 4
		};
		[Value(28)]
		public OperationModeEnum? OperationModeStatus {
			get {
				byte? value = OperationModeStatusRegister.Value;
				if (value == null) return null; else return (OperationModeEnum)value;
			}
		}

		[Value(29)]
		public OperationModeEnum? RequiredOperatingMode {
			get {
				byte? value = RequiredOperatingModeRegister.Value;
				if (value == null) return null; else return (OperationModeEnum)value;
			}
			set { RequiredOperatingModeRegister.Value = (byte?)value; }
		}

		[Value(30)]
		public bool? Start {
			get {
				if (StartRegister.Value == null) return null;
				return StartRegister.Value != 0;
			}
			set { StartRegister.Value = (value is null) ? (byte?)null : (byte?)(value.Value ? 1 : 0); }
		}

		[Value(31)]
		public uint? GeneratorPWMFrequency {
			get { return GeneratorPWMFrequencyRegister.Value; }
			set { GeneratorPWMFrequencyRegister.Value = value; }
		}

		[DebugValue(32)]
		public byte? Debug_32 {
			get { return Debug_32_Register.Value; }
			set { Debug_32_Register.Value = value; }
		}

		[Value(33)]
		public float? PulseLength {
			get { return PulseLengthRegister.Value; }
			set { PulseLengthRegister.Value = value; }
		}

		[Value(34)]
		public float? PulsePeriod {
			get { return PulsePeriodRegister.Value; }
			set { PulsePeriodRegister.Value = value; }
		}

		[DebugValue(35)]
		public uint? DebugEnable {
			get { return DebugEnableRegister.Value; }
			set { DebugEnableRegister.Value = value; }
		}

		[DebugValue(36)]
		public uint? ScopeEnable {
			get { return ScopeEnableRegister.Value; }
			set { ScopeEnableRegister.Value = value; }
		}

		[ConfigValue(37)]
		public bool? PWMGeneratorEnable {
			get {
				if (PWMGeneratorEnableRegister.Value == null) return null;
				return PWMGeneratorEnableRegister.Value != 0;
			}
			set { PWMGeneratorEnableRegister.Value = (value is null) ? (byte?)null : (byte?)(value.Value ? 1 : 0); }
		}

		/// <summary>
		/// Registers 38 to 45 are exposed through getters only, so no code in this class assigns
		/// them.
		/// </summary>
		[Value(38)]
		public float? TopCurrent {
			get { return TopCurrentRegister.Value; }
		}

		[Value(39)]
		public float? OnCurrent {
			get { return OnCurrentRegister.Value; }
		}

		[Value(40)]
		public float? OnTime {
			get { return OnTimeRegister.Value; }
		}

		[Value(41)]
		public float? OffCurrent {
			get { return OffCurrentRegister.Value; }
		}

		[Value(42)]
		public float? OffTime {
			get { return OffTimeRegister.Value; }
		}

		[Value(43)]
		public float? Gap {
			get { return GapRegister.Value; }
		}

		[Value(44)]
		public float? R {
			get { return R_Register.Value; }
		}

		[Value(45)]
		public float? L {
			get { return L_Register.Value; }
		}

		[Value(46)]
		public float[] IonCurrents {
			get {
				// A null register gives null. Otherwise the getter reads four floats at byte
				// offsets 0, 4, 8 and 12, so the array needs at least 16 bytes or BitConverter
				// throws, and any bytes past the sixteenth are ignored.
				if (IonCurrentsRegister.Value == null) return null;
				// A new array is built on every get, so callers get their own copy of the four
				// values. Byte order follows the host, as BitConverter.IsLittleEndian reports.
				float[] result = new float[4];
				for (int i = 0; i < 4; i++)
					result[i] = BitConverter.ToSingle(IonCurrentsRegister.Value, i * 4);
				return result;
			}
		}

		[Value(47)]
		public UInt16[] IonAmps {
			get {
				// This getter reads four UInt16 values at offsets 0, 2, 4 and 6, so at least 8
				// bytes are needed. For example, bytes 0x10 0x00 at offset 0 give 16 on a
				// little-endian host.
				if (IonAmpsRegister.Value == null) return null;
				UInt16[] result = new UInt16[4];
				for (int i = 0; i < 4; i++)
					result[i] = BitConverter.ToUInt16(IonAmpsRegister.Value, i * 2);
				return result;
			}
		}

		[Value(48)]
		public float[] IoffCurrents {
			get {
				// Uses the same 16-byte, four-float layout as IonCurrents.
				if (IoffCurrentsRegister.Value == null) return null;
				float[] result = new float[4];
				for (int i = 0; i < 4; i++)
					result[i] = BitConverter.ToSingle(IoffCurrentsRegister.Value, i * 4);
				return result;
			}
		}

		[Value(49)]
		public UInt16[] IoffAmps {
			get {
				// Uses the same 8-byte, four-UInt16 layout as IonAmps.
				if (IoffAmpsRegister.Value == null) return null;
				UInt16[] result = new UInt16[4];
				for (int i = 0; i < 4; i++)
					result[i] = BitConverter.ToUInt16(IoffAmpsRegister.Value, i * 2);
				return result;
			}
		}

		[Value(50)]
		public float? GeneratorPWMCurrent {
			get { return GeneratorPWMCurrentRegister.Value; }
		}

		/// <summary>
		/// The three trial counters can be read and written, while ServiceCounter (register 54)
		/// below has only a getter.
		/// </summary>
		[ConfigValue(51)]
		public uint? TrialOnCounter {
			get { return TrialOnCounterRegister.Value; }
			set { TrialOnCounterRegister.Value = value; }
		}

		[ConfigValue(52)]
		public uint? TrialStartCounter {
			get { return TrialStartCounterRegister.Value; }
			set { TrialStartCounterRegister.Value = value; }
		}

		[ConfigValue(53)]
		public uint? TrialTimeCounter {
			get { return TrialTimeCounterRegister.Value; }
			set { TrialTimeCounterRegister.Value = value; }
		}

		[ConfigValue(54)]
		public UInt16? ServiceCounter {
			get { return ServiceCounterRegister.Value; }
		}

		/// <summary>
		/// Wraps the transport in a new ProtocolCRC. The constructor is protected, so Connect is
		/// the public route, and Connect also runs Match.
		/// </summary>
		protected ValveTester(Transport transport)
			: base(new ProtocolCRC(), transport) {
		}

		/// <summary>
		/// Builds on an existing GenericDevice. Inherit calls this only after the father's
		/// Dispose(false) has completed.
		/// </summary>
		protected ValveTester(GenericDevice father)
			: base(father) {
		}

		/// <summary>
		/// Stays null until Match succeeds, and is set only there, as major plus minor divided by
		/// 1000.
		/// </summary>
		public decimal? Version { get; private set; }
		/// <summary>
		/// Accepts ids such as ValveTester_v2_15, optionally followed by any text and a trailing
		/// NUL character. Major and minor must be runs of digits.
		/// </summary>
		static readonly Regex IdRegex = new Regex(@"^ValveTester_v(?<major>\d+)_(?<minor>\d+)(?:.*?)\0?$", RegexOptions.Compiled);

		/// <summary>
		/// Static, so a caller can open a TransportCOM with these settings before any ValveTester
		/// exists, for example before calling Connect.
		/// </summary>
		static public readonly TransportCOM.OptionsStruct COM_Mode = new TransportCOM.OptionsStruct {
			BaudRate = 460800,
			DataBits = 8,
			Parity = Parity.None,
			StopBits = StopBits.One
		};


		protected override async Task Match() {
			await base.Match();
			// base.Match runs first, then IdRegister.EnsureValue is awaited, so the Id tested
			// below is taken only after that completes.
			await IdRegister.EnsureValue();
			Match m = IdRegex.Match(Id);
			// An Id that does not fit the pattern ends the match with a WrongDeviceException that
			// carries the Id.
			if (!m.Success)
				throw new WrongDeviceException(Id);
			try {
				// Minor is scaled by 1/1000 and added to major. ValveTester_v2_15 gives 2.015 and
				// ValveTester_v3_5 gives 3.005, and a minor of 1000 or more carries into the whole
				// part, so v1_1500 gives 2.5.
				Version = decimal.Parse(m.Groups["major"].Value, CultureInfo.InvariantCulture)
					+ decimal.Parse(m.Groups["minor"].Value, CultureInfo.InvariantCulture)
					/ 1000;
			} catch {
				// A parse failure, such as a digit run too long for decimal or a non-ASCII digit
				// that \d matched but decimal.Parse rejects, is rethrown as WrongDeviceException,
				// so a bad Id always surfaces as one exception type.
				throw new WrongDeviceException(Id);
			}
		}

		/// <summary>
		/// Creates the device on the transport and runs Match. On any failure the new device is
		/// disposed with true, and the bare throw then rethrows the original exception with its
		/// stack trace.
		/// </summary>
		static public async Task<ValveTester> Connect(Transport transport) {
			ValveTester device = new ValveTester(transport);
			try {
				await device.Match();
				return device;
			} catch {
				await device.Dispose(true);
				throw;
			}
		}

		static public async Task<ValveTester> Inherit(GenericDevice father) {
			// The father's Dispose(false) is awaited before the new device is built from it. If
			// Match then fails, the new device is disposed with true and the exception is
			// rethrown.
			await father.Dispose(false);
			ValveTester device = new ValveTester(father);
			try {
				await device.Match();
				return device;
			} catch {
				await device.Dispose(true);
				throw;
			}
		}
	}
}
