/*
 * Common base for the A* path services that move city entities over the point graph. Awake
 * registers the state event system and caches its singleton, then subscribes to the scene
 * bootstrap. When the graph supports runtime changes, Awake also subscribes so that every target
 * is recalculated after each change. Derived classes create the path event system once entities
 * load. SetTargetInternal queues a search limited to the configured graph, RecalculateTarget
 * reuses the stored target node, and a Winded status drops the entity from the event system.
 */
using Pathfinding;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public abstract class AstarPathServiceBase : EntityCustomPathServiceBase
    {
        [SerializeField]
        protected AstarEntityGraphBase astarGraph;

        /// <summary>
        /// Singleton read from the state event system's own entity; UpdateStatus writes through it.
        /// </summary>
        private AstarUpdateStateEventSystem.Singleton stateEventSystem;

        protected abstract AstarPathEventSystemBase AstarPathEventSystem { get; }

        protected override void Awake()
        {
            base.Awake();

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<AstarUpdateStateEventSystem, MainThreadEventPlaybackGroup>(true);
            SystemHandle eventSystem = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<AstarUpdateStateEventSystem>();
            stateEventSystem = EntityManager.GetComponentData<AstarUpdateStateEventSystem.Singleton>(eventSystem);

            SceneBootstrapBase.OnEntityLoaded += CityBootstrapBase_OnEntityLoaded;

            // Only graphs implementing IRuntimeGraph raise changes; a plain graph never triggers
            // recalculation here.
            if (astarGraph && astarGraph is IRuntimeGraph)
            {
                (astarGraph as IRuntimeGraph).OnGraphChanged += RuntimeGraph_OnGraphChanged;
            }
        }

        public override void RecalculateTarget(Entity entity)
        {
            // The stored target is reused if its node entity still has a LocalTransform. Otherwise
            // the path is reported as Error.
            Entity node = AstarPathEventSystem.Targets[entity];

            if (NodeExist(node))
            {
                SetFollowPath(entity, node);
            }
            else
            {
                UpdateStatus(entity, Simulation.Navigation.PathStatus.Error);
            }
        }

        private bool NodeExist(Entity targetNode)
        {
            return EntityManager.HasComponent<LocalTransform>(targetNode);
        }

        protected override void SetTargetInternal(Entity entity, Entity endNode)
        {
            // GraphMask.FromGraph limits the search to the configured point graph, so other graphs
            // in the scene are ignored.
            AstarPathEventSystem.SetTarget(entity, endNode, GraphMask.FromGraph(astarGraph.PointGraph));
        }

        protected override void RaiseStatusUpdate(Entity entity, Simulation.Navigation.PathStatus status)
        {
            base.RaiseStatusUpdate(entity, status);

            // Base handling runs first, so listeners see Winded before the entity leaves the event
            // system.
            if (status == Simulation.Navigation.PathStatus.Winded)
            {
                RemoveEntity(entity);
            }
        }

        protected void UpdateStatus(Entity entity, Simulation.Navigation.PathStatus status)
        {
            stateEventSystem.UpdateState(entity, status);
        }

        protected void RemoveEntity(Entity entity)
        {
            AstarPathEventSystem.RemoveEntity(entity);
        }

        private void RuntimeGraph_OnGraphChanged()
        {
            RecalculateAllTargets();
        }

        protected abstract void CityBootstrapBase_OnEntityLoaded();
    }
}
