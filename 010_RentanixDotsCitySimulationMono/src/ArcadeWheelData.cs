using System;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Mono
{
    /// <summary>
    /// One wheel of an arcade car: where its spring starts on the car, and its latest ground hit.
    /// </summary>
    [Serializable]
    public class ArcadeWheelData
    {
        public Vector3 SpringOriginLocalPos;
        /// <summary>Optional visual, placed at the end of the spring each frame.</summary>
        public Transform Wheel;

        public RaycastHit Hit { get; set; }
        public float SpringLength { get; set; }
    }
}
