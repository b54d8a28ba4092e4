using System;

namespace PrileVel.Connection
{
	/// <summary>
	/// Turns packet bodies into frames on the wire and back.
	/// </summary>
	public abstract class Protocol
	{
		public class Packet
		{
			private readonly byte[] Frame;

			public Packet(byte[] frame)
			{
				Frame = frame;
			}

			public byte[] Bytes()
			{
				return Frame;
			}
		}

		/// <summary>
		/// Keeps no state between calls, so one encoder serves several threads at once.
		/// </summary>
		public abstract class Encoder
		{
			public abstract Packet Encode(byte[] body);
		}

		/// <summary>
		/// Takes received bytes split anyhow and calls the body handler once per complete, valid
		/// body.
		/// </summary>
		public abstract class Decoder
		{
			public abstract void Process(byte[] chunk);
		}

		public abstract Encoder GetEncoder();

		public abstract Decoder GetDecoder(Action<byte[]> onBody);
	}
}
