using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The box cast ahead of hybrid mono-physics cars, through PhysX (their hulls have no DOTS colliders): for each car that
    /// casts this step (TrafficRaycastTag), the box of the raycast config swept level toward its waypoint, as far as its speed
    /// allows. The nearest collider hit is kept with its distance (HasObstacle within the obstacle distance); a hit on another
    /// collider clears the obstacle entity, which TrafficMonoRaycastTargetSetterSystem then finds from the collider.
    /// </summary>
    [UpdateInGroup(typeof(RaycastGroup))]
    [DisableAutoCreation]
    public partial struct TrafficMonoRaycastObstacleSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<RaycastConfigReference>();
            state.RequireForUpdate<TrafficObstacleConfigReference>();
        }

        public void OnUpdate(ref SystemState state)
        {
            ref var config = ref SystemAPI.GetSingleton<RaycastConfigReference>().Config.Value;
            var maxDistance = SystemAPI.GetSingleton<TrafficObstacleConfigReference>().Config.Value.MaxDistanceToObstacle;

            foreach (var (obstacle, raycastTag, path, settings, speed, bounds, transform) in SystemAPI.Query<RefRW<TrafficRaycastObstacleComponent>, EnabledRefRW<TrafficRaycastTag>,
                RefRO<TrafficPathComponent>, RefRO<TrafficSettingsComponent>, RefRO<SpeedComponent>, RefRO<BoundsComponent>, RefRO<LocalToWorld>>().WithAll<TrafficTag, HasDriverTag>())
            {
                raycastTag.ValueRW = false;
                var dir = math.normalizesafe((path.ValueRO.DestinationWayPoint - transform.ValueRO.Position) * new float3(1, 0, 1));
                var length = math.lerp(config.MinRayLength, config.MaxRayLength, speed.ValueRO.Value / settings.ValueRO.MaxSpeed);
                var from = transform.ValueRO.Position + new float3(0, config.RayYaxisOffset, 0) + dir * (bounds.ValueRO.Center.z + bounds.ValueRO.Extents.z + config.CastOffset);

                if (UnityEngine.Physics.BoxCast(from, new float3(config.SideOffset, config.BoxCastHeight, 0.01f), dir, out var hit, transform.ValueRO.Rotation, length,
                    unchecked((int)config.RaycastFilter), UnityEngine.QueryTriggerInteraction.Ignore))
                {
                    if (hit.colliderInstanceID != obstacle.ValueRO.ColliderInstanceID)
                    {
                        obstacle.ValueRW.ObstacleEntity = Entity.Null;
                        obstacle.ValueRW.ColliderInstanceID = hit.colliderInstanceID;
                    }

                    obstacle.ValueRW.HasObstacle = hit.distance <= maxDistance;
                    obstacle.ValueRW.Distance = hit.distance;
                }
                else
                {
                    obstacle.ValueRW.HasObstacle = false;
                    obstacle.ValueRW.ObstacleEntity = Entity.Null;
                    obstacle.ValueRW.ColliderInstanceID = 0;
                }
            }
        }
    }
}
