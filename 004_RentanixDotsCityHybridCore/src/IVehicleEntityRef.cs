using Unity.Entities;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A vehicle GameObject that is bound to its entity when it is taken as the entity's hull.
    /// </summary>
    public interface IVehicleEntityRef : IHybridEntityRef
    {
        void Initialize(Entity entity);
    }
}
