/*
 * ECS component that tracks how many more pedestrians a node can take. MaxAvailableCount of -1
 * means unlimited, so Enter and Leave skip counting for that value.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct NodeCapacityComponent : IComponentData
    {
        public int MaxAvailableCount;
        public int CurrentCount;
        public bool IgnoreCapacityForDst;

        public bool IsAvailable()
        {
            // CurrentCount counts free places left, not occupants, so 0 means the node is full.
            return MaxAvailableCount == -1 || CurrentCount > 0;
        }

        public bool IsAvailableForTarget()
        {
            return IsAvailable() || IgnoreCapacityForDst;
        }

        public NodeCapacityComponent Enter()
        {
            if (MaxAvailableCount == -1)
            {
                return this;
            }

            var next = new NodeCapacityComponent() {MaxAvailableCount = MaxAvailableCount, IgnoreCapacityForDst = IgnoreCapacityForDst};

            // Clamps to [0, Max], so Max 3 and Current 1 gives 0, and a further Enter stays at 0.
            next.CurrentCount = math.clamp(--CurrentCount, 0, MaxAvailableCount);
            return next;
        }

        public NodeCapacityComponent Leave()
        {
            if (MaxAvailableCount == -1)
            {
                return this;
            }

            // Leave adds a place back, capped at MaxAvailableCount.
            CurrentCount = math.clamp(++CurrentCount, -1, MaxAvailableCount);

            return this;
        }
    }
}
