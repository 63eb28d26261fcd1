/*
 * Asset that sets up the player's car entity. It adds car, player, alive, transform and
 * traffic-obstacle components. On initialization it marks the obstacle as Player so traffic can
 * tell the player's car apart from other obstacles.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.General;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Hybrid
{
    [CreateAssetMenu(menuName = "Rentanix/City/Entities/PlayerCarHybridComponent")]
    public class PlayerCarHybridComponent : HybridComponentBase, IRuntimeEntityComponentSetProvider, IRuntimeInitEntity
    {
        ComponentType[] IRuntimeEntityComponentSetProvider.GetComponentSet()
        {
            return new ComponentType[]
        {
            ComponentType.ReadOnly<AliveTag>(),
            ComponentType.ReadOnly<CarTag>(),
            ComponentType.ReadOnly<PlayerTag>(),
            ComponentType.ReadOnly<LocalTransform>(),
            ComponentType.ReadOnly<LocalToWorld>(),
            ComponentType.ReadOnly<TrafficObstacleTag>(),
        };
        }

        void IRuntimeInitEntity.Initialize(EntityManager entityManager, GameObject root, Entity entity)
        {
            // Only the obstacle type is written here. The transform components keep whatever
            // values the entity is created with.
            entityManager.SetComponentData(entity, new TrafficObstacleTag()
            {
                ObstacleType = TrafficObstacleType.Player,
            });
        }
    }
}
