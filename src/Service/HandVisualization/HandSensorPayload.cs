/*
 * Strips one sensor slot out of a raw glove payload whose slots each hold four floats in w, x, y,
 * z order. It returns either the remaining floats unchanged or one normalized Quaternion per
 * remaining slot. Both public methods call EnsureSize first, then walk the same slot loop. That
 * loop advances the raw offset past the skipped slot without writing output, so every slot after
 * it moves down one position in the result.
 */
using System;
using System.Numerics;

namespace Spine.Service.HandVisualization
{
    public static class HandSensorPayload
    {
        /// <summary>
        /// 원본 72 floats(18×4) 에서 index 14 제외 → 68 floats 반환.
        /// </summary>
        public static float[] FilterToFloats(float[] raw)
        {
            EnsureSize(raw);

            var filtered = new float[HandConstants.FilteredSensorFloatCount];
            int rawOffset = 0;
            int filteredOffset = 0;

            // Only RawSensorSlotCount slots are read, so any floats past them in a longer array
            // are ignored.
            for (int i = 0; i < HandConstants.RawSensorSlotCount; i++)
            {
                if (i == HandConstants.SkippedRawSlotIndex)
                {
                    rawOffset += HandConstants.QuaternionFloatCount;
                    continue;
                }

                for (int k = 0; k < HandConstants.QuaternionFloatCount; k++)
                {
                    // Values are copied as they are, keeping the w, x, y, z order, with no
                    // normalization.
                    filtered[filteredOffset++] = raw[rawOffset++];
                }
            }

            return filtered;
        }

        /// <summary>
        /// 원본 72 floats 에서 index 14 제외 → 정규화된 17개 Quaternion 배열 반환.
        /// </summary>
        public static Quaternion[] FilterToQuaternions(float[] raw)
        {
            EnsureSize(raw);

            var result = new Quaternion[HandConstants.SensorBoneCount];
            int rawOffset = 0;
            int outOffset = 0;

            for (int i = 0; i < HandConstants.RawSensorSlotCount; i++)
            {
                if (i == HandConstants.SkippedRawSlotIndex)
                {
                    rawOffset += HandConstants.QuaternionFloatCount;
                    continue;
                }

                // Each slot is w, x, y, z.
                float w = raw[rawOffset + 0];
                float x = raw[rawOffset + 1];
                float y = raw[rawOffset + 2];
                float z = raw[rawOffset + 3];
                rawOffset += HandConstants.QuaternionFloatCount;

                // Quaternion's constructor takes x, y, z, w, so w, which is read first from the
                // slot, is passed last. Normalizing then scales the result to unit length.
                result[outOffset++] = Quaternion.Normalize(new Quaternion(x, y, z, w));
            }

            return result;
        }

        private static void EnsureSize(float[] raw)
        {
            if (raw == null)
            {
                throw new ArgumentNullException(nameof(raw));
            }

            // A longer array passes this check; only null or too-short input throws, and it does
            // so before any output is allocated.
            if (raw.Length < HandConstants.RawSensorFloatCount)
            {
                throw new ArgumentException(
                    $"raw payload too short: expected at least {HandConstants.RawSensorFloatCount} floats, got {raw.Length}",
                    nameof(raw));
            }
        }
    }
}
