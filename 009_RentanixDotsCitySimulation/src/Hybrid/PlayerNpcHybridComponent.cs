/*
 * Asset that sets up a player-controlled NPC entity. It combines the NPC components with player,
 * transform and traffic-obstacle components. Initialization writes two pieces of data: the NPC
 * type and the obstacle type, both set to Player.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.General;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Hybrid
{
    [CreateAssetMenu(menuName = "Rentanix/City/Entities/PlayerNpcHybrid")]
    public class PlayerNpcHybridComponent : HybridComponentBase, IRuntimeEntityComponentSetProvider, IRuntimeInitEntity
    {
        ComponentType[] IRuntimeEntityComponentSetProvider.GetComponentSet()
        {
            return new ComponentType[]
        {
            ComponentType.ReadOnly<NpcTag>(),
            ComponentType.ReadOnly<AliveTag>(),
            ComponentType.ReadOnly<NpcTypeComponent>(),
            ComponentType.ReadOnly<PlayerTag>(),
            ComponentType.ReadOnly<LocalTransform>(),
            ComponentType.ReadOnly<LocalToWorld>(),
            ComponentType.ReadOnly<TrafficObstacleTag>(),
        };
        }

        void IRuntimeInitEntity.Initialize(EntityManager entityManager, GameObject root, Entity entity)
        {
            // Both SetComponentData calls depend on their components being in the set listed
            // above, or the entity manager rejects them.
            entityManager.SetComponentData(entity, new NpcTypeComponent()
            {
                Type = NpcType.Player,
            });

            entityManager.SetComponentData(entity, new TrafficObstacleTag()
            {
                ObstacleType = TrafficObstacleType.Player,
            });
        }
    }
}
