using Unity.Entities;

namespace Rentanix.DotsCity.Events
{
    /// <summary>
    /// On a trigger node: whether an agent entering it goes back to its pool.
    /// </summary>
    public struct TriggerNodeComponent : IComponentData
    {
        public bool DestroyEntity;
    }
}
