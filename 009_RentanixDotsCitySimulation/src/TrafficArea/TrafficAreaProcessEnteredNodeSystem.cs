using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// Cars reaching a lane node of a traffic area (TrafficAreaProcessEnteredNodeTag, TrafficAreaEntryNodeComponent):
    /// at a queue node a car joins the area's entry queue; at an enter node a queued car is let in (it leaves the
    /// queue) when it is first in it, or out of turn while the area's SkippedOrderCount is under MaxSkipOrderCount;
    /// otherwise it waits there, idle, until it is first (TrafficAreaProcessingEnterQueueTag while cars wait). A changed
    /// queue has the area's lock state updated (TrafficAreaLockSystem).
    /// </summary>
    [UpdateInGroup(typeof(TrafficAreaSimulationGroup))]
    [UpdateBefore(typeof(TrafficAreaLockSystem))]
    public partial class TrafficAreaProcessEnteredNodeSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            foreach (var (areaNode, entry, node) in SystemAPI.Query<RefRO<TrafficAreaNode>, RefRO<TrafficAreaEntryNodeComponent>>().WithAll<TrafficAreaProcessEnteredNodeTag>().WithEntityAccess())
            {
                EntityManager.SetComponentEnabled<TrafficAreaProcessEnteredNodeTag>(node, false);
                var car = entry.ValueRO.TrafficEntity;
                var area = areaNode.ValueRO.AreaEntity;

                if (!IsActive(car) || !EntityManager.Exists(area))
                {
                    continue;
                }

                var queue = EntityManager.GetBuffer<TrafficAreaEnterCarQueueElement>(area);
                var index = IndexOf(queue, car);

                if (areaNode.ValueRO.TrafficAreaNodeType == TrafficAreaNodeType.Queue && index < 0)
                {
                    queue.Add(new TrafficAreaEnterCarQueueElement { TrafficEntity = car });
                    EntityManager.SetComponentEnabled<TrafficAreaUpdateLockStateTag>(area, true);
                }
                else if (areaNode.ValueRO.TrafficAreaNodeType == TrafficAreaNodeType.Enter && index >= 0 && !TryLetIn(area, index))
                {
                    EntityManager.AddIdleState(car, TrafficIdleState.IdleNode);
                    EntityManager.SetComponentEnabled<TrafficAreaProcessingEnterQueueTag>(area, true);
                }
            }

            // The first car of a queue waiting at an enter node goes in.
            foreach (var (queue, area) in SystemAPI.Query<DynamicBuffer<TrafficAreaEnterCarQueueElement>>().WithAll<TrafficAreaProcessingEnterQueueTag>().WithEntityAccess())
            {
                if (queue.Length == 0)
                {
                    EntityManager.SetComponentEnabled<TrafficAreaProcessingEnterQueueTag>(area, false);
                    continue;
                }

                var first = queue[0].TrafficEntity;

                if (!IsActive(first))
                {
                    EntityManager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).RemoveAt(0);
                    EntityManager.SetComponentEnabled<TrafficAreaUpdateLockStateTag>(area, true);
                }
                else if (WaitsAtEnterNode(first, area))
                {
                    TryLetIn(area, 0);
                    EntityManager.RemoveIdleState(first, TrafficIdleState.IdleNode);
                }
            }
        }

        /// <summary>
        /// Lets the queue's car at index in if it is first or may skip the order.
        /// </summary>
        private bool TryLetIn(Entity area, int index)
        {
            var trafficArea = EntityManager.GetComponentData<TrafficAreaComponent>(area);

            if (index > 0 && (!trafficArea.SkipOrderSupported || trafficArea.SkippedOrderCount >= trafficArea.MaxSkipOrderCount))
            {
                return false;
            }

            trafficArea.SkippedOrderCount = index > 0 ? trafficArea.SkippedOrderCount + 1 : 0;
            trafficArea.ActiveCurrentCarCount++;
            EntityManager.SetComponentData(area, trafficArea);
            EntityManager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).RemoveAt(index);
            EntityManager.SetComponentEnabled<TrafficAreaUpdateLockStateTag>(area, true);
            return true;
        }

        private bool WaitsAtEnterNode(Entity car, Entity area)
        {
            var node = EntityManager.GetComponentData<TrafficDestinationComponent>(car).CurrentNode;
            return (EntityManager.GetComponentData<TrafficStateComponent>(car).TrafficIdleState & TrafficIdleState.IdleNode) != 0 && EntityManager.HasComponent<TrafficAreaNode>(node)
                && EntityManager.GetComponentData<TrafficAreaNode>(node).TrafficAreaNodeType == TrafficAreaNodeType.Enter && EntityManager.GetComponentData<TrafficAreaNode>(node).AreaEntity == area;
        }

        private bool IsActive(Entity car)
        {
            return EntityManager.Exists(car) && !(EntityManager.HasComponent<PooledEventTag>(car) && EntityManager.IsComponentEnabled<PooledEventTag>(car));
        }

        private static int IndexOf(DynamicBuffer<TrafficAreaEnterCarQueueElement> queue, Entity car)
        {
            for (int i = 0; i < queue.Length; i++)
            {
                if (queue[i].TrafficEntity == car)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
