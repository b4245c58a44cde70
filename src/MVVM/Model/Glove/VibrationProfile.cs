/*
 * Stores one strength per finger, starting at zero for all five. The strengths are exported either
 * as boxed values in Finger declaration order or as a concatenated string whose finger order
 * depends on the glove role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spine.Common.Enums;

namespace Spine.MVVM.Model.Glove
{
    // It holds the vibration strength for each finger.
    public class VibrationProfile
    {
        // Holds the vibration strength for each of the 5 fingers.
        private Dictionary<Finger, int> FingerStrengths { get; set; } = new Dictionary<Finger, int>
        {
            { Finger.Thumb, 0 }, { Finger.Index, 0 }, { Finger.Middle, 0 }, { Finger.Ring, 0 }, { Finger.Pinky, 0 }
        };

        // Sets the strength for a specific finger.
        public void SetStrength(Finger finger, int strength)
        {
            // The indexer adds or overwrites the entry, and the strength is not range-checked.
            FingerStrengths[finger] = strength;
        }

        public int GetStrength(Finger finger)
        {
            return FingerStrengths.TryGetValue(finger, out var strength) ? strength : 0;
        }

        public object[] ToObjectArray()
        {
            return Enum.GetValues(typeof(Finger)).Cast<Finger>().Select(f => (object)GetStrength(f)).ToArray();
        }

        /// <summary>
        /// Fingers are written thumb to pinky, reversed to pinky-to-thumb for LeftHand, with no
        /// separator. Strengths 0,2,0,0,5 give "02005" for other roles and "50020" for LeftHand. A
        /// strength of 10 or more adds extra characters and shifts the later fingers' positions.
        /// </summary>
        public string ToString(GloveDeviceRole role)
        {
            IEnumerable<Finger> ordered = Enum.GetValues(typeof(Finger)).Cast<Finger>();

            if (role == GloveDeviceRole.LeftHand)
            {
                ordered = ordered.Reverse();
            }

            return string.Concat(ordered.Select(f => GetStrength(f)));
        }
    }
}
