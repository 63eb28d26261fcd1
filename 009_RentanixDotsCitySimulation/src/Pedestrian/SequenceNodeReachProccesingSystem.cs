using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// A pedestrian on a custom route that reached its node walks on to the next node of the route (waiting for the
    /// light first at a lit crosswalk); at the end of the route it stands idle.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [DisableAutoCreation]
    public partial struct SequenceNodeReachProccesingSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<ReachTargetTag, CustomReachTargetTag, NodeSequenceElement, DestinationComponent>().Build());
        }

        public void OnUpdate(ref SystemState state)
        {
            new NextNodeJob
            {
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
                NodeLightSettingsLookup = SystemAPI.GetComponentLookup<NodeLightSettingsComponent>(true),
            }.Run();
        }

        [WithAll(typeof(ReachTargetTag), typeof(CustomReachTargetTag))]
        [WithPresent(typeof(IdleTag))]
        private partial struct NextNodeJob : IJobEntity
        {
            public ComponentLookup<LocalToWorld> WorldTransformLookup;
            public ComponentLookup<NodeLightSettingsComponent> NodeLightSettingsLookup;

            private void Execute(ref DestinationComponent destination, ref NextStateComponent nextState, DynamicBuffer<NodeSequenceElement> nodes, EnabledRefRW<ReachTargetTag> reachTargetTagRW,
                EnabledRefRW<IdleTag> idleTagRW)
            {
                if (nodes.Length == 0)
                {
                    // The route has ended (or found nothing) and PedestrianPathfindingAchieveSystem, first in this group,
                    // has reported it: the pedestrian stands idle at once, so it neither reaches its target again nor
                    // is reported again.
                    nextState.TryToSetNextState(ActionState.Idle);
                    idleTagRW.ValueRW = true;
                    reachTargetTagRW.ValueRW = false;
                    return;
                }

                if (nodes[0].Entity == destination.DestinationNode)
                {
                    nodes.RemoveAt(0);

                    if (nodes.Length == 0)
                    {
                        nextState.TryToSetNextState(ActionState.Idle);
                    }
                }

                if (nodes.Length == 0 || !WorldTransformLookup.HasComponent(nodes[0].Entity))
                {
                    return;
                }

                var node = nodes[0].Entity;
                var crossing = NodeLightSettingsLookup.TryGetComponent(destination.DestinationNode, out var source) &&
                    NodeLightSettingsLookup.TryGetComponent(node, out var target) && source.IsCrosswalk(target);

                destination.PreviousDestination = destination.Value;
                destination.PreviuosDestinationNode = destination.DestinationNode;
                destination.PreviousLightEntity = destination.DestinationLightEntity;
                destination.DestinationNode = node;
                destination.Value = WorldTransformLookup[node].Position;
                destination.DestinationLightEntity = crossing ? source.LightEntity : Entity.Null;
                destination.CustomAchieveDistanceSQ = 0;
                nextState.TryToSetNextState(crossing ? ActionState.WaitForGreenLight : ActionState.MovingToNextTargetPoint);
                reachTargetTagRW.ValueRW = false;
            }
        }
    }
}
