using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficChangeLaneReachSystem : ISystem
    {
        private EntityQuery trafficGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            trafficGroup = SystemAPI.QueryBuilder().WithAny<TrafficDefaultTag, TrafficPlayerControlTag>()
                                     .WithAll<TrafficChangingLaneEventTag, TrafficChangeLaneComponent>().Build();

            // The system skips updates when no vehicle is changing lanes or the path data
            // singleton is absent.
            state.RequireForUpdate(trafficGroup);
            state.RequireForUpdate<TrafficNodeResolverSystem.RuntimePathDataRef>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var achieveTargetLaneJob = new AchieveTargetLaneJob()
            {
                RuntimePathDataRef = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>()
            };

            state.Dependency = achieveTargetLaneJob.Schedule(state.Dependency);
        }

        [WithAny(typeof(TrafficDefaultTag), typeof(TrafficPlayerControlTag))]
        [WithAll(typeof(TrafficChangingLaneEventTag))]
        [BurstCompile]
        public partial struct AchieveTargetLaneJob : IJobEntity
        {
            [ReadOnly]
            public TrafficNodeResolverSystem.RuntimePathDataRef RuntimePathDataRef;

            [ReadOnly]
            public PathGraphSystem.Singleton Graph;

            public void Execute(ref TrafficDestinationComponent trafficDestinationComponent, ref TrafficPathComponent trafficPathComponent,
                                ref TrafficChangeLaneComponent trafficChangeLaneComponent, ref SpeedComponent speedComponent,
                                EnabledRefRW<TrafficChangingLaneEventTag> trafficChangingLaneEventTagRW)
            {
                // TrafficChangeLaneTargetSystem marks the change point reached.
                if (!trafficChangeLaneComponent.ReachedTarget)
                    return;

                var targetPath = trafficChangeLaneComponent.TargetPathGlobalIndex;
                Graph.GetClosestPoint(targetPath, trafficChangeLaneComponent.Destination, out var nextPoint);
                var node = Graph.GetPathNodeData(targetPath, nextPoint);

                // On to the change point, then along the new lane from the route node after it.
                trafficPathComponent.CurrentGlobalPathIndex = targetPath;
                trafficPathComponent.LocalPathNodeIndex = nextPoint - 1;
                trafficPathComponent.DestinationWayPoint = trafficChangeLaneComponent.Destination;
                trafficPathComponent.PathDirection = node.ForwardNodeDirectionType;
                speedComponent.LaneLimit = node.SpeedLimit;
                trafficDestinationComponent.CurrentNode = RuntimePathDataRef.TryToGetSourceNode(targetPath);
                trafficDestinationComponent.DestinationNode = RuntimePathDataRef.TryToGetConnectedNode(targetPath);
                trafficDestinationComponent.NextGlobalPathIndex = -1;
                trafficDestinationComponent.NextDestinationNode = Entity.Null;

                // Disabling the tag drops the vehicle from this job's query on later
                // updates.
                trafficChangingLaneEventTagRW.ValueRW = false;
                trafficChangeLaneComponent.ReachedTarget = false;
                trafficChangeLaneComponent.Complete = true;
            }
        }
    }
}
