using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PrileVel.Devices;

namespace PrileVel.Connection
{
	/// <summary>
	/// A link to a device that moves bytes both ways.
	/// </summary>
	public abstract class Transport
	{
		public class Exception : System.Exception
		{
			public Exception(string message) : base(message)
			{ }
		}

		public abstract string Path { get; }

		public abstract Task SendAsync(byte[] data, CancellationToken cancel);

		/// <summary>
		/// Returns the bytes that have arrived, at least one.
		/// </summary>
		public abstract Task<byte[]> ReceiveAsync(CancellationToken cancel);

		public abstract void Dispose();

		private CancellationTokenSource CancelSource = new CancellationTokenSource();

		/// <summary>
		/// Ends the pending send and receive with OperationCanceledException; the link stays open,
		/// so a new device can be built on it.
		/// </summary>
		public void Cancel()
		{
			Interlocked.Exchange(ref CancelSource, new CancellationTokenSource()).Cancel();
		}

		/// <summary>
		/// Waits for a transfer that its stream may not end on a token. The token or Cancel ends
		/// the wait; the transfer itself goes on, and Receive keeps it for its next call, so no
		/// byte is lost.
		/// </summary>
		protected async Task Transfer(Task transfer, CancellationToken cancel)
		{
			var ended = new TaskCompletionSource<bool>();
			using (cancel.Register(() => ended.TrySetResult(true)))
			using (CancelSource.Token.Register(() => ended.TrySetResult(true)))
			{
				if (await Task.WhenAny(transfer, ended.Task) != transfer)
					throw new OperationCanceledException();
			}
			await transfer;
		}

		// A receive that a cancel left pending; the next call takes its bytes.
		private Task PendingReceive;

		/// <summary>
		/// Starts a receive, unless one that a cancel left pending is still running, and waits for
		/// it as Transfer does.
		/// </summary>
		protected async Task<T> Receive<T>(Func<Task<T>> start, CancellationToken cancel)
		{
			var receive = (Task<T>)(PendingReceive ?? (PendingReceive = start()));
			await Transfer(receive, cancel);
			PendingReceive = null;
			return receive.Result;
		}

		/// <summary>
		/// Hands a device on each link that opens to found, one after another; a device that found
		/// does not take over is disposed, and a link that fails to open is skipped.
		/// </summary>
		protected static async Task DiscoverDevices(IEnumerable<string> paths, Func<string, Transport> open, Protocol protocol, Func<GenericDevice, Task<bool>> found)
		{
			foreach (string path in paths)
			{
				Transport transport;
				try
				{
					transport = open(path);
				}
				catch (System.Exception e)
				{
					Logger.Write("LINK", Logger.LogLevel.Info, "{0}: {1}", path, e.Message);
					continue;
				}
				GenericDevice device = GenericDevice.Open(protocol, transport);
				if (!await found(device))
					await device.Dispose(true);
			}
		}
	}
}
