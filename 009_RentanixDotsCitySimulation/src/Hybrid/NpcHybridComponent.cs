/*
 * Asset that sets up a plain NPC entity. It adds the NPC, alive and NPC-type components and marks
 * the type as Npc during initialization.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Npc;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Hybrid
{
    [CreateAssetMenu(menuName = "Rentanix/City/Entities/NpcHybridComponent")]
    public class NpcHybridComponent : HybridComponentBase, IRuntimeEntityComponentSetProvider, IRuntimeInitEntity
    {
        ComponentType[] IRuntimeEntityComponentSetProvider.GetComponentSet()
        {
            return new ComponentType[]
        {
            ComponentType.ReadOnly<NpcTag>(),
            ComponentType.ReadOnly<AliveTag>(),
            ComponentType.ReadOnly<NpcTypeComponent>(),
        };
        }

        void IRuntimeInitEntity.Initialize(EntityManager entityManager, GameObject root, Entity entity)
        {
            // NpcTypeComponent is the only listed component given data here. It must already be on
            // the entity, which GetComponentSet ensures.
            entityManager.SetComponentData(entity, new NpcTypeComponent()
            {                
                Type = NpcType.Npc,
            });
        }
    }
}
