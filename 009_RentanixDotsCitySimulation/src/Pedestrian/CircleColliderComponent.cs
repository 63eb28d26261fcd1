using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The pedestrian's body as a circle on the ground of this radius in metres.
    /// </summary>
    public struct CircleColliderComponent : IComponentData
    {
        public float Radius;
    }
}
