using System;

namespace Spine.Common.Enums
{
	/// <summary>
	/// Enum representing the communication status of an AtlasDevice.
	/// </summary>
	public enum AtlasDeviceCommStatus
	{
		/// <summary>
		/// Zero is the enum default, so a status that was never assigned reads as UnKnown rather
		/// than as a real connection state.
		/// </summary>
		UnKnown = 0,

		/// <summary>
		/// The device is attempting to establish a connection.
		/// </summary>
		Connecting = 1,

		/// <summary>
		/// The device is successfully connected.
		/// </summary>
		Connected = 2,

		/// <summary>
		/// The device is in the process of rebooting.
		/// </summary>
		Rebooting = 3,

		/// <summary>
		/// The device is disconnected.
		/// </summary>
		Disconnected = 4,

		/// <summary>
		/// An error occurred during communication.
		/// </summary>
		Error = 5
	}
}
