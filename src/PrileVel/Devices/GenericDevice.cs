/*
 * Talks to a register-based device over a Protocol and Transport pair. Outgoing packets pass
 * through a bounded queue served by one transmitter task, which resends each packet until its
 * acknowledge delegate reports success. A receiver task feeds incoming bytes to the protocol
 * decoder, which hands complete bodies to ProcessPacket. Register fields on the class and its
 * subclasses are found by reflection at construction and placed in a 256-entry table indexed by
 * register number, so set and ack packets reach the typed register objects. Value changes reach
 * PropertyChanged through the Dispatcher, and Connect or Inherit build a device and dispose it
 * again if identification fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PrileVel.Connection;

namespace PrileVel.Devices
{
	public class GenericDevice : INotifyPropertyChanged
	{
		/// <summary>
		/// Marks a public field that CreateRegisters fills with a register object. Number is the
		/// register's slot in RegisterTable. Size and OptionalSize are only passed on for byte[]
		/// fields: Size is the minimum payload, and Size plus OptionalSize is the length above
		/// which a warning is logged, with a total of 0 meaning unbounded.
		/// </summary>
		public class RegisterAttribute : Attribute
		{
			public readonly byte Number;
			public readonly int Size;
			public readonly int OptionalSize;

			public RegisterAttribute(byte number, int size = 0, int optionalsize = 0)
			{
				Number = number;
				Size = size;
				OptionalSize = optionalsize;
			}
		}

		/// <summary>
		/// Ties a public property to a register number, so that the register's Change event raises
		/// PropertyChanged with this property's name. ConfigValue and DebugValue are found by the
		/// same lookup, because GetCustomAttribute with this base type also matches derived
		/// attribute types.
		/// </summary>
		public class ValueAttribute : Attribute
		{
			public readonly byte Number;

			public ValueAttribute(byte number)
			{
				Number = number;
			}
		}

		public class ConfigValueAttribute : ValueAttribute
		{
			public ConfigValueAttribute(byte number) : base(number)
			{}
		}

		public class DebugValueAttribute : ValueAttribute
		{
			public DebugValueAttribute(byte number) : base(number)
			{}
		}

		/// <summary>
		/// Inside GenericDevice and its subclasses the bare name Exception resolves to this nested
		/// type, so the register decoders' throw new Exception(...) raises this class and not
		/// System.Exception.
		/// </summary>
		public class Exception : System.Exception
		{
			public Exception(string message) : base(message)
			{ }
		}

		/// <summary>
		/// Thrown by EnsureValue when a register cannot be read; Path carries the transport path at
		/// that moment.
		/// </summary>
		public class ConnectionFailedException : Exception
		{
			public readonly string Path;

			protected ConnectionFailedException(string message, string path) : base(message)
			{
				Path = path;
			}

			public ConnectionFailedException(string path) : this("Connection failed", path)
			{ }
		}

		/// <summary>
		/// Carries the identifier that was read; the protected constructor lets derived exceptions
		/// supply their own message.
		/// </summary>
		public class WrongDeviceException : Exception
		{
			public readonly string DeviceId;

			protected WrongDeviceException(string message, string id) : base(message)
			{
				DeviceId = id;
			}

			public WrongDeviceException(string id) : this("Wrong device", id)
			{ }
		}

		public class WrongDeviceVersionException : WrongDeviceException
		{
			public readonly string DeviceVersion;

			public WrongDeviceVersionException(string id, string version) : base("Wrong device version", id)
			{
				DeviceVersion = version;
			}
		}

		/// <summary>
		/// A device built by Inherit shares both objects with its father, after the father's tasks
		/// have been stopped.
		/// </summary>
		protected Protocol Protocol;
		protected Transport Transport;

		public string Path
		{
            get
            {
				return Transport.Path;
			}
		}

		/// <summary>
		/// The encoder frames each body before it is queued. The decoder is given ProcessBody as
		/// its callback and is fed raw receive chunks by ReceiverServer.
		/// </summary>
		private Protocol.Encoder PacketEncoder;
		private Protocol.Decoder PacketDecoder;

		/// <summary>
		/// One queued packet: the already-encoded bytes, plus the delegate and its state that
		/// decide when the transmitter may stop resending.
		/// </summary>
		protected struct TransmissionRecord
		{
			public byte[] Data;
			public object UserData;
			public WaitForAcknowledgeDelegate WaitForAcknowledge;
		}

		/// <summary>
		/// The transmitter calls this once with retry -1 before the first send, so the owner can
		/// reset its reception event. It then calls it after each send with the attempt count
		/// starting at 0, and true ends the resends. It must return within a bounded wait, because
		/// the transmitter handles only one record at a time.
		/// </summary>
		protected delegate bool WaitForAcknowledgeDelegate(object userdata, CancellationToken cancel, int retry);

		private CancellationTokenSource TransmitterCancel = new CancellationTokenSource();

		/// <summary>
		/// When the queue holds this many records, TransmitPacket drops new packets and raises
		/// Disconnected instead of blocking.
		/// </summary>
		private const int TransmitterQueueSize = 100;
		private BlockingCollection<TransmissionRecord> TransmitterQueue = new BlockingCollection<TransmissionRecord>(TransmitterQueueSize);
		/// <summary>
		/// Set while no packet is queued or being sent. TransmitterPending counts queued plus
		/// in-flight records, and both are changed only under a lock on this event.
		/// </summary>
		private ManualResetEventSlim TransmitterQueueEmpty = new ManualResetEventSlim(true);
		private int TransmitterPending = 0;
		private Task TransmitterTask;

		private bool _connectionOk = false;

		private CancellationTokenSource ReceiverCancel = new CancellationTokenSource();
		private Task ReceiverTask;

		public delegate void DisconnectionHandler();
		public event DisconnectionHandler Disconnected;

		private Timer HeartbeatTimer;
		private bool _heartbeat = false;

		/// <summary>
		/// Maps each auto-queried register to the number of outstanding Autoquery calls for it, so
		/// overlapping subscribers each need their own CancelAutoquery. Guarded by locking the
		/// dictionary itself.
		/// </summary>
		private Dictionary<IUserRegister, int> AutoqueryList = new Dictionary<IUserRegister, int>();
		private Timer AutoqueryTimer;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Must be set for PropertyChanged and Disconnected to be raised; both go through its
		/// Invoke and are skipped while it is null.
		/// </summary>
		public Dispatcher Dispatcher;

		/// <summary>
		/// CreateRegisters runs before the receiver task starts, so RegisterTable is complete
		/// before ProcessPacket can index it. The heartbeat timer starts stopped until Heartbeat is
		/// enabled. The autoquery timer fires at once and then every 250 ms for the device's
		/// lifetime.
		/// </summary>
		protected GenericDevice(Protocol protocol, Transport transport)
		{
			Protocol = protocol;
			Transport = transport;

			PacketEncoder = Protocol.GetEncoder();
			PacketDecoder = Protocol.GetDecoder(ProcessBody);

			CreateRegisters();

			ReceiverTask = Task.Run(() => ReceiverServer());
			TransmitterTask = Task.Run(() => TransmitterServer());

			HeartbeatTimer = new Timer(HeartbeatCallback, this, Timeout.Infinite, Timeout.Infinite);
			AutoqueryTimer = new Timer(AutoqueryCallback, this, 0, 250);
		}

		/// <summary>
		/// Reuses the father's protocol and transport and copies its identifier with KnownValue.
		/// The base Match then finds IdRegister already holding a value and does not query it
		/// again.
		/// </summary>
		protected GenericDevice(GenericDevice father) : this(father.Protocol, father.Transport)
		{
			IdRegister.KnownValue(father.IdRegister.Value);
		}

		/// <summary>
		/// Stops the timers before cancelling, so no new queries or heartbeats are queued, then
		/// cancels both loops and the transport's pending I/O and waits for the tasks. I/O,
		/// transport and disposal errors surfacing from the tasks are swallowed; any other
		/// exception propagates. Passing false leaves the transport open for reuse, as Inherit
		/// does.
		/// </summary>
		public virtual async Task Dispose(bool disposetransport = true)
		{
			AutoqueryTimer.Dispose();
			HeartbeatTimer.Dispose();
			TransmitterCancel.Cancel();
			ReceiverCancel.Cancel();
			Transport.Cancel();
			try
			{
				await Task.WhenAll(ReceiverTask, TransmitterTask);
			}
			catch (System.IO.IOException)
			{ }
			catch (Transport.Exception)
			{ }
			catch (ObjectDisposedException)
			{ }
			if (disposetransport)
				Transport.Dispose();
		}

		protected void TransmitPacket(byte[] body, WaitForAcknowledgeDelegate acknowledge = null, object userdata = null)
		{
			// A full queue is treated as a lost connection: the packet is dropped, Disconnected is
			// raised synchronously on the Dispatcher, and the call returns without signalling the
			// caller.
			if (TransmitterQueue.Count == TransmitterQueueSize)
			{
				Dispatcher?.Invoke(() => Disconnected?.Invoke());
				return;
			}

			// Reset before Add, so a waiter in TxQueueEmpty cannot see the event still set while a
			// packet is already queued. The packet is counted under the transmitter's lock, so the
			// transmitter cannot set the event between the Reset and the Add.
			lock (TransmitterQueueEmpty)
			{
				TransmitterPending++;
				TransmitterQueueEmpty.Reset();
			}
			// Encoding happens here on the caller's thread; the transmitter only sends the ready
			// bytes. If other threads fill the queue after the count check, Add blocks until the
			// transmitter takes a record.
			TransmitterQueue.Add(new TransmissionRecord()
			{
				Data = PacketEncoder.Encode(body).Bytes(),
				UserData = userdata,
				WaitForAcknowledge = acknowledge
			});
		}

		/// <summary>
		/// Becomes false when a packet reaches its fifth resend, and true again after any packet
		/// completes. The setter raises PropertyChanged only on an actual change.
		/// </summary>
		public bool ConnectionOk
		{
			get
			{
				return _connectionOk;
			}
			private set
			{
				if (value == _connectionOk)
					return;
				_connectionOk = value;
				OnPropertyChanged("ConnectionOk");
			}
		}

		private async Task TransmitterServer()
		{
			Logger.Write("DEVICE", Logger.LogLevel.Info, "Transmitter started");
			try
			{
				while (true)
				{
					// Take blocks, so it runs on a pool thread. Cancellation surfaces as
					// OperationCanceledException and ends the loop.
					TransmissionRecord r = await Task.Run(() => TransmitterQueue.Take(TransmitterCancel.Token));

					// The retry -1 call lets the register reset its reception event before the
					// packet goes out. An answer arriving during the send is then not missed, and
					// a leftover signal from an earlier packet is not taken as this one's answer.
					r.WaitForAcknowledge?.Invoke(r.UserData, TransmitterCancel.Token, -1);

					// Resends without a limit until the delegate returns true or the transmitter
					// is cancelled. At retry 5 the connection is flagged as failing, but sending
					// continues. With a register delegate waiting 100 ms per attempt, the flag
					// drops after about 500 ms without an answer.
					int retry = 0;
					while (true)
					{
						if (retry > 0)
							Logger.Write("DEVICE", Logger.LogLevel.Warning, "Retry {0}", retry);
						if (retry == 5)
						{
							ConnectionOk = false;
						}
						await Transport.SendAsync(r.Data, TransmitterCancel.Token);
						// Every outgoing packet counts as traffic, so the heartbeat is pushed back
						// a full second after each send and only fires when the link is idle.
						if (Heartbeat)
							ResetHeartbeatTimer();
						// Packets without a delegate are sent once. The wait runs on a pool thread
						// because the register delegates block on their events.
						if (r.WaitForAcknowledge == null || await Task.Run(() => r.WaitForAcknowledge(r.UserData, TransmitterCancel.Token, retry)))
							break;
						// Saturates instead of wrapping, so the count never turns negative, which
						// would look like the arming call.
						retry = retry < Int32.MaxValue ? retry + 1 : retry;
					}
					// The pending count drops only after the record is finished, so TxQueueEmpty
					// waiters are released once the last packet is acknowledged, not merely
					// dequeued.
					ConnectionOk = true;
					lock (TransmitterQueueEmpty)
						if (--TransmitterPending == 0)
							TransmitterQueueEmpty.Set();
				}
			}
			catch (TaskCanceledException)
			{
				return;
			}
			catch (OperationCanceledException)
			{
				return;
			}
			finally
			{
				Logger.Write("DEVICE", Logger.LogLevel.Info, "Transmitter stopped");
			}
		}

		/// <summary>
		/// Waits for TransmitterQueueEmpty, and a negative timeout waits forever. The task
		/// completes the same way whether the wait succeeded or timed out, so callers cannot tell
		/// the two apart.
		/// </summary>
		public async Task TxQueueEmpty(int timeout = -1)
		{
			await Task.Run(() =>
			{
				if (timeout < 0)
					TransmitterQueueEmpty.Wait();
				else
					TransmitterQueueEmpty.Wait(timeout);
			});
		}

		private async Task ReceiverServer()
		{
			Logger.Write("DEVICE", Logger.LogLevel.Info, "Receiver started");
			try
			{
				while (true)
				{
					// The decoder, not this loop, splits the received bytes into packet bodies and
					// calls ProcessBody for each.
					byte[] bytes = await Transport.ReceiveAsync(ReceiverCancel.Token);

					PacketDecoder.Process(bytes);
				}
			}
			catch (TaskCanceledException)
			{
				return;
			}
			catch (OperationCanceledException)
			{
				return;
			}
			finally
			{
				// This block runs on every exit, including cancellation from Dispose and I/O
				// errors. Those errors still propagate to the awaiting Dispose, and disposing a
				// device also raises Disconnected when a Dispatcher is set.
				Logger.Write("DEVICE", Logger.LogLevel.Info, "Receiver stopped");
				Dispatcher?.Invoke(() => Disconnected?.Invoke());
			}
		}

		private static void HeartbeatCallback(object state)
		{
			((GenericDevice)state).SendHeartbeat();
		}

		/// <summary>
		/// Enabling starts a 1000 ms timer that calls SendHeartbeat; disabling stops it. Each set
		/// restarts the countdown.
		/// </summary>
		public bool Heartbeat
		{
			set
			{
				_heartbeat = value;
				ResetHeartbeatTimer();
			}
			get
			{
				return _heartbeat;
			}
		}

		private void ResetHeartbeatTimer()
		{
			// Both the due time and the period are 1000 ms while heartbeats are enabled; Infinite
			// stops the timer.
			HeartbeatTimer.Change(_heartbeat ? 1000 : Timeout.Infinite, _heartbeat ? 1000 : Timeout.Infinite);
		}

		/// <summary>
		/// Virtual so a derived device can transmit a packet here; the base implementation only
		/// logs.
		/// </summary>
		protected virtual void SendHeartbeat()
		{
			Logger.Write("DEVICE", Logger.LogLevel.Debug, "\u2665 HEARTBEAT");
		}

		/// <summary>
		/// Runs on a timer thread every 250 ms. Registers marked unsupported by a
		/// WrongRegisterNumber ack are skipped until a set packet for them arrives. Each query goes
		/// through the same bounded transmit queue.
		/// </summary>
		private static void AutoqueryCallback(object state)
		{
			GenericDevice device = (GenericDevice)state;
			IUserRegister[] registers;
			// Callers add and cancel from other threads, so the keys are copied under the lock
			// and the queries are queued outside it.
			lock (device.AutoqueryList)
				registers = device.AutoqueryList.Keys.ToArray();
			foreach (IUserRegister register in registers)
				if (register.IsSupported)
					register.QueryValue();
		}

		/// <summary>
		/// Increments the register's subscription count, starting from 0 when it is new. Example:
		/// two calls followed by one CancelAutoquery leave the count at 1, and the register is
		/// still polled.
		/// </summary>
		public void Autoquery(IUserRegister register, int period)
		{
			int c;
			lock (AutoqueryList)
			{
				AutoqueryList.TryGetValue(register, out c);
				AutoqueryList[register] = c + 1;
			}
		}

		/// <summary>
		/// Decrements the count and removes the entry instead of storing 0. Cancelling a register
		/// that was never added does nothing, because TryGetValue yields 0 and Remove finds no
		/// entry.
		/// </summary>
		public void CancelAutoquery(IUserRegister register, int period)
		{
			int c;
			lock (AutoqueryList)
			{
				AutoqueryList.TryGetValue(register, out c);
				if (c > 1)
					AutoqueryList[register] = c - 1;
				else
					AutoqueryList.Remove(register);
			}
		}

		public void Autoquery(IEnumerable<IUserRegister> registers, int period)
		{
			foreach (IUserRegister r in registers)
				Autoquery(r, period);
		}

		public void CancelAutoquery(IEnumerable<IUserRegister> registers, int period)
		{
			foreach (IUserRegister r in registers)
				CancelAutoquery(r, period);
		}

		/// <summary>
		/// A query body is two bytes: the RegisterQuery code and the register number. ProcessPacket
		/// handles the reply either as a set packet for that register or as an ack.
		/// </summary>
		protected void QueryRegister(byte number, WaitForAcknowledgeDelegate acknowledge = null, object userdata = null)
		{
			Logger.Write("DEVICE", Logger.LogLevel.Trace, "-> Register query {0}", number);

			byte[] packet =
			{
				(byte)ProtocolCode.RegisterQuery,
				number
			};
			Logger.Write("DEVICE", Logger.LogLevel.Trace, "-> {0}", BitConverter.ToString(packet));
			TransmitPacket(packet, acknowledge, userdata);
		}

		/// <summary>
		/// The set body is the RegisterSet code, the register number, the type code and then the
		/// raw value bytes. Example: number 5 with UInt16 value 0x1234 on a little-endian machine
		/// gives 07-05-04-34-12.
		/// </summary>
		protected void SetRegister(byte number, RegisterType type, byte[] value, WaitForAcknowledgeDelegate acknowledge = null, object userdata = null)
		{
			Logger.Write("DEVICE", Logger.LogLevel.Trace, "-> Register set {0} ({1} {2})", number, (byte)type, type);

			byte[] packet = new byte[value.Length + 3];
			packet[0] = (byte)ProtocolCode.RegisterSet;
			packet[1] = number;
			packet[2] = (byte)type;
			Array.Copy(value, 0, packet, 3, value.Length);
			Logger.Write("DEVICE", Logger.LogLevel.Trace, "-> {0}", BitConverter.ToString(packet));
			TransmitPacket(packet, acknowledge, userdata);
		}

		/// <summary>
		/// Called by the decoder for each complete body. Bodies that ProcessPacket does not
		/// recognize are logged, not thrown.
		/// </summary>
		private void ProcessBody(byte[] body)
		{
			Logger.Write("DEVICE", Logger.LogLevel.Trace, "<- {0}", BitConverter.ToString(body));

			if (body.Length == 0)
			{
				Logger.Write("DEVICE", Logger.LogLevel.Error, "Empty packet received");
				return;
			}

			if (!ProcessPacket(body))
				Logger.Write("DEVICE", Logger.LogLevel.Error, "Unknown body");
		}

		protected enum ProtocolCode : byte
		{
			Echo = 0,
			RegisterSet = 7,
			RegisterQuery = 8,
			RegisterSetRT = 9,
			RegisterSetNew = 18,
			RegisterQueryNew = 19,
			Ack = 130,
			AckNew = 148,
		};

		protected enum RegisterType : byte
		{
			Binary = 0,
			String = 1,
			UInt8 = 2,
			SInt8 = 3,
			UInt16 = 4,
			SInt16 = 5,
			UInt32 = 6,
			SInt32 = 7,
			Float = 8,
			Double = 9,
			Stream = 10,
		};

		protected enum AnswerCode : byte
		{
			OK = 0,
			Error = 1,
			WrongProtocol = 2,
			WrongParameter = 3,
			WrongDataType = 16,
			WrongRegisterValue = 17,
			WrongRegisterNumber = 18,
		}

		/// <summary>
		/// Dispatches on the first byte. Returns true for every recognized code, even when the body
		/// is malformed and only logged, so ProcessBody reports an unknown body only for
		/// unrecognized codes. Overrides can handle further codes and fall back to this method.
		/// </summary>
		protected virtual bool ProcessPacket(byte[] body)
		{
			ProtocolCode c = (ProtocolCode)body[0];
			switch (c)
			{
				case ProtocolCode.Echo:
				{
					Logger.Write("DEVICE", Logger.LogLevel.Info, "Echo packet received");
					return true;
				}
				case ProtocolCode.RegisterSet:
				case ProtocolCode.RegisterSetRT:
				case ProtocolCode.RegisterSetNew:
				{
					// A set body needs at least the code, register number and type byte. A
					// zero-byte value passes this check and is then measured against the
					// register's Size.
					if (body.Length < 3)
					{
						Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short register set packet received");
						return true;
					}
					byte n = body[1];
					byte t = body[2];
					Logger.Write("DEVICE", Logger.LogLevel.Trace, "<- Register set {0} ({1} {2})", n, t, (RegisterType)t);
					// RegisterTable has 256 slots, so any byte index is in range; empty slots are
					// numbers with no register field.
					if (RegisterTable[n] == null)
					{
						Logger.Write("DEVICE", Logger.LogLevel.Error, "Wrong register number {0}", n);
						return true;
					}
					else
					{
						// A type mismatch is reported to the register as a failed query, so a
						// NextValue waiter is released with false instead of timing out.
						if (t != (byte)RegisterTable[n].Type)
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "Wrong register {0} type {1} {2}", n, t, (RegisterType)t);
							RegisterTable[n].QueryValueFailed();
							return true;
						}
						else
						{
							// Example: a UInt32 register needs at least 4 payload bytes, so a
							// 6-byte body (3 header bytes plus 3 payload bytes) fails the query.
							if (body.Length - 3 < RegisterTable[n].Size)
							{
								Logger.Write("DEVICE", Logger.LogLevel.Error, "Packet too short for type {0} ({1})", t, (RegisterType)t);
								RegisterTable[n].QueryValueFailed();
								return true;
							}
							else
							{
								// Size plus OptionalSize is the longest expected payload, and 0
								// means any length. A longer payload only draws a warning and is
								// still decoded whole. Example: Size 4 and OptionalSize 2 accept 4
								// to 6 bytes silently and warn at 7.
								int length = RegisterTable[n].Size + RegisterTable[n].OptionalSize;
								bool long_pkt_ok = length == 0 || body.Length - 3 <= length;
								if (!long_pkt_ok)
									Logger.Write("DEVICE", Logger.LogLevel.Warning, "Excessive packet length");
								// A value from the device shows the register exists, so any
								// earlier unsupported mark is cleared.
								RegisterTable[n].SetSupported(true);
								RegisterTable[n].ValueReceived(body, 3, body.Length - 3);
								return true;
							}
						}
					}
				}
				case ProtocolCode.RegisterQuery:
				case ProtocolCode.RegisterQueryNew:
				{
					if (body.Length < 2)
					{
						Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short register query packet received");
						return true;
					}
					byte n = body[1];
					// Queries coming from the device are logged and ignored.
					Logger.Write("DEVICE", Logger.LogLevel.Warning, "Register queried {0}. Won't respond.", n);
					return true;
				}
				case ProtocolCode.Ack:
				case ProtocolCode.AckNew:
				{
					// An ack body holds the Ack code, the code of the command being answered, the
					// register number and the answer code.
					if (body.Length < 4)
					{
						Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short ack packet received");
						return true;
					}
					ProtocolCode cc = (ProtocolCode)body[1];
					byte n = body[2];
					AnswerCode a = (AnswerCode)body[3];
					string commandname;
					switch (cc)
					{
						case ProtocolCode.Echo:
						{
							commandname = String.Format("Echo (reg {0})", n);
							break;
						}
						case ProtocolCode.Ack:
						case ProtocolCode.AckNew:
						{
							commandname = String.Format("Ack (reg {0})", n);
							break;
						}
						case ProtocolCode.RegisterSet:
						case ProtocolCode.RegisterSetNew:
						{
							commandname = String.Format("Register {0} set", n);
							if (RegisterTable[n] == null)
							{
								Logger.Write("DEVICE", Logger.LogLevel.Error, "Wrong register number {0}", n);
							}
							else
							{
								// WrongRegisterNumber marks the register unsupported, so
								// AutoqueryCallback stops polling it. AckReceived then releases
								// the resend loop and any Acknowledge waiter with false.
								if (a == AnswerCode.WrongRegisterNumber)
									RegisterTable[n].SetSupported(false);
								RegisterTable[n].AckReceived(a == AnswerCode.OK);
							}
							break;
						}
						case ProtocolCode.RegisterQuery:
						case ProtocolCode.RegisterQueryNew:
						{
							commandname = String.Format("Register {0} query", n);
							if (RegisterTable[n] == null)
							{
								Logger.Write("DEVICE", Logger.LogLevel.Error, "Wrong register number {0}", n);
							}
							else
							{
								// A successful query's value arrives as a set packet, so an ack
								// for a query is handled as a failed query whatever its answer
								// code. This releases the resend loop and NextValue with false.
								if (a == AnswerCode.WrongRegisterNumber)
									RegisterTable[n].SetSupported(false);
								RegisterTable[n].QueryValueFailed();
							}
							break;
						}
						default:
						{
							commandname = String.Format("Unknown (reg {0})", n);
							break;
						}
					}
					// The answer code only selects the log message; register state was already
					// updated above.
					switch (a)
					{
						case AnswerCode.OK:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Trace, "{0} command ok", commandname);
							break;
						}
						case AnswerCode.Error:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "{0} command error", commandname);
							break;
						}
						case AnswerCode.WrongProtocol:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "{0} command wrong protocol", commandname);
							break;
						}
						case AnswerCode.WrongParameter:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "{0} command wrong parameter", commandname);
							break;
						}
						case AnswerCode.WrongDataType:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "{0} command wrong data type", commandname);
							break;
						}
						case AnswerCode.WrongRegisterValue:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "{0} command wrong register value", commandname);
							break;
						}
						case AnswerCode.WrongRegisterNumber:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Error, "{0} command wrong register number", commandname);
							break;
						}
						default:
						{
							Logger.Write("DEVICE", Logger.LogLevel.Warning, "{0} command unknown answer", commandname);
							break;
						}
					}
					return true;
				}
				default:
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Invoke blocks the calling thread, such as the receiver or transmitter task, until the
		/// Dispatcher's thread has run the handlers.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			Dispatcher?.Invoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
		}

		/// <summary>
		/// Holds the request and answer state for one device register. The Reception events are
		/// reset by the transmitter's arming call and waited on per send attempt. The Ready events
		/// are reset when a request is issued and waited on by Acknowledge and NextValue. The
		/// answer handlers set both, so one reply ends the resends and releases user waiters.
		/// </summary>
		protected abstract class Register
		{
			/// <summary>
			/// RetryAfter is the per-attempt wait inside the transmitter, in milliseconds.
			/// TimeoutAfter bounds the user-facing waits, which then report false even though the
			/// transmitter may still be resending.
			/// </summary>
			protected const int RetryAfter = 100;
			protected const int TimeoutAfter = 500;

			protected GenericDevice Device;

			public readonly RegisterType Type;
			public readonly int Size;
			public readonly int OptionalSize;
			public byte Number { get; protected set; }

			public bool IsSupported { get; private set; }
			/// <summary>
			/// Written by the receiver thread before the matching event is set, and read by waiters
			/// after the event fires.
			/// </summary>
			protected bool AckSuccess = false;
			protected bool QuerySuccess = false;

			protected ManualResetEventSlim ValueReceptionEvent = new ManualResetEventSlim();
			protected ManualResetEventSlim AckReceptionEvent = new ManualResetEventSlim();
			protected ManualResetEventSlim ValueReadyEvent = new ManualResetEventSlim();
			protected ManualResetEventSlim AckReadyEvent = new ManualResetEventSlim();

			public event RegisterChangeDelegate Change;

			protected abstract void DecodeValue(byte[] data, int index, int count);
			protected abstract void NullValue();

			protected Register(GenericDevice device, byte number, RegisterType type, int size, int optionalsize = 0)
			{
				Device = device;
				Number = number;
				Type = type;
				Size = size;
				OptionalSize = optionalsize;

				// Registers start as supported; only a WrongRegisterNumber ack clears this.
				IsSupported = true;
			}

			/// <summary>
			/// Sending leaves the local value unchanged; it is updated only once the device
			/// acknowledges. On success the sent bytes, passed back as userdata, are decoded as if
			/// received, so Change fires only if the value differs. On a refusal Change fires
			/// anyway, so bound views re-read the old value. Either answer ends the resends.
			/// </summary>
			protected virtual void TransmitValue(byte[] data)
			{
				// Reset when the request is made rather than when it is sent. An Acknowledge call
				// right after setting Value then waits for this request's ack, not an older one.
				AckReadyEvent.Reset();
				Device.SetRegister(Number, Type, data, (userdata, cancel, retry) =>
				{
					if (retry < 0)
					{
						AckReceptionEvent.Reset();
						return false;
					}
					if (AckReceptionEvent.Wait(RetryAfter, cancel))
					{
						if (AckSuccess)
							DecodeValue((byte[])userdata, 0, data.Length);
						else
							InformChange();
						return true;
					}
					else
						return false;
				}, userdata: data);
			}

			public void AckReceived(bool success)
			{
				AckSuccess = success;
				AckReceptionEvent.Set();
				AckReadyEvent.Set();
			}

			public void ValueReceived(byte[] data, int index, int count)
			{
				QuerySuccess = true;
				DecodeValue(data, index, count);
				ValueReceptionEvent.Set();
				ValueReadyEvent.Set();
			}

			public void QueryValueFailed()
			{
				QuerySuccess = false;
				NullValue();
				InformChange();
				ValueReceptionEvent.Set();
				ValueReadyEvent.Set();
			}

			protected void InformChange()
			{
				Change?.Invoke();
			}

			public void SetSupported(bool supported)
			{
				IsSupported = supported;
			}

			/// <summary>
			/// Returns false if no ack came within 500 ms or the device refused the write. Example:
			/// a reply after 700 ms still updates the value, but this task has already completed
			/// with false.
			/// </summary>
			public async Task<bool> Acknowledge()
			{
				return await Task.Run(() => AckReadyEvent.Wait(TimeoutAfter) && AckSuccess);
			}

			/// <summary>
			/// Queues a query and returns at once. The result lands through ValueReceived or
			/// QueryValueFailed, and NextValue waits for it.
			/// </summary>
			public void QueryValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} ?", Number);
				ValueReadyEvent.Reset();
				Device.QueryRegister(Number, (userdata, cancel, retry) =>
				{
					if (retry < 0)
					{
						ValueReceptionEvent.Reset();
						return false;
					}
					return ValueReceptionEvent.Wait(RetryAfter, cancel);
				});
			}

			/// <summary>
			/// Only meaningful after QueryValue, which resets the event. Otherwise it returns the
			/// outcome of the previous query immediately.
			/// </summary>
			public async Task<bool> NextValue()
			{
				return await Task.Run(() => ValueReadyEvent.Wait(TimeoutAfter) && QuerySuccess);
			}

			/// <summary>
			/// Queries only when no value is held yet. The cast succeeds for every register class
			/// here, since each implements IUserRegister directly or through
			/// IUserIdServiceRegister.
			/// </summary>
			public async Task EnsureValue()
			{
				IUserRegister r = this as IUserRegister;
				if (!r.HasValue)
				{
					r.QueryValue();
					// A 500 ms timeout and a failed query both surface as
					// ConnectionFailedException carrying the transport path.
					if (!await r.NextValue())
						throw new GenericDevice.ConnectionFailedException(Device.Transport.Path);
				}
			}
		}

		public delegate void RegisterChangeDelegate();

		/// <summary>
		/// Public view of a register. QueryValue only queues, so pair it with NextValue to learn
		/// the outcome. After setting Value, call Acknowledge to learn whether the device accepted
		/// it.
		/// </summary>
		public interface IUserRegister
		{
			void QueryValue();
			Task<bool> NextValue();
			Task EnsureValue();
			Task<bool> Acknowledge();

			byte Number { get; }
			bool IsSupported { get; }
			bool HasValue { get; }

			event RegisterChangeDelegate Change;
		}

		public interface IUserRegister<T> : IUserRegister
		{
			T Value { get; set; }

			void KnownValue(T value);
		}

		/// <summary>
		/// Size 0 lets any payload length through ProcessPacket. Text is converted with ASCII in
		/// both directions, so characters outside ASCII are sent as '?'.
		/// </summary>
		protected class StringRegister : Register, IUserRegister<string>
		{
			public StringRegister(GenericDevice device, byte number) : base(device, number, RegisterType.String, 0)
			{ }

			private string _value = null;

			public string Value
			{
				get
				{
					return _value;
				}
				// A non-null value is only sent, and Value changes when the device acknowledges.
				// Setting null clears the local copy without contacting the device.
				set
				{
					if (value != null)
						TransmitValue(Encoding.ASCII.GetBytes(value));
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				string str = Encoding.ASCII.GetString(data, index, count);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = \"{1}\"", Number, str);
				if (str != _value)
				{
					_value = str;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			/// <summary>
			/// Stores a value without sending it or raising Change.
			/// </summary>
			public void KnownValue(string value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// Same pattern as StringRegister for a one-byte payload; payload bytes beyond the first
		/// are ignored.
		/// </summary>
		protected class UInt8Register : Register, IUserRegister<byte?>
		{
			public UInt8Register(GenericDevice device, byte number) : base(device, number, RegisterType.UInt8, 1)
			{ }

			private byte? _value = null;

			public byte? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(new byte[] { (byte)value });
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				// Throws the nested Exception type. ProcessPacket already rejects payloads shorter
				// than Size before calling in.
				if (count < Size)
					throw new Exception("Wrong value size");
				byte v = data[index];
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				// Comparing byte with byte? lifts the operator, so a null current value compares
				// unequal and the first decoded value always raises Change.
				if (v != _value)
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(byte? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// The byte is reinterpreted as two's complement: 0xFF decodes to -1, and -1 is sent as
		/// 0xFF.
		/// </summary>
		protected class SInt8Register : Register, IUserRegister<sbyte?>
		{
			public SInt8Register(GenericDevice device, byte number) : base(device, number, RegisterType.SInt8, 1)
			{ }

			private sbyte? _value = null;

			public sbyte? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(new byte[] { (byte)value });
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				sbyte v = (sbyte)data[index];
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				if (v != _value)
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(sbyte? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// Uses BitConverter, so bytes follow the host machine's order in both directions. Example:
		/// payload 10-27 decodes to 0x2710, that is 10000, on a little-endian host.
		/// </summary>
		protected class UInt16Register : Register, IUserRegister<ushort?>
		{
			public UInt16Register(GenericDevice device, byte number) : base(device, number, RegisterType.UInt16, 2)
			{ }

			private ushort? _value = null;

			public ushort? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(BitConverter.GetBytes((ushort)value));
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				ushort v = BitConverter.ToUInt16(data, index);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				if (v != _value)
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(ushort? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// Example: payload FF-FF decodes to -1 on a little-endian host; BitConverter is used for
		/// both directions.
		/// </summary>
		protected class SInt16Register : Register, IUserRegister<short?>
		{
			public SInt16Register(GenericDevice device, byte number) : base(device, number, RegisterType.SInt16, 2)
			{ }

			private short? _value = null;

			public short? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(BitConverter.GetBytes((short)value));
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				short v = BitConverter.ToInt16(data, index);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				if (v != _value)
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(short? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// Four-byte payload read with BitConverter in host byte order; bytes past the fourth are
		/// ignored.
		/// </summary>
		protected class UInt32Register : Register, IUserRegister<uint?>
		{
			public UInt32Register(GenericDevice device, byte number) : base(device, number, RegisterType.UInt32, 4)
			{ }

			private uint? _value = null;

			public uint? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(BitConverter.GetBytes((uint)value));
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				uint v = BitConverter.ToUInt32(data, index);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				if (v != _value)
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(uint? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// Signed counterpart of UInt32Register with the same four-byte, host-order layout.
		/// </summary>
		protected class SInt32Register : Register, IUserRegister<int?>
		{
			public SInt32Register(GenericDevice device, byte number) : base(device, number, RegisterType.SInt32, 4)
			{ }

			private int? _value = null;

			public int? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(BitConverter.GetBytes((int)value));
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				int v = BitConverter.ToInt32(data, index);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				if (v != _value)
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(int? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// The payload is a 4-byte IEEE single in host byte order.
		/// </summary>
		protected class FloatRegister : Register, IUserRegister<float?>
		{
			public FloatRegister(GenericDevice device, byte number) : base(device, number, RegisterType.Float, 4)
			{ }

			private float? _value = null;

			public float? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(BitConverter.GetBytes((float)value));
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				float v = BitConverter.ToSingle(data, index);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				// NaN never equals itself, so without the NaN test every repeated NaN reading
				// would raise Change. A null current value always takes the new reading.
				if (_value == null || v != _value && !(Single.IsNaN(v) && Single.IsNaN((float)_value)))
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(float? value)
			{
				_value = value;
			}
		}

		protected class DoubleRegister : Register, IUserRegister<double?>
		{
			public DoubleRegister(GenericDevice device, byte number) : base(device, number, RegisterType.Double, 8)
			{ }

			private double? _value = null;

			public double? Value
			{
				get
				{
					return _value;
				}
				set
				{
					if (value != null)
						TransmitValue(BitConverter.GetBytes((double)value));
					else
						NullValue();
				}
			}

			/// <summary>
			/// Uses the same comparison as FloatRegister, so repeated NaN readings do not raise
			/// Change.
			/// </summary>
			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				double v = BitConverter.ToDouble(data, index);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, v);
				if (_value == null || v != _value && !(Double.IsNaN(v) && Double.IsNaN((double)_value)))
				{
					_value = v;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			public void KnownValue(double? value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// The two-argument constructor accepts any length. The sized one carries the limits from
		/// RegisterAttribute for ProcessPacket's checks.
		/// </summary>
		protected class BinaryRegister : Register, IUserRegister<byte[]>
		{
			public BinaryRegister(GenericDevice device, byte number) : base(device, number, RegisterType.Binary, 0, 0)
			{ }

			public BinaryRegister(GenericDevice device, byte number, int size, int optionalsize) : base(device, number, RegisterType.Binary, size, optionalsize)
			{ }

			private byte[] _value = null;

			public byte[] Value
			{
				get
				{
					return _value;
				}
				// The array is sent as is; the stored value is replaced by a copy when the ack
				// arrives.
				set
				{
					if (value != null)
						TransmitValue(value);
					else
						NullValue();
				}
			}

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				if (count < Size)
					throw new Exception("Wrong value size");
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, BitConverter.ToString(data, index, count));
				// Copies out of the packet buffer instead of keeping a reference to it. A new
				// array is made when the length changes. Otherwise the existing array is
				// overwritten in place only if some byte differs, so callers holding it from Value
				// see the update, and an identical reading raises no Change.
				if (_value == null || _value.Length != count)
				{
					byte[] bytes = new byte[count];
					Array.Copy(data, index, bytes, 0, count);
					_value = bytes;
					InformChange();
				}
				else
				{
					for (int i = 0; i < count; i++)
					{
						if (_value[i] != data[index + i])
						{
							Array.Copy(data, index, _value, 0, count);
							InformChange();
							break;
						}
					}
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (_value != null)
				{
					_value = null;
					InformChange();
				}
			}

			public bool HasValue
			{
				get
				{
					return _value != null;
				}
			}

			/// <summary>
			/// Keeps the caller's array itself, not a copy.
			/// </summary>
			public void KnownValue(byte[] value)
			{
				_value = value;
			}
		}

		/// <summary>
		/// A string register that can only be read, and written with arbitrary bytes through Send.
		/// </summary>
		public interface IUserIdServiceRegister : IUserRegister
		{
			string Value { get; }

			void Send(byte[] servicecode);

			void KnownValue(string value);
		}

		/// <summary>
		/// Reads as an ASCII string like StringRegister. Writes, however, carry the Binary type
		/// code, and an ack does not turn the sent bytes into Value.
		/// </summary>
		protected class IdServiceRegister : Register, IUserIdServiceRegister
		{
			public string Value { get; private set; } = null;

			public IdServiceRegister(GenericDevice device, byte number) : base(device, number, RegisterType.String, 0)
			{ }

			protected override void DecodeValue(byte[] data, int index, int count)
			{
				string str = Encoding.ASCII.GetString(data, index, count);
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = \"{1}\"", Number, str);
				if (str != Value)
				{
					Value = str;
					InformChange();
				}
			}

			protected override void NullValue()
			{
				Logger.Write("REG", Logger.LogLevel.Debug, "Register {0} = {1}", Number, "null");
				if (Value != null)
				{
					Value = null;
					InformChange();
				}
			}

			public void Send(byte[] servicecode)
			{
				TransmitValue(servicecode);
			}

			/// <summary>
			/// Each attempt waits TimeoutAfter (500 ms) rather than RetryAfter, so ConnectionOk
			/// drops only after about 2.5 s without an answer. The ack outcome is left in
			/// AckSuccess for Acknowledge, with no decode and no Change.
			/// </summary>
			protected override void TransmitValue(byte[] data)
			{
				AckReadyEvent.Reset();
				Device.SetRegister(Number, RegisterType.Binary, data, (userdata, cancel, retry) =>
				{
					if (retry < 0)
					{
						AckReceptionEvent.Reset();
						return false;
					}
					return AckReceptionEvent.Wait(TimeoutAfter, cancel);
				}, userdata: data);
			}

			public bool HasValue
			{
				get
				{
					return Value != null;
				}
			}

			public void KnownValue(string value)
			{
				Value = value;
			}
		}

		/// <summary>
		/// Register 0 holds the device identifier. Every device gets it, because CreateRegisters
		/// scans GetType(), which includes fields declared here.
		/// </summary>
		[Register(0x00, 0)]
		public IUserIdServiceRegister IdRegister;

		/// <summary>
		/// Sharing number 0 with IdRegister makes that register's Change events raise
		/// PropertyChanged for Id.
		/// </summary>
		[ConfigValue(0x00)]
		public string Id { get { return IdRegister.Value; } }

		/// <summary>
		/// Indexed by register number; null entries are numbers with no register field.
		/// </summary>
		protected Register[] RegisterTable;

		/// <summary>
		/// Scans the public properties and fields of the runtime type, so subclasses declare
		/// registers as public fields and name them for binding with a ValueAttribute property.
		/// Property names are collected first because each Change handler looks up the name for its
		/// number, and a number with no property yields a null name. A field whose type matches no
		/// branch stays null. When two fields share a number, the one found later takes the table
		/// slot.
		/// </summary>
		private void CreateRegisters()
		{
			RegisterTable = new Register[256];
			string[] PropertyNames = new string[256];
			// Find properties with Value attribute
			foreach (PropertyInfo pi in GetType().GetProperties())
			{
				ValueAttribute attr = (ValueAttribute)pi.GetCustomAttribute(typeof(ValueAttribute));
				if (attr != null)
					PropertyNames[attr.Number] = pi.Name;
			}
			// Find fields with Register attribute
			foreach (FieldInfo fi in GetType().GetFields())
			{
				RegisterAttribute attr = (RegisterAttribute)fi.GetCustomAttribute(typeof(RegisterAttribute));
				if (attr != null)
				{
					// The exact declared interface type picks the concrete class; a field typed as
					// a concrete register class or another interface matches no branch.
					Type type = fi.FieldType;
					if (type == typeof(IUserRegister<string>))
					{
						var v = new StringRegister(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<byte?>))
					{
						var v = new UInt8Register(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<sbyte?>))
					{
						var v = new SInt8Register(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<ushort?>))
					{
						var v = new UInt16Register(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<short?>))
					{
						var v = new SInt16Register(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<uint?>))
					{
						var v = new UInt32Register(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<int?>))
					{
						var v = new SInt32Register(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<float?>))
					{
						var v = new FloatRegister(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<double?>))
					{
						var v = new DoubleRegister(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserRegister<byte[]>))
					{
						// Only byte[] registers take size limits from the attribute; the other
						// types use their fixed sizes.
						var v = new BinaryRegister(this, attr.Number, attr.Size, attr.OptionalSize);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
					else if (type == typeof(IUserIdServiceRegister))
					{
						var v = new IdServiceRegister(this, attr.Number);
						v.Change += () => OnPropertyChanged(PropertyNames[attr.Number]);
						fi.SetValue(this, v);
						RegisterTable[attr.Number] = v;
					}
				}
			}
		}

		/// <summary>
		/// Queues one query per table entry in register-number order; the results arrive
		/// asynchronously.
		/// </summary>
		public void QueryAll()
		{
			foreach (Register r in RegisterTable)
				r?.QueryValue();
		}

		/// <summary>
		/// Builds a device without reading its identifier; the caller owns it and must Dispose it.
		/// </summary>
		public static GenericDevice Open(Protocol protocol, Transport transport)
		{
			return new GenericDevice(protocol, transport);
		}

		/// <summary>
		/// Reads the identifier and throws ConnectionFailedException if it cannot. Connect and
		/// Inherit both call this virtual method, so a derived device can add its own checks here.
		/// </summary>
		protected virtual async Task Match()
		{
			await IdRegister.EnsureValue();
		}

		/// <summary>
		/// Any failure in Match, including cancellation, disposes the device and its transport
		/// before the exception is rethrown unchanged.
		/// </summary>
		public static async Task<GenericDevice> Connect(Protocol protocol, Transport transport)
		{
			var device = new GenericDevice(protocol, transport);
			try
			{
				await device.Match();
				return device;
			}
			catch
			{
				await device.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Stops the father's tasks and timers but keeps the transport open, then builds a new
		/// device on the same protocol and transport with the identifier already known. The father
		/// cannot be used afterwards. On failure the new device is disposed together with the
		/// shared transport.
		/// </summary>
		public static async Task<GenericDevice> Inherit(GenericDevice father)
		{
			await father.Dispose(false);
			var device = new GenericDevice(father);
			try
			{
				await device.Match();
				return device;
			}
			catch
			{
				await device.Dispose();
				throw;
			}
		}
	}
}
