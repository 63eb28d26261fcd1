using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Drives the cars each fixed step: the speed follows the input (throttle accelerates up to
    /// MaxSpeed, a negative throttle or the handbrake brakes to a standstill), and the car moves
    /// that far along the route nodes of its path, facing its way. At the path end it stops and
    /// asks for the next path with TrafficSwitchTargetNodeRequestTag. On a backward path
    /// (PathForwardType.Backward) a negative throttle drives the car backward (a negative speed, up
    /// to its current limit), facing against its way; a car driving to a custom destination stops
    /// at that point. A rail vehicle (TrafficCustomLocomotion,
    /// with the rail config) moves along its rail line instead (TramRailMovementUtils), taking each waypoint
    /// as its step reaches or passes it.
    /// </summary>
    [UpdateInGroup(typeof(TrafficFixedUpdateGroup))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficProcessMovementDataSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<PathGraphSystem.Singleton>();
        }

        public void OnUpdate(ref SystemState state)
        {
            // The cars whose hull's physics drives them: TrafficHybridMonoSyncSystem gives them their hull's velocity.
            var hullDriven = new NativeHashSet<Entity>(16, Allocator.Temp);

            foreach (var (adapter, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<CarEntityAdapter>>().WithEntityAccess())
            {
                if (adapter.Value.CurrentPhysicsState == PhysicsHybridEntityAdapter.PhysicsState.FullEnabled)
                {
                    hullDriven.Add(entity);
                }
            }

            new MovementJob
            {
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                DeltaTime = SystemAPI.Time.DeltaTime,
                RailLookup = SystemAPI.GetComponentLookup<TrafficCustomLocomotion>(true),
                CustomMovementLookup = SystemAPI.GetComponentLookup<TrafficCustomMovementTag>(true),
                CustomDestinationLookup = SystemAPI.GetComponentLookup<TrafficCustomDestinationComponent>(true),
                VelocityLookup = SystemAPI.GetComponentLookup<VelocityComponent>(true),
                HullDriven = hullDriven,
                HasRailConfig = SystemAPI.TryGetSingleton<TrafficRailConfigReference>(out var railConfig),
                RailConfig = railConfig,
            }.Run();

            hullDriven.Dispose();
        }

        /// <summary>Metres between the front and rear axles of a car.</summary>
        private const float SteeringWheelBase = 2.5f;

        [WithAll(typeof(TrafficTag), typeof(HasDriverTag), typeof(AliveTag))]
        [WithPresent(typeof(TrafficSwitchTargetNodeRequestTag))]
        [WithNone(typeof(PooledEventTag))]
        [BurstCompile]
        private partial struct MovementJob : IJobEntity
        {
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            public float DeltaTime;
            [ReadOnly] public ComponentLookup<TrafficCustomLocomotion> RailLookup;
            [ReadOnly] public ComponentLookup<TrafficCustomMovementTag> CustomMovementLookup;
            [ReadOnly] public ComponentLookup<TrafficCustomDestinationComponent> CustomDestinationLookup;
            [ReadOnly] public ComponentLookup<VelocityComponent> VelocityLookup;
            [ReadOnly] public NativeHashSet<Entity> HullDriven;
            public bool HasRailConfig;
            public TrafficRailConfigReference RailConfig;

            private void Execute(
                Entity entity,
                ref LocalTransform transform,
                ref SpeedComponent speed,
                ref TrafficPathComponent path,
                ref TrafficDestinationComponent destination,
                ref TrafficMovementComponent movement,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> switchRequestRW,
                in VehicleInputReader input,
                in TrafficSettingsComponent settings,
                in TrafficObstacleComponent obstacle)
            {
                // Speed and throttle along the way the car drives: backward on a backward path.
                var way = path.PathDirection == PathForwardType.Backward ? -1 : 1;
                var wayThrottle = input.Throttle * way;
                var brake = math.max(input.HandbrakeInput, -wayThrottle);
                var maxSpeed = way < 0 && speed.CurrentLimit > 0 ? speed.CurrentLimit : settings.MaxSpeed;
                // A car of its own movement (a train: TrainSpeedSystem, TrainMonoMovementSystem) keeps the speed its system gives it.
                speed.Value = CustomMovementLookup.HasComponent(entity) && CustomMovementLookup.IsComponentEnabled(entity) ? speed.Value
                    : way * (brake > 0
                    ? math.max(speed.Value * way - settings.BrakePower * brake * DeltaTime, 0)
                    : math.min(speed.Value * way + settings.Acceleration * wayThrottle * DeltaTime, maxSpeed));

                if (path.CurrentGlobalPathIndex >= Graph.allPaths.Length || Graph.GetPathData(path.CurrentGlobalPathIndex).PathIndex < 0)
                {
                    return;
                }

                var nodes = Graph.GetRouteNodes(path.CurrentGlobalPathIndex);
                var position = transform.Position;
                var step = switchRequestRW.ValueRO ? 0 : math.abs(speed.Value) * DeltaTime;
                var customDestination = CustomDestinationLookup.TryGetComponent(entity, out var custom) && !custom.Passed;
                var rail = HasRailConfig && RailLookup.HasComponent(entity);

                if (rail && step > 0)
                {
                    movement.CurrentCalculatedRotation = transform.Rotation;
                    TramRailMovementUtils.CalculateRailMovement(in path, in movement, in settings, in obstacle, in speed, in transform, in RailConfig, DeltaTime, false, out var velocity, out var rotation);
                    var railStep = velocity * DeltaTime;
                    var atWaypoint = math.dot(path.DestinationWayPoint - position, railStep) <= math.lengthsq(railStep);
                    var atPathEnd = atWaypoint && path.LocalPathNodeIndex + 1 >= nodes.Length;
                    position = atPathEnd ? path.DestinationWayPoint : position + railStep;
                    switchRequestRW.ValueRW = atPathEnd;

                    if (atWaypoint && !atPathEnd)
                    {
                        path.PreviousDestination = path.DestinationWayPoint;
                        path.LocalPathNodeIndex++;
                        path.DestinationWayPoint = nodes[path.LocalPathNodeIndex].Position;
                    }

                    transform.Rotation = rotation;
                    step = 0;
                }

                // A car its hull's physics drives (its velocity) may pass beside its waypoint: moving along its way, it has reached it
                // once its motion this step reaches the line across the way at the waypoint.
                var motion = HullDriven.Contains(entity) && VelocityLookup.TryGetComponent(entity, out var hullVelocity) ? hullVelocity.Value * DeltaTime : float3.zero;
                // A hull's speed has no sign: its car moves backward while its motion is against its heading.
                var movementDirection = math.sign(HullDriven.Contains(entity) ? math.dot(motion, math.rotate(transform.Rotation, math.forward())) : speed.Value);
                var wayToWaypoint = path.DestinationWayPoint - path.PreviousDestination;
                var passed = !customDestination && math.dot(motion, wayToWaypoint) > 0
                    && math.dot(position + motion - path.DestinationWayPoint, wayToWaypoint) >= 0;

                while (step > 0)
                {
                    var toWaypoint = math.distance(position, path.DestinationWayPoint);

                    if (toWaypoint > step && !passed)
                    {
                        position += (path.DestinationWayPoint - position) * (step / toWaypoint);
                        break;
                    }

                    if (!passed)
                    {
                        position = path.DestinationWayPoint;
                        step -= toWaypoint;
                    }

                    passed = false;

                    if (customDestination)
                    {
                        break;
                    }

                    if (path.LocalPathNodeIndex + 1 >= nodes.Length)
                    {
                        switchRequestRW.ValueRW = true;
                        break;
                    }

                    path.PreviousDestination = path.DestinationWayPoint;
                    path.LocalPathNodeIndex++;
                    path.DestinationWayPoint = nodes[path.LocalPathNodeIndex].Position;
                }

                // A car driving backward faces against the way it moves.
                var direction = (position - transform.Position) * way;

                if (!rail && math.lengthsq(direction) > 0)
                {
                    // The steering angle that turns the heading this much over the step's distance,
                    // for a car SteeringWheelBase long, within the car's maximum when it has one; moving backward, the other way.
                    var heading = math.rotate(transform.Rotation, math.forward());
                    var turn = math.atan2(heading.z * direction.x - heading.x * direction.z, heading.x * direction.x + heading.z * direction.z);
                    movement.SteeringAngle = math.atan(SteeringWheelBase * turn / math.length(direction)) * (movementDirection < 0 ? -1 : 1);

                    if (settings.MaxSteerAngle > 0)
                    {
                        movement.SteeringAngle = math.clamp(movement.SteeringAngle, -settings.MaxSteerAngle, settings.MaxSteerAngle);
                    }

                    movement.DesiredSteeringAngle = movement.SteeringAngle;

                    transform.Rotation = quaternion.LookRotationSafe(direction, math.up());
                }

                transform.Position = position;
                movement.CurrentMovementDirection = movementDirection;

                // The custom destination system measures the distances of a car driving to its point.
                if (customDestination)
                {
                    return;
                }

                destination.DistanceToWaypoint = math.distance(position, path.DestinationWayPoint);
                destination.DistanceToEndOfPath = destination.DistanceToWaypoint;

                for (int i = path.LocalPathNodeIndex + 1; i < nodes.Length; i++)
                {
                    destination.DistanceToEndOfPath += math.distance(nodes[i - 1].Position, nodes[i].Position);
                }
            }
        }
    }
}
