using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Events;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Time;
using Rentanix.DotsCity.Simulation.Traffic;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    [BurstCompile]
    [UpdateInGroup(typeof(TrafficProcessNodeGroup), OrderLast = true)]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficFixedRouteSwitchTargetNodeSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithNone<TrafficNoTargetTag>()
                .WithAllRW<TrafficDestinationComponent, TrafficFixedRouteComponent>()
                .WithAllRW<TrafficPathComponent, TrafficTargetDirectionComponent>()
                .WithAllRW<TrafficStateComponent, SpeedComponent>()
                .WithAllRW<TrafficSwitchTargetNodeRequestTag>()
                .WithPresentRW<TrafficEnteringTriggerNodeTag, TrafficIdleTag>()
                .WithAll<TrafficFixedRouteTag, LocalTransform>()
                .Build();

            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var switchTargetNodeJob = new SwitchTargetNodeJob()
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
                TrafficNodeSettingsLookup = SystemAPI.GetComponentLookup<TrafficNodeSettingsComponent>(true),
                FixedRouteNodeLookup = SystemAPI.GetBufferLookup<FixedRouteNodeElement>(true),
                Graph = SystemAPI.GetSingleton<Road.PathGraphSystem.Singleton>(),
                RuntimePathDataRef = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                TrafficRoadConfigReference = SystemAPI.GetSingleton<Road.TrafficRoadConfigReference>(),
                TrafficChangeLaneConfigReference = SystemAPI.GetSingleton<TrafficChangeLaneConfigReference>(),
            };

            switchTargetNodeJob.Run(updateQuery);
        }

        [BurstCompile]
        [WithAll(typeof(TrafficFixedRouteTag))]
        [WithNone(typeof(TrafficNoTargetTag))]
        public partial struct SwitchTargetNodeJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;

            [ReadOnly]
            public Road.PathGraphSystem.Singleton Graph;

            [ReadOnly]
            public ComponentLookup<LocalToWorld> WorldTransformLookup;

            [ReadOnly]
            public ComponentLookup<TrafficNodeSettingsComponent> TrafficNodeSettingsLookup;

            [ReadOnly]
            public BufferLookup<FixedRouteNodeElement> FixedRouteNodeLookup;

            [ReadOnly]
            public TrafficNodeResolverSystem.RuntimePathDataRef RuntimePathDataRef;

            [ReadOnly]
            public Road.TrafficRoadConfigReference TrafficRoadConfigReference;

            [ReadOnly]
            public TrafficChangeLaneConfigReference TrafficChangeLaneConfigReference;

            private void Execute(
                Entity entity,
                ref TrafficDestinationComponent trafficDestinationComponent,
                ref TrafficFixedRouteComponent trafficFixedRouteComponent,
                ref TrafficPathComponent trafficPathComponent,
                ref TrafficTargetDirectionComponent trafficTargetDirectionComponent,
                ref TrafficStateComponent trafficStateComponent,
                ref SpeedComponent speedComponent,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> trafficSwitchTargetNodeRequestTag,
                EnabledRefRW<TrafficEnteringTriggerNodeTag> trafficEnteringTriggerNodeTag,
                EnabledRefRW<TrafficIdleTag> trafficIdleTag,
                in LocalTransform localTransform)
            {
                if (!TrafficCoreUtils.HasTargetNode(trafficDestinationComponent))
                {
                    UnityEngine.Debug.LogError($"Entity {entity} has no path target.");
                    return;
                }

                var runtimePathData = RuntimePathDataRef.Resolve(ref Graph.View);

                if (!runtimePathData.IsCreated)
                {
                    return;
                }

                if (trafficSwitchTargetNodeRequestTag.ValueRO)
                {
                    var nextDestingNodeIndex = trafficFixedRouteComponent.FixedRouteNodeIndex + 1;
                    var nextDestingNodeId = MathUtils.ClampIndex(nextDestingNodeIndex, trafficFixedRouteComponent.NodesCount);

                    var startPathNodeId = trafficFixedRouteComponent.DestinationNode.NodeIndex;

                    var targetEntity = FixedRouteNodeLookup[trafficFixedRouteComponent.FixedRoute].ElementAt(nextDestingNodeId).TrafficEntryNode;

                    var targetDestinationNodeComponent = WorldTransformLookup[targetEntity];
                    var targetNodeSettings = TrafficNodeSettingsLookup[targetEntity];

                    var targetNodeIndex = targetNodeSettings.Index;
                    var segment = new int2(startPathNodeId, targetNodeIndex);

                    var driveDirection = DriveDirection.Forward;
                    uint maxLength = TrafficRoadConfigReference.TrafficRoadConfig.PathMaxLength;

                    if (!GetNextPathSegment.Pathfind(
                            runtimePathData,
                            in Graph.View,
                            segment,
                            trafficDestinationComponent.NextSubNode,
                            maxLength,
                            trafficPathComponent.PathBlobRef,
                            new PathSegment(trafficDestinationComponent.LastSubNode, trafficDestinationComponent.LastSideNode),
                            driveDirection,
                            trafficFixedRouteComponent.ChaseSegment.isValidSegment,
                            out var newPath,
                            out var breakReason))
                    {
                        if (breakReason != BreakReason.NewPathInvalidSegments &&
                            breakReason != BreakReason.NotInitialized &&
                            breakReason != BreakReason.PathJobIsntCompleted)
                        {
                            UnityEngine.Debug.LogError($"Failed to pathfind to the new target node. Break reason {breakReason}");
#if UNITY_EDITOR
                            UnityEngine.Debug.LogException(new PathfindingException($"Break reason {breakReason}."));
#endif
                        }

                        trafficEnteringTriggerNodeTag.ValueRW = true;
                        return;
                    }

                    SwitchWaypoint(
                        in Graph,
                        entity,
                        ref trafficPathComponent,
                        ref trafficDestinationComponent,
                        ref trafficTargetDirectionComponent,
                        ref trafficStateComponent,
                        newPath,
                        localTransform.Position,
                        TrafficChangeLaneConfigReference.Config,
                        driveDirection);

                    trafficFixedRouteComponent.FixedRouteNodeIndex = nextDestingNodeIndex;
                    trafficFixedRouteComponent.DestinationNode = targetDestinationNodeComponent.Position;
                }
                else
                {
                    var nodeIndex = trafficDestinationComponent.TargetNode;

                    if (TrafficCoreUtils.CanIdle(nodeIndex, trafficPathComponent.EndState))
                    {
                        StopMovement(trafficStateComponent, ref speedComponent);
                        trafficIdleTag.ValueRW = true;
                    }
                    else
                    {
                        trafficIdleTag.ValueRW = false;

                        if (TrafficCoreUtils.IsPathDone(trafficTargetDirectionComponent))
                        {
                            trafficEnteringTriggerNodeTag.ValueRW = true;
                        }
                    }
                }

                trafficSwitchTargetNodeRequestTag.ValueRW = false;
            }
        }
    }
}
