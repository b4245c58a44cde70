/*
 * Computes model-space bone transforms for a glTF skin from rest-pose scale, rotation and
 * translation plus one root base matrix per bone. FromAsset feeds an asset's arrays to the
 * constructor. Evaluate walks the bones in index order. For each bone it combines the rest
 * rotation with a caller-supplied local rotation and chains the result onto its parent's matrix,
 * or onto its own root base when it has no parent. WorldRotations runs the same chain with
 * rotations only, and the bind-pose methods call these two with all-identity inputs.
 */
using System;
using System.Numerics;

namespace Spine.Service.HandVisualization.Skinning
{
    /// <summary>
    /// Local skeleton pose for mesh skinning: each bone index matches the GLB node index / glTF joint order.
    /// </summary>
    public sealed class GltfSkeleton
    {
        /// <summary>
        /// Parent bone index per bone, where a negative value marks a root. A parent must have a
        /// lower index than its child, because Evaluate and WorldRotations read the parent's entry
        /// while filling the array in order.
        /// </summary>
        private readonly int[] _parents;
        private readonly Vector3[] _scale;
        private readonly Quaternion[] _restRot;
        private readonly Vector3[] _translation;
        /// <summary>
        /// Stands in for a parent world matrix; only entries of bones whose parent is negative are
        /// read.
        /// </summary>
        private readonly Matrix4x4[] _rootBase;
        /// <summary>
        /// Rotation part of each root base matrix, cached once so WorldRotations needn't decompose
        /// matrices on every call.
        /// </summary>
        private readonly Quaternion[] _rootBaseRot;

        public int BoneCount { get; }

        public GltfSkeleton(
            int[] parents,
            Vector3[] scale,
            Quaternion[] restRotation,
            Vector3[] translation,
            Matrix4x4[] rootBase)
        {
            _parents = parents;
            _scale = scale;
            _restRot = restRotation;
            _translation = translation;
            _rootBase = rootBase;
            // All arrays are indexed by bone, so the count comes from the parent array and the
            // other arrays must be at least this long.
            BoneCount = parents.Length;
            _rootBaseRot = new Quaternion[BoneCount];
            for (int i = 0; i < BoneCount; i++)
            {
                // A matrix that cannot be split into scale, rotation and translation contributes
                // no rotation.
                if (Matrix4x4.Decompose(rootBase[i], out _, out var q, out _))
                    _rootBaseRot[i] = Quaternion.Normalize(q);
                else
                    _rootBaseRot[i] = Quaternion.Identity;
            }
        }

        public static GltfSkeleton FromAsset(SkinnedGltfAsset a) =>
            new(a.BoneParents, a.RestScale, a.RestRotation, a.RestTranslation, a.RootBase);

        /// <summary>Model-space bone matrices (same role as glTF <c>skinned * inverseBind * world</c>).</summary>
        public Matrix4x4[] Evaluate(Quaternion[] localRotations)
        {
            if (localRotations.Length != BoneCount)
                throw new ArgumentException("localRotations length mismatch");

            var w = new Matrix4x4[BoneCount];
            for (int i = 0; i < BoneCount; i++)
            {
                // The supplied rotation is a delta on the rest rotation, so an identity delta
                // reproduces the rest pose.
                var q = Quaternion.Normalize(_restRot[i] * localRotations[i]);
                var local =
                    Matrix4x4.CreateScale(_scale[i])
                    * Matrix4x4.CreateFromQuaternion(q)
                    * Matrix4x4.CreateTranslation(_translation[i]);
                int p = _parents[i];
                // Row-vector order is scale, rotate, translate, then the parent's world matrix.
                // For a chain 0→1→2, w[2] = local2 * local1 * local0 * rootBase[0].
                w[i] = p < 0 ? local * _rootBase[i] : local * w[p];
            }

            return w;
        }

        /// <summary>Model-space bone matrices for the rest pose (parent chain includes root base).</summary>
        public Matrix4x4[] BindPoseWorld()
        {
            var identity = new Quaternion[BoneCount];
            for (int i = 0; i < BoneCount; i++) identity[i] = Quaternion.Identity;
            return Evaluate(identity);
        }

        /// <summary>Model-space bone rotations for the rest pose.</summary>
        public Quaternion[] BindPoseWorldRotations()
        {
            var identity = new Quaternion[BoneCount];
            for (int i = 0; i < BoneCount; i++) identity[i] = Quaternion.Identity;
            return WorldRotations(identity);
        }

        /// <summary>Model-space bone rotations (parent chain includes the root base rotation).</summary>
        public Quaternion[] WorldRotations(Quaternion[] localRotations)
        {
            var w = new Quaternion[BoneCount];
            for (int i = 0; i < BoneCount; i++)
            {
                var q = Quaternion.Normalize(_restRot[i] * localRotations[i]);
                int p = _parents[i];
                // Same parent chain as Evaluate, using rotations only; normalizing at each step
                // keeps float drift from growing along long chains.
                w[i] = p < 0
                    ? Quaternion.Normalize(_rootBaseRot[i] * q)
                    : Quaternion.Normalize(w[p] * q);
            }

            return w;
        }
    }
}
