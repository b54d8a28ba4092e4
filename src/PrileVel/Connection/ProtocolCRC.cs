using System;
using System.Collections.Generic;

namespace PrileVel.Connection
{
	/// <summary>
	/// A frame is 0xC0, the body and its CRC-16/CCITT-FALSE (low byte first), SLIP-escaped, then
	/// 0xC0.
	/// </summary>
	public class ProtocolCRC : Protocol
	{
		private const byte End = 0xC0;
		private const byte Esc = 0xDB;
		private const byte EscEnd = 0xDC;
		private const byte EscEsc = 0xDD;

		/// <summary>
		/// Polynomial 0x1021, initial value 0xFFFF, no reflection, no final xor.
		/// </summary>
		private static ushort CRC(IList<byte> data, int count)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < count; i++)
			{
				crc ^= (ushort)(data[i] << 8);
				for (int b = 0; b < 8; b++)
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
			}
			return crc;
		}

		private class CRCEncoder : Encoder
		{
			public override Packet Encode(byte[] body)
			{
				ushort crc = CRC(body, body.Length);
				var frame = new List<byte>(body.Length + 6) { End };
				foreach (byte b in body)
					Escape(frame, b);
				Escape(frame, (byte)crc);
				Escape(frame, (byte)(crc >> 8));
				frame.Add(End);
				return new Packet(frame.ToArray());
			}

			private static void Escape(List<byte> frame, byte b)
			{
				if (b == End)
					frame.AddRange(new[] { Esc, EscEnd });
				else if (b == Esc)
					frame.AddRange(new[] { Esc, EscEsc });
				else
					frame.Add(b);
			}
		}

		private class CRCDecoder : Decoder
		{
			private readonly Action<byte[]> OnBody;
			private readonly List<byte> Buffer = new List<byte>();
			private bool Escaped = false;
			// Set by a bad escape: the rest of the frame is skipped up to the next 0xC0.
			private bool Broken = false;

			public CRCDecoder(Action<byte[]> onBody)
			{
				OnBody = onBody;
			}

			public override void Process(byte[] chunk)
			{
				foreach (byte b in chunk)
				{
					if (b == End)
					{
						EndFrame();
					}
					else if (Broken)
					{
					}
					else if (Escaped)
					{
						Escaped = false;
						if (b == EscEnd)
							Buffer.Add(End);
						else if (b == EscEsc)
							Buffer.Add(Esc);
						else
						{
							Logger.Write("PROTO", Logger.LogLevel.Error, "Bad escape 0x{0:X2}, frame dropped", b);
							Broken = true;
						}
					}
					else if (b == Esc)
						Escaped = true;
					else
						Buffer.Add(b);
				}
			}

			private void EndFrame()
			{
				// An empty frame lies between the closing 0xC0 of one frame and the opening 0xC0
				// of the next; a broken frame was logged when it broke.
				if (!Broken && (Buffer.Count > 0 || Escaped))
				{
					int length = Buffer.Count - 2;
					if (Escaped || length < 0)
						Logger.Write("PROTO", Logger.LogLevel.Error, "Broken frame dropped");
					else if (CRC(Buffer, length) != (Buffer[length] | Buffer[length + 1] << 8))
						Logger.Write("PROTO", Logger.LogLevel.Error, "Wrong CRC, frame dropped");
					else
						OnBody(Buffer.GetRange(0, length).ToArray());
				}
				Buffer.Clear();
				Escaped = false;
				Broken = false;
			}
		}

		public override Encoder GetEncoder()
		{
			return new CRCEncoder();
		}

		public override Decoder GetDecoder(Action<byte[]> onBody)
		{
			return new CRCDecoder(onBody);
		}
	}
}
