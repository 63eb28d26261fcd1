/*
 * Keeps a point graph in step with road built at runtime by routing the road manager's
 * segment-added and segment-removed events to abstract AddSegment and RemoveSegment.
 */
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.Gameplay.Road;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public abstract class AstarEntityGraphRuntimeModifierBase : AstarEntityGraphBase
    {
        [UnityEngine.SerializeField]
        protected RuntimeRoadManager runtimeRoadManager;

        /// <summary>
        /// runtimeRoadManager must be assigned in the inspector, or subscribing here throws.
        /// </summary>
        private void Awake()
        {
            runtimeRoadManager.OnSegmentAdded += RuntimeRoadManager_OnSegmentAdded;
            runtimeRoadManager.OnSegmentRemoved += RuntimeRoadManager_OnSegmentRemoved;
        }

        private void RuntimeRoadManager_OnSegmentAdded(RuntimeSegment segment) => AddSegment(segment);
        private void RuntimeRoadManager_OnSegmentRemoved(RuntimeSegment segment) => RemoveSegment(segment);

        protected abstract void AddSegment(RuntimeSegment segment);
        protected abstract void RemoveSegment(RuntimeSegment segment);
    }
}
