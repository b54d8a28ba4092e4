/*
 * Holds a Win32 invalid-handle constant, the device-change window message code and a message-only
 * exception type.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace PrileVel.PInvoke {
	static internal class WinAPI {
		public const long INVALID_HANDLE_VALUE = -1;

		public enum WM: int {
			DEVICECHANGE = 0x0219
		}

		public class Exception: System.Exception {
			public Exception(string message): base(message) {
			}
		}
	}
}
