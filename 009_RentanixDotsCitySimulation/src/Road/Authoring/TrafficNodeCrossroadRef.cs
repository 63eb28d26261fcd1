/*
 * Baking-time component tying a traffic node to its crossroad entity, preferring the sub-crossroad
 * whenever one is assigned.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Removed once baking finishes, so runtime systems cannot query it.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficNodeCrossroadRef : IComponentData
    {
        public Entity RelatedCrossroadEntity;
        public Entity RelatedSubCrossroadEntity;

        public Entity CurrentRelatedCrossroad => !SubCrossroad ? RelatedCrossroadEntity : RelatedSubCrossroadEntity;

        public bool SubCrossroad => RelatedSubCrossroadEntity != Entity.Null;
    }
}
