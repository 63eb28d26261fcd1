using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The round footprint an NPC takes on the ground.
    /// </summary>
    public struct CircleColliderComponent : IComponentData
    {
        public float Radius;
    }
}
