using UnityEngine;

namespace RealShipIcons
{
    /// <summary>Ship orientation strategy.</summary>
    internal enum IconOrientation
    {
        RealDirection,
        Fixed
    }

    internal enum NoseMode { Auto, Up, Right }

    internal struct ViewOverride
    {
        public float Yaw;
        public float Pitch;
        public float Roll;
        /// <summary>
        /// Read back from views.cfg clamped to 0..2.
        /// </summary>
        public int Layout;
        public bool Flip;
    }
}
