/*
 * Keeps a snapshot of the device paths that match the filter and, on each change of the HID device
 * list, compares a fresh snapshot with it to find removed and added paths. The snapshot is
 * replaced under a lock. The events are then raised later on the owner's dispatcher thread,
 * removals before arrivals. Dispose detaches the handler from the device list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using HidSharp;

namespace PrileVel.Connection
{
	/// <summary>
	/// Watches the HID devices that a filter names and tells, on the owner's dispatcher, which
	/// come and which go.
	/// </summary>
	public class HIDMonitor : IDisposable
	{
		public delegate void DeviceHandler(string path);
		public event DeviceHandler DeviceConnected;
		public event DeviceHandler DeviceDisconnected;

		private readonly DispatcherObject Owner;
		private readonly string Filter;
		private HashSet<string> Paths;

		public HIDMonitor(DispatcherObject owner, string filter)
		{
			Owner = owner;
			Filter = filter;
			// Devices present at construction form the first snapshot, so they are never reported
			// as connected.
			Paths = Find();
			DeviceList.Local.Changed += DeviceList_Changed;
		}

		private HashSet<string> Find()
		{
			return new HashSet<string>(TransportHID.Find(Filter).Select(d => d.DevicePath));
		}

		private void DeviceList_Changed(object sender, DeviceListChangedEventArgs e)
		{
			List<string> gone, come;
			// Overlapping change notifications compare and replace the snapshot one at a time.
			lock (this)
			{
				HashSet<string> paths = Find();
				// Example: old {A, B}, new {B, C} gives gone = [A] and come = [C].
				gone = Paths.Except(paths).ToList();
				come = paths.Except(Paths).ToList();
				Paths = paths;
			}
			// BeginInvoke queues the handlers on the owner's thread and returns without waiting
			// for them.
			Owner.Dispatcher.BeginInvoke(new Action(() =>
			{
				foreach (string path in gone)
					DeviceDisconnected?.Invoke(path);
				foreach (string path in come)
					DeviceConnected?.Invoke(path);
			}));
		}

		public void Dispose()
		{
			DeviceList.Local.Changed -= DeviceList_Changed;
		}
	}
}
