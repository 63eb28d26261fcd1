using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// A public route: how many vehicles of which model drive it, the squared distance kept between them, and whether they may spawn in view of the camera.
    /// </summary>
    public struct TrafficPublicRouteSettings : IComponentData
    {
        public int MaxVehicleCount;
        public float PreferredIntervalDistanceSQ;
        public TrafficPublicType TrafficPublicType;
        public int VehicleModel;
        public bool IgnoreCamera;
    }
}
