using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Free-driving cars choose their next path at random among the paths leaving the lane node
    /// ending their path; a car that reached the end (TrafficSwitchTargetNodeRequestTag) takes
    /// it. A car at a dead end idles with NoTarget until a path leaves its node.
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
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new SwitchTargetNodeJob
            {
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                Resolver = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                Seed = (uint)(SystemAPI.Time.ElapsedTime * 1000) + 1,
            }.Run();
        }

        [WithAll(typeof(TrafficTag))]
        [BurstCompile]
        private partial struct SwitchTargetNodeJob : IJobEntity
        {
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            [ReadOnly] public TrafficNodeResolverSystem.RuntimePathDataRef Resolver;
            public uint Seed;

            private void Execute(
                Entity entity,
                ref TrafficPathComponent path,
                ref TrafficDestinationComponent destination,
                ref TrafficStateComponent trafficState,
                ref SpeedComponent speed,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> switchRequestRW,
                EnabledRefRW<TrafficIdleTag> idleTagRW)
            {
                if (destination.NextGlobalPathIndex < 0)
                {
                    ChooseNextPath(entity, path.CurrentGlobalPathIndex, ref destination);
                }

                if (!switchRequestRW.ValueRO)
                {
                    return;
                }

                var noTarget = destination.NextGlobalPathIndex < 0;
                trafficState.TrafficIdleState = noTarget ? trafficState.TrafficIdleState | TrafficIdleState.NoTarget : trafficState.TrafficIdleState & ~TrafficIdleState.NoTarget;
                idleTagRW.ValueRW = trafficState.TrafficIdleState != TrafficIdleState.Default;

                if (noTarget)
                {
                    return;
                }

                var next = destination.NextGlobalPathIndex;
                var node = Graph.GetPathNodeData(next, 1);
                path.CurrentGlobalPathIndex = next;
                path.LocalPathNodeIndex = 1;
                path.PreviousDestination = path.DestinationWayPoint;
                path.DestinationWayPoint = node.Position;
                path.PathDirection = node.ForwardNodeDirectionType;
                speed.LaneLimit = node.SpeedLimit;
                destination.CurrentNode = destination.DestinationNode;
                destination.DestinationNode = destination.NextDestinationNode;
                destination.NextGlobalPathIndex = -1;
                destination.NextDestinationNode = Entity.Null;
                switchRequestRW.ValueRW = false;
                ChooseNextPath(entity, next, ref destination);
            }

            private void ChooseNextPath(Entity entity, int currentPath, ref TrafficDestinationComponent destination)
            {
                var connected = Graph.GetConnectedPaths(currentPath);

                if (connected.Length == 0)
                {
                    return;
                }

                var random = new Unity.Mathematics.Random(Seed + (uint)entity.Index * 7919u);
                var next = connected[random.NextInt(0, connected.Length)];

                if (Graph.GetPathData(next).PathIndex >= 0)
                {
                    destination.NextGlobalPathIndex = next;
                    destination.NextDestinationNode = Resolver.TryToGetConnectedNode(next);
                }
            }
        }
    }
}
