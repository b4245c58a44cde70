using Spine.Common.Enums;

namespace Spine.MVVM.Model.Atlas;

/// <summary>
/// Represents the vibration strength profile for a specific Atlas device.
/// Encapsulates the hardware byte packing sequence: Hand-aware and Thumb-to-Pinky ordered.
/// </summary>
public class VibrationProfile
{
	/// <summary>
	/// Sets the vibration strength for a specific finger.
	/// </summary>
	/// <param name="finger">The target finger.</param>
	/// <param name="strength">The strength value (e.g. 0 to 255).</param>
	public void SetStrength(Finger finger, int strength)
	{
		// No range check is applied here, so any int is stored as given, and a later call for the
		// same finger replaces the earlier value.
		FingerStrengths[finger] = strength;
	}

	/// <summary>
	/// Gets the current vibration strength tracked for a specific finger.
	/// </summary>
	/// <param name="finger">The target finger.</param>
	/// <returns>The vibration strength (int).</returns>
	public int GetStrength(Finger finger)
	{
		// Any finger missing from the map reads as 0, so a profile with nothing set packs as all
		// zeros.
		return FingerStrengths.TryGetValue(finger, out var strength) ? strength : 0;
	}
	
	// Internal state mapping: Finger -> Integer Strength (e.g. 0-255)
	private Dictionary<Finger, int> FingerStrengths { get; set; } = new()
	{
		{ Finger.Thumb, 0 },
		{ Finger.Index, 0 },
		{ Finger.Middle, 0 },
		{ Finger.Ring, 0 },
		{ Finger.Pinky, 0 }
	};

	/// <summary>
	/// Converts the profile into an array of primitive objects for the Atlas Type 4 payload.
	/// Maps the internal dictionary to a Right-Hand sequence (Thumb first).
	/// </summary>
	public object[] ToObjectArray()
	{
		// The order follows the declared values of the Finger enum, not the dictionary's order,
		// and it is the same for both hands.
		return Enum.GetValues(typeof(Finger))
			.Cast<Finger>()
			.Select(f => (object)GetStrength(f))
			.ToArray();
	}

	/// <summary>
	/// Generates a hardware-ready byte string.
	/// For Left Hand, the strengths are reversed to map correctly to the hardware.
	/// </summary>
	public string ToString(AtlasDeviceRole role)
	{
		// The enum's declared order sets the base sequence; only the left hand reverses it.
		var fingers = Enum.GetValues(typeof(Finger)).Cast<Finger>();
		if (role == AtlasDeviceRole.LeftHand)
		{
			// If the enum lists Thumb through Pinky, the left hand sends Pinky first. For
			// strengths 1,2,3,4,5 the right hand gives "12345" and the left gives "54321".
			fingers = fingers.Reverse();
		}

		// Values are joined with no separator or padding, so the width of each value follows its
		// digit count. For example, 10 followed by 5 gives "105".
		return string.Concat(fingers.Select(f => GetStrength(f)));
	}
}
