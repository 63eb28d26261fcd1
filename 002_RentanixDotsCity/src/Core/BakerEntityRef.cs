using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Points a baked GameObject's entity at the additional entity that stands for it.
    /// </summary>
    public struct BakerEntityRef : IComponentData
    {
        public Entity LinkedEntity;
    }
}
