using UnityEngine;

namespace RealShipIcons
{
    // One rendered vessel portrait.
    internal sealed class SnapshotResult
    {
        /// <summary>
        /// The backfill hands the whole result to IconCache.Store. Pixels go together with Width
        /// and Height.
        /// </summary>
        public Color32[] Pixels;
        public int Width;
        public int Height;
        // Orientation data recorded with the image.
        public bool HasNose;
        public Vector3 NoseLocal;
        public Vector3 NoseDir;
        public float NoseAngle;
        public Vector3 CenterWorld;
        public Quaternion Rot;
        public float HalfZ;
        public float Extent; // vehicle size, for size-aware icon scaling
        // World-space half-size of the frame's longer side, and the plume compensation that
        // VesselCapturer works out from it (1: none).
        public float Crop;
        public float Comp = 1f;
    }
}
