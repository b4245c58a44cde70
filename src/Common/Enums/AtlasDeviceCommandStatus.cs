using System;

namespace Spine.Common.Enums
{
	/// <summary>
	/// Enum representing the status of an AtlasDeviceCommand.
	/// </summary>
	public enum AtlasDeviceCommandStatus
	{
		/// <summary>
		/// Zero is the default, so an unset command status reads UnKnown, distinct from Idle.
		/// </summary>
		UnKnown = 0,
		/// <summary>
		/// The command is in the idle state, awaiting execution.
		/// </summary>
		Idle = 1,

		/// <summary>
		/// The command is currently being processed.
		/// </summary>
		Processing = 2,

		/// <summary>
		/// The command has been successfully processed.
		/// </summary>
		Processed = 3,

		/// <summary>
		/// An error occurred during command execution.
		/// </summary>
		Error = 4
	}
}
