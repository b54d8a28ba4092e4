using PrileVel.Connection;

namespace PrileVel.Devices
{
	/// <summary>
	/// The base of the device drivers.
	/// </summary>
	public class CommonDevice : GenericDevice
	{
		protected CommonDevice(Protocol protocol, Transport transport) : base(protocol, transport)
		{ }

		protected CommonDevice(GenericDevice father) : base(father)
		{ }
	}
}
