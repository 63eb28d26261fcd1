/*
 * Handles pedestrians flagged with ProcessEnterDefaultNodeTag. Each one is passed, with the node
 * lookups and config singletons, to SelectAchievedTargetUtils.ProcessAchievedTarget, and the tag
 * is then disabled so that a node is handled once. The static Process picks the next node,
 * rewrites DestinationComponent and requests an action state through NextStateComponent, which
 * PedestrianStateSystem applies afterwards. Commands go to the BeginSimulation command buffer, so
 * they take effect only when that system plays them back.
 */
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Extensions;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Pedestrians that reached an ordinary node act on it (SelectAchievedTargetUtils) and mostly walk on to a connected node.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    [UpdateAfter(typeof(ReachDestinationSystem))]
    [DisableAutoCreation]
    public partial struct ProcessDefaultNodeSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            // The system updates only while some entity has both the enter tag and a destination,
            // and while both config singletons exist.
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<ProcessEnterDefaultNodeTag, DestinationComponent>().Build());
            state.RequireForUpdate<DestinationConfigReference>();
            state.RequireForUpdate<PedestrianGeneralSettingsReference>();
        }

        public void OnUpdate(ref SystemState state)
        {
            // Commands recorded here are played back when the BeginSimulation command buffer
            // system next updates, not while this job runs.
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);

            // The job runs on the main thread. Every lookup is requested read-only (true) because
            // node, light and transform data are only read.
            new ProcessNodeJob
            {
                CommandBuffer = commandBuffer,
                NodeConnectionBufferLookup = SystemAPI.GetBufferLookup<NodeConnectionDataElement>(true),
                NodeSettingsLookup = SystemAPI.GetComponentLookup<NodeSettingsComponent>(true),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>(true),
                NodeLightSettingsLookup = SystemAPI.GetComponentLookup<NodeLightSettingsComponent>(true),
                LightHandlerLookup = SystemAPI.GetComponentLookup<LightHandlerComponent>(true),
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
                DestinationConfigReference = SystemAPI.GetSingleton<DestinationConfigReference>(),
                PedestrianGeneralSettingsReference = SystemAPI.GetSingleton<PedestrianGeneralSettingsReference>(),
                Timestamp = (float)SystemAPI.Time.ElapsedTime,
            }.Run();
        }

        [WithAll(typeof(ProcessEnterDefaultNodeTag))]
        [WithPresent(typeof(HasTargetTag))]
        private partial struct ProcessNodeJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;
            public BufferLookup<NodeConnectionDataElement> NodeConnectionBufferLookup;
            public ComponentLookup<NodeSettingsComponent> NodeSettingsLookup;
            public ComponentLookup<NodeCapacityComponent> NodeCapacityLookup;
            public ComponentLookup<NodeLightSettingsComponent> NodeLightSettingsLookup;
            public ComponentLookup<LightHandlerComponent> LightHandlerLookup;
            public ComponentLookup<LocalToWorld> WorldTransformLookup;
            public DestinationConfigReference DestinationConfigReference;
            public PedestrianGeneralSettingsReference PedestrianGeneralSettingsReference;
            /// <summary>
            /// Elapsed time in seconds, which Process uses to seed its random choices.
            /// </summary>
            public float Timestamp;

            private void Execute(Entity entity, ref DestinationComponent destinationComponent, ref NextStateComponent nextStateComponent,
                EnabledRefRW<HasTargetTag> hasTargetTagRW, EnabledRefRW<ProcessEnterDefaultNodeTag> processEnterDefaultNodeTagRW, in LocalToWorld worldTransform)
            {
                SelectAchievedTargetUtils.ProcessAchievedTarget(ref CommandBuffer, NodeConnectionBufferLookup, NodeSettingsLookup, NodeCapacityLookup,
                    NodeLightSettingsLookup, LightHandlerLookup, WorldTransformLookup, DestinationConfigReference, PedestrianGeneralSettingsReference,
                    Timestamp, entity, ref destinationComponent, ref nextStateComponent, ref hasTargetTagRW, worldTransform);

                // The tag is disabled rather than removed, which keeps the entity's archetype. The
                // node is not processed again until something enables the tag anew.
                processEnterDefaultNodeTagRW.ValueRW = false;
            }
        }

        /// <summary>
        /// Walks on from the reached node to a random connected one (not straight back unless it is the only way),
        /// to a random point of it. Crossing a crosswalk first waits for the crossing's light, unless it is already green.
        /// A node with no way on turns the pedestrian back.
        /// </summary>
        public static void Process(in BufferLookup<NodeConnectionDataElement> nodeConnectionBufferLookup, in ComponentLookup<NodeSettingsComponent> nodeSettingsLookup,
                                   in ComponentLookup<NodeCapacityComponent> nodeCapacityLookup, in ComponentLookup<NodeLightSettingsComponent> nodeLightSettingsLookup,
                                   in ComponentLookup<LightHandlerComponent> lightHandlerLookup, in ComponentLookup<LocalToWorld> worldTransformLookup,
                                   in DestinationConfigReference destinationConfigReference, float timestamp, Entity pedestrianEntity,
                                   ref DestinationComponent destinationComponent, ref NextStateComponent nextStateComponent, in LocalToWorld worldTransform)
        {
            var node = destinationComponent.DestinationNode;
            // The base seed is the elapsed time in whole milliseconds, mixed with the entity index
            // so that pedestrians handled in the same frame differ. At 12.3456 s the base is
            // 12345, and the same pedestrian in the same millisecond gets the same seed.
            var seed = ((uint)(timestamp * 1000)).ModifySeed(pedestrianEntity.Index);
            var next = Entity.Null;

            if (nodeConnectionBufferLookup.TryGetBuffer(node, out var connections) && connections.Length > 0)
            {
                // Whenever the reached node has connections, it must carry NodeSettingsComponent,
                // whose SumWeight feeds the weighted choice.
                var sumWeight = nodeSettingsLookup[node].SumWeight;
                next = PedestrianNodeEntityUtils.GetRandomDestinationEntity(connections, nodeSettingsLookup, nodeCapacityLookup, seed, destinationComponent.PreviuosDestinationNode, sumWeight);

                // If the first choice finds nothing, the fallback call is made without the
                // previous node argument.
                if (next == Entity.Null)
                {
                    next = PedestrianNodeEntityUtils.GetRandomDestinationEntity(connections, nodeSettingsLookup, nodeCapacityLookup, seed, sumWeight);
                }
            }

            // If there is no next node, or the next node has no LocalToWorld to aim at, SwapBack
            // reverses the destination and the pedestrian heads back.
            if (next == Entity.Null || !worldTransformLookup.HasComponent(next))
            {
                destinationComponent = destinationComponent.SwapBack();
                nextStateComponent.TryToSetNextState(ActionState.MovingToNextTargetPoint);
                return;
            }

            // The next node must have NodeSettingsComponent. Its settings give both the point
            // picked inside it and the achieve distance.
            var nextSettings = nodeSettingsLookup[next];
            destinationComponent.PreviuosDestinationNode = node;
            destinationComponent.DestinationNode = next;
            // The old node and point are saved before they are overwritten.
            destinationComponent.PreviousDestination = destinationComponent.Value;
            destinationComponent.Value = DestinationNodeUtils.GetDestination(new Random(seed), nextSettings, worldTransformLookup[next]);
            // The distance is stored squared so it can be compared with squared distances. A
            // CustomAchieveDistance of 0.5 gives 0.25.
            destinationComponent.CustomAchieveDistanceSQ = nextSettings.CustomAchieveDistance * nextSettings.CustomAchieveDistance;
            // The light is cleared on every leg so that one from an earlier crossing does not
            // stick. It is set again below only for a crosswalk.
            destinationComponent.DestinationLightEntity = Entity.Null;

            var nextState = ActionState.MovingToNextTargetPoint;

            // A crosswalk needs light settings on both nodes, and the light used is always that of
            // the node being left.
            if (nodeLightSettingsLookup.TryGetComponent(node, out var source) && nodeLightSettingsLookup.TryGetComponent(next, out var destination) && source.IsCrosswalk(destination))
            {
                destinationComponent.DestinationLightEntity = source.LightEntity;
                // A light entity without LightHandlerComponent counts as not green, so the
                // pedestrian waits.
                var carsStopped = lightHandlerLookup.TryGetComponent(source.LightEntity, out var light) && light.State == LightState.Green;
                nextState = carsStopped ? ActionState.CrossingTheRoad : ActionState.WaitForGreenLight;
            }

            nextStateComponent.TryToSetNextState(nextState);
        }
    }
}
