/*
 * Each frame, on the main thread and last in the node-processing group, the job gives every
 * free-driving car a next path if it has none, so the turn side is known while the car is still on
 * its current path. When the switch request is on, the car moves onto that next path in one step.
 * The path record, speed limit and node chain shift forward, the light tag and reached-node
 * handling follow, and a fresh next path is drawn at once. Random picks depend on elapsed time and
 * entity index.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Free-driving cars (TrafficDefaultTag) choose their next path at random among the paths leaving the lane node
    /// ending their path, and the side it turns them to (TrafficTargetDirectionComponent); a car
    /// that reached the end (TrafficSwitchTargetNodeRequestTag) takes it, the node it leaves becoming
    /// its PreviousNode (TrafficAtLightNodeTag on while the node it reached has a light). At a dead
    /// end the destination config decides (TrafficNoTargetUtils).
    /// </summary>
    [UpdateInGroup(typeof(TrafficProcessNodeGroup), OrderLast = true)]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficSwitchTargetNodeSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<PathGraphSystem.Singleton>();
            state.RequireForUpdate<TrafficNodeResolverSystem.RuntimePathDataRef>();
            state.RequireForUpdate<TrafficDestinationConfigReference>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new SwitchTargetNodeJob
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                DestinationConfig = SystemAPI.GetSingleton<TrafficDestinationConfigReference>(),
                UserSpawnedLookup = SystemAPI.GetComponentLookup<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag>(true),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                Resolver = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                Seed = (uint)(SystemAPI.Time.ElapsedTime * 1000) + 1,
                NodeSettingsLookup = SystemAPI.GetComponentLookup<TrafficNodeSettingsComponent>(true),
                NodeLookup = SystemAPI.GetComponentLookup<TrafficNodeComponent>(true),
                AtLightNodeLookup = SystemAPI.GetComponentLookup<TrafficAtLightNodeTag>(),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<TrafficNodeCapacityComponent>(true),
                AreaNodeLookup = SystemAPI.GetComponentLookup<TrafficArea.TrafficAreaNode>(true),
                ParkingConfig = SystemAPI.TryGetSingleton<TrafficParkingConfigReference>(out var parkingConfig) ? parkingConfig : default,
            }.Run();
        }

        [WithAll(typeof(TrafficTag), typeof(TrafficDefaultTag))]
        [WithNone(typeof(TrafficNoTargetTag), typeof(PooledEventTag))]
        [WithPresent(typeof(TrafficSwitchTargetNodeRequestTag), typeof(TrafficIdleTag), typeof(TrafficEnteredTriggerNodeTag), typeof(TrafficEnteringTriggerNodeTag))]
        [BurstCompile]
        private partial struct SwitchTargetNodeJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;
            [ReadOnly] public TrafficDestinationConfigReference DestinationConfig;
            [ReadOnly] public ComponentLookup<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag> UserSpawnedLookup;
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            [ReadOnly] public TrafficNodeResolverSystem.RuntimePathDataRef Resolver;
            public uint Seed;
            [ReadOnly] public ComponentLookup<TrafficNodeSettingsComponent> NodeSettingsLookup;
            [ReadOnly] public ComponentLookup<TrafficNodeComponent> NodeLookup;
            public ComponentLookup<TrafficAtLightNodeTag> AtLightNodeLookup;
            [ReadOnly] public ComponentLookup<TrafficNodeCapacityComponent> NodeCapacityLookup;
            [ReadOnly] public ComponentLookup<TrafficArea.TrafficAreaNode> AreaNodeLookup;
            public TrafficParkingConfigReference ParkingConfig;

            private void Execute(
                Entity entity,
                ref TrafficPathComponent path,
                ref TrafficDestinationComponent destination,
                ref TrafficStateComponent trafficState,
                ref SpeedComponent speed,
                ref TrafficTargetDirectionComponent targetDirection,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> switchRequestRW,
                EnabledRefRW<TrafficIdleTag> idleTagRW,
                EnabledRefRW<TrafficEnteredTriggerNodeTag> enteredRW,
                EnabledRefRW<TrafficEnteringTriggerNodeTag> enteringRW)
            {
                // NextGlobalPathIndex -1 means nothing has been chosen yet; a car whose pick
                // failed is tried again every frame with a new seed.
                if (destination.NextGlobalPathIndex < 0)
                {
                    ChooseNextPath(entity, path.CurrentGlobalPathIndex, ref destination, ref targetDirection);
                }

                if (!switchRequestRW.ValueRO)
                {
                    return;
                }

                // A value still at -1 here means a dead end or a pick with a negative path index;
                // the car gets its no-target handling and the method returns before the request is
                // cleared.
                if (destination.NextGlobalPathIndex < 0)
                {
                    TrafficNoTargetUtils.AddNoTarget(ref CommandBuffer, entity, ref trafficState, ref idleTagRW, in DestinationConfig, in UserSpawnedLookup);
                    return;
                }

                var next = destination.NextGlobalPathIndex;
                // The car aims for waypoint 1 of the new path, the one after its first.
                var node = Graph.GetPathNodeData(next, 1);
                path.CurrentGlobalPathIndex = next;
                path.LocalPathNodeIndex = 1;
                // The old target becomes the previous destination before it is overwritten.
                path.PreviousDestination = path.DestinationWayPoint;
                path.DestinationWayPoint = node.Position;
                path.PathDirection = node.ForwardNodeDirectionType;
                speed.LaneLimit = node.SpeedLimit;
                // Order matters: PreviousNode takes the node being left before CurrentNode becomes
                // the node just reached, which is the old DestinationNode.
                destination.PreviousNode = destination.CurrentNode;
                destination.CurrentNode = destination.DestinationNode;

                // Guarded because the lookup can set the enabled bit only on a car that has the
                // tag; the bit follows whether the reached node has a light entity.
                if (AtLightNodeLookup.HasComponent(entity))
                {
                    AtLightNodeLookup.SetComponentEnabled(entity, NodeLookup.TryGetComponent(destination.CurrentNode, out var reached) && reached.LightEntity != Entity.Null);
                }

                // Runs while CurrentNode is already the reached node but DestinationNode and
                // NextGlobalPathIndex still hold their old values, before they shift below.
                TrafficTargetUtils.ProcessAchievedTarget(ref CommandBuffer, entity, ref destination, ref trafficState, ref enteredRW, ref enteringRW, ref switchRequestRW, ref idleTagRW, in NodeSettingsLookup, in NodeCapacityLookup, in AreaNodeLookup, in ParkingConfig);
                // The pre-chosen next node becomes the destination and the next slot is cleared,
                // then refilled from the new path right away.
                destination.DestinationNode = destination.NextDestinationNode;
                destination.Destination = Graph.GetEndPosition(next);
                destination.NextGlobalPathIndex = -1;
                destination.NextDestinationNode = Entity.Null;
                switchRequestRW.ValueRW = false;
                ChooseNextPath(entity, next, ref destination, ref targetDirection);
            }

            /// <summary>
            /// The turn is the side the next path's last piece points to from the current path's
            /// last piece: -1 left, 1 right, 0 within 30 degrees of straight on.
            /// </summary>
            private void ChooseNextPath(Entity entity, int currentPath, ref TrafficDestinationComponent destination, ref TrafficTargetDirectionComponent targetDirection)
            {
                var connected = Graph.GetConnectedPaths(currentPath);
                targetDirection.Direction = 0;

                if (connected.Length == 0)
                {
                    return;
                }

                // 7919 spreads the seeds of cars within one frame: seed 5001 and entity index 2
                // give 5001 + 15838 = 20839.
                var random = new Unity.Mathematics.Random(Seed + (uint)entity.Index * 7919u);
                var next = connected[random.NextInt(0, connected.Length)];

                // A pick with a negative path index is dropped: the next path stays -1 and the
                // turn stays 0.
                if (Graph.GetPathData(next).PathIndex >= 0)
                {
                    destination.NextGlobalPathIndex = next;
                    destination.NextDestinationNode = Resolver.TryToGetConnectedNode(next);
                    // Both vectors are unit length, so the y of their cross product is the sine of
                    // the turn angle, and 0.5 is sin 30 degrees. A last piece of (0,0,1) and a
                    // next piece of (1,0,0) give y = 1, a right turn.
                    var turn = math.cross(LastPiece(currentPath), LastPiece(next)).y;
                    targetDirection.Direction = turn > 0.5f ? 1 : turn < -0.5f ? -1 : 0;
                }
            }

            private float3 LastPiece(int path)
            {
                var nodes = Graph.GetRouteNodes(path);
                // Needs at least two route nodes on the path.
                return math.normalizesafe(nodes[nodes.Length - 1].Position - nodes[nodes.Length - 2].Position);
            }
        }
    }
}
