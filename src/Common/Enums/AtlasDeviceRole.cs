using System;

namespace Spine.Common.Enums
{
	/// <summary>
	/// Enum representing the role of an AtlasDevice.
	/// </summary>
	public enum AtlasDeviceRole
	{
		/// <summary>
		/// Zero is the default, so an unassigned device reads as Unknown.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// The device is set to the left hand.
		/// </summary>
		LeftHand = 1,

		/// <summary>
		/// The device is set to the right hand.
		/// </summary>
		RightHand = 2
	}
}
