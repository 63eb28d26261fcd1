using UnityEngine;

namespace Rentanix.DotsCity.Simulation.TrafficPublic.Authoring
{
    /// <summary>
    /// A public-transport line (TrafficPublicRouteBaker): MaxVehicleCount vehicles of VehicleModel
    /// drive its route round and round, at least PreferredIntervalDistance metres apart.
    /// </summary>
    public class TrafficPublicRoute : TrafficRoute
    {
        public int MaxVehicleCount = 1;
        public float PreferredIntervalDistance = 50f;
        public TrafficPublicType TrafficPublicType;
        public int VehicleModel;

        [Tooltip("Vehicles may spawn in view of the camera")]
        public bool IgnoreCamera = true;
    }
}
