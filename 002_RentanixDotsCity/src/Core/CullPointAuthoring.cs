using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The point culling and streaming measure distances from: it starts where it is placed and
    /// then follows the player (PlayerTrackerTag).
    /// </summary>
    public class CullPointAuthoring : MonoBehaviour
    {
        private class CullPointAuthoringBaker : Baker<CullPointAuthoring>
        {
            public override void Bake(CullPointAuthoring authoring)
            {
                var entity = GetEntity(TransformUsageFlags.Dynamic);
                AddComponent<CullPointTag>(entity);
                AddComponent<PlayerTrackerTag>(entity);
            }
        }
    }
}
