using Unity.Entities;

namespace Rentanix.DotsCity.Core.Destroy
{
    /// <summary>The world time at which LifeTimeEntitySystem destroys the entity.</summary>
    public struct LifeTimeComponent : IComponentData
    {
        public float DestroyTimeStamp;
    }
}
