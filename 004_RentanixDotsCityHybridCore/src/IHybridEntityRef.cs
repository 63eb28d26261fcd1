using Unity.Entities;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A GameObject that stands for an entity.
    /// </summary>
    public interface IHybridEntityRef
    {
        Entity RelatedEntity { get; }
    }
}
