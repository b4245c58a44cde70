using System;
using System.Numerics;

namespace Spine.Service.HandVisualization
{
    /// <summary>
    /// 글러브 센서 좌표계 분류 및 변환 규약.
    /// </summary>
    public static class HandCoordinateConvention
    {
        /// <summary>
        /// 단일 quaternion 을 지정한 좌표계로 변환한다.
        /// LeftHanded 로의 변환은 (-x, y, -z, w) 부호 반전.
        /// </summary>
        public static Quaternion Convert(Quaternion q, HandCoordinateSystem to)
        {
            // Negating x and z leaves y and w, so the result is still a unit quaternion when the
            // input is one.
            if (to == HandCoordinateSystem.LeftHanded)
            {
                return new Quaternion(-q.X, q.Y, -q.Z, q.W);
            }

            return q;
        }

        /// <summary>
        /// wxyz 플랫 배열 (length 4N) 을 일괄 변환.
        /// QuatComponentOrder.Xyzw 이면 Convert 후 출력 순서 재배치.
        /// </summary>
        public static float[] ConvertFlat(
            float[] wxyzFlat,
            HandCoordinateSystem to,
            QuatComponentOrder order = QuatComponentOrder.Wxyz)
        {
            // The input array itself is returned, not a copy. Callers must not change it expecting
            // the source to stay intact.
            if (to == HandCoordinateSystem.RightHanded && order == QuatComponentOrder.Wxyz)
            {
                return wxyzFlat;
            }

            if (wxyzFlat == null || wxyzFlat.Length < 4)
            {
                return wxyzFlat ?? Array.Empty<float>();
            }

            // Any trailing floats past a multiple of 4 stay 0 in the output. For example, 10
            // floats give 2 quaternions, and the last 2 output slots are 0.
            int n = wxyzFlat.Length / 4;
            var output = new float[wxyzFlat.Length];

            bool wantXyzw = (order == QuatComponentOrder.Xyzw);

            for (int i = 0; i < n; i++)
            {
                int src = i * 4;

                // The input is read as w, x, y, z. Only the output order depends on the order
                // parameter.
                var q = new Quaternion(
                    x: wxyzFlat[src + 1],
                    y: wxyzFlat[src + 2],
                    z: wxyzFlat[src + 3],
                    w: wxyzFlat[src + 0]);

                var qConv = Convert(q, to);

                if (wantXyzw)
                {
                    output[src + 0] = qConv.X;
                    output[src + 1] = qConv.Y;
                    output[src + 2] = qConv.Z;
                    output[src + 3] = qConv.W;
                }
                else
                {
                    output[src + 0] = qConv.W;
                    output[src + 1] = qConv.X;
                    output[src + 2] = qConv.Y;
                    output[src + 3] = qConv.Z;
                }
            }

            return output;
        }

        /// <summary>
        /// (w, x, y, z) 순서로 저장된 네이티브 센서 배열을 Quaternion[] 으로 변환하고
        /// 요청 좌표계로 뒤집는다.
        /// </summary>
        public static Quaternion[] FromNativeFlat(float[] wxyzFlat, HandCoordinateSystem to)
        {
            if (wxyzFlat == null || wxyzFlat.Length < 4)
            {
                return Array.Empty<Quaternion>();
            }

            int n = wxyzFlat.Length / 4;
            var result = new Quaternion[n];

            for (int i = 0; i < n; i++)
            {
                int src = i * 4;

                // Normalised here but not in ConvertFlat, so the two paths can differ for input
                // that is not unit length.
                var q = Quaternion.Normalize(new Quaternion(
                    x: wxyzFlat[src + 1],
                    y: wxyzFlat[src + 2],
                    z: wxyzFlat[src + 3],
                    w: wxyzFlat[src + 0]));

                result[i] = Convert(q, to);
            }

            return result;
        }
    }
}
