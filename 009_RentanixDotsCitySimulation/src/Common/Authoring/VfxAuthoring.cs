/*
 * Bakes the GameObject into an entity with dynamic transform usage and adds the pool components
 * for the main entity world.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Common.Authoring
{
    public class VfxAuthoring : MonoBehaviour
    {
        [SerializeField] private ParticleSystem particleEffect;
        [SerializeField] private ParticleSystemRenderer particleSystemRenderer;

        private class VfxAuthoringBaker : Baker<VfxAuthoring>
        {
            public override void Bake(VfxAuthoring authoring)
            {
                // Dynamic usage lets the entity's transform move at runtime.
                Entity entity = GetEntity(TransformUsageFlags.Dynamic);
                this.AddPoolComponents(entity, EntityWorldType.Main);
            }
        }
    }
}
