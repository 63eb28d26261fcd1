/*
 * Each update, fills in the missing obstacle entity for traffic raycast results that hit something
 * but have no entity yet: the stored collider instance ID is turned back into a Unity collider,
 * and the configured collider mode decides where to look for the hybrid entity reference. The
 * RaycastConfigReference singleton must exist, and the system runs only when created explicitly.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(BeginSimulationGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoCreation, DisableAutoTypeRegistration]
    public partial struct TrafficMonoRaycastTargetSetterSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            var config = SystemAPI.GetSingleton<RaycastConfigReference>();

            foreach (var (traffic, entity) in SystemAPI.Query<RefRW<TrafficRaycastObstacleComponent>>().WithEntityAccess())
            {
                // Entries that already have an entity are skipped, so each hit is resolved once;
                // if nothing is found, the entity stays null and the lookup repeats next frame.
                if (traffic.ValueRO.HasObstacle && traffic.ValueRO.ObstacleEntity == Entity.Null)
                {
                       var col = UnityEngine.Resources.EntityIdToObject(traffic.ValueRW.ColliderInstanceID) as UnityEngine.Collider;

                       // Unity's overloaded null check also catches destroyed colliders and IDs
                       // that no longer map to a collider.
                       if (col == null)
                           continue;

                       switch (config.Config.Value.CheckColliderType)
                       {
                           case TrafficRaycastConfigAuthoring.ParentColliderType.Parent:
                               {
                                    // Parent mode expects the reference on the hit collider's own
                                    // GameObject.
                                    if (col.TryGetComponent<IHybridEntityRef>(out var entityRef))
                                    {
                                        traffic.ValueRW.ObstacleEntity = entityRef.RelatedEntity;
                                    }

                                    break;
                               }
                           case TrafficRaycastConfigAuthoring.ParentColliderType.Child:
                               {
                                    // Child mode first follows a ColliderLink to its owner's
                                    // reference, and uses a reference on the collider itself only
                                    // when no link exists.
                                    if (col.TryGetComponent<ColliderLink>(out var colliderLink))
                                    {
                                        var entityRef = colliderLink.HybridEntityRef;

                                        // A link with no reference assigned leaves the obstacle
                                        // unresolved.
                                        if (entityRef != null)
                                            traffic.ValueRW.ObstacleEntity = entityRef.RelatedEntity;
                                    }
                                    else
                                    {
                                        if (col.TryGetComponent<IHybridEntityRef>(out var entityRef))
                                        {
                                            traffic.ValueRW.ObstacleEntity = entityRef.RelatedEntity;
                                        }
                                    }
                                    break;
                               }
                       }
                }
            }
        }
    }
}
