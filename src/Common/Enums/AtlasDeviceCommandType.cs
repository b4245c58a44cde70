using System;

namespace Spine.Common.Enums
{
	/// <summary>
	/// Enum representing the type of AtlasDeviceCommand.
	/// </summary>
	public enum AtlasDeviceCommandType
	{
		/// <summary>
		/// Zero is the default, so an unset command type reads UnKnown. None and Error are separate
		/// values that must be set explicitly.
		/// </summary>
		UnKnown = 0,

		/// <summary>
		/// No command.
		/// </summary>
		None = 1,

		/// <summary>
		/// Client-side vibration command.
		/// </summary>
		Client_Vibrate = 2,

		/// <summary>
		/// Client-side status check command.
		/// </summary>
		Client_Status = 3,

		/// <summary>
		/// Station-side vibration command.
		/// </summary>
		Station_Vibrate = 4,

		/// <summary>
		/// Station-side multiplexer restart command.
		/// </summary>
		Station_MuxRestart = 5,

		/// <summary>
		/// Station-side full restart command.
		/// </summary>
		Station_Restart = 6,

		/// <summary>
		/// Error state due to invalid command.
		/// </summary>
		Error = 7,
	}
}
