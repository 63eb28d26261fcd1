/*
 * Pedestrian flavour of the A* path service. Once the scene's entities load, it registers the
 * node-sequence, reach and event systems. It also caches the structural system singleton and
 * creates the path event system bound to the graph, so calls that touch either need that to have
 * run first. A pedestrian counts as routed when it carries the A* repath policy, and as an active
 * agent while its CustomReachTargetTag is enabled. Path points are read from the node sequence
 * buffer, and allowStructuralChanges picks between structural and non-structural component
 * changes.
 */
using Pathfinding;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarPedestrianPathService : AstarPathServiceBase
    {
        /// <summary>
        /// When this is off, prefabs are expected to carry the A* components already, and
        /// Initialize registers AstarManagedStateInitSystem.
        /// </summary>
        [Tooltip("Suitable for infrequent navigation for certain entities," +
            " if you plan to use a large amount of entities," +
            " disable this option & add <b>TrafficPathfindingAuthoring</b> & <b>AstarAgentAuthoring</b> components to entity prefab")]
        [SerializeField]
        private bool allowStructuralChanges = true;

        /// <summary>
        /// Entity queries skip disabled enableable components, so this matches only pedestrians
        /// whose tag is enabled, as StartPath does.
        /// </summary>
        private EntityQuery pedestrianQuery;

        private AstarPedestrianStructuralSystem.Singleton structuralSystem;

        private AstarPedestrianPathEventSystem astarPathEventSystem;

        protected override AstarPathEventSystemBase AstarPathEventSystem => astarPathEventSystem;

        protected override void Awake()
        {
            base.Awake();

            pedestrianQuery = EntityManager.CreateEntityQuery(new ComponentType[]
            {
                ComponentType.ReadOnly<CustomReachTargetTag>(),
            });
        }

        public override void GetPathPoints(Entity entity, ref List<Vector3> points)
        {
            points.Clear();

            // The list always starts at the entity's current position. The destination point comes
            // next unless the first buffered node is the destination node itself, then each node's
            // position follows. With buffer [A, B] and destination node D, this gives [position,
            // destination, A, B].
            points.Add(EntityManager.GetComponentData<LocalTransform>(entity).Position);

            var buffer = GetPathBuffer(entity);
            var destinationComponent = EntityManager.GetComponentData<DestinationComponent>(entity);

            if (buffer.Length > 0)
            {
                if (buffer[0].Entity != destinationComponent.DestinationNode)
                {
                    points.Add(destinationComponent.Value);
                }
            }
            else
            {
                points.Add(destinationComponent.Value);
            }

            for (int i = 0; i < buffer.Length; i++)
            {
                // Each buffered node entity must still have a LocalTransform, or GetComponentData
                // throws.
                var position = EntityManager.GetComponentData<LocalTransform>(buffer[i].Entity).Position;
                points.Add(position);
            }
        }

        public override bool IsFollowingPath(Entity entity)
        {
            if (EntityHasRouteComponent(entity))
            {
                // Routed pedestrians count as following until they carry IdleTimeComponent.
                return !EntityManager.HasComponent<IdleTimeComponent>(entity);
            }

            return false;
        }

        public override bool RemoveFollowPath(Entity entity)
        {
            // The entity leaves the event system before its components are touched.
            RemoveEntity(entity);

            if (EntityHasRouteComponent(entity))
            {
                // Structural removal is used only when allowed; otherwise the non-structural
                // variant is called.
                if (allowStructuralChanges)
                {
                    structuralSystem.RemoveComponents(entity);
                }
                else
                {
                    structuralSystem.RemoveComponentsNonStructural(entity);
                }

                return true;
            }

            return true;
        }

        public override void StartPath(Entity entity)
        {
            // Enabling the tag brings the entity into pedestrianQuery, and the state is then
            // reported as Complete at once.
            EntityManager.SetComponentEnabled<CustomReachTargetTag>(entity, true);

            UpdateStatus(entity, Simulation.Navigation.PathStatus.Complete);
            return;
        }

        public override bool EntityHasRouteComponent(Entity entity)
        {
            // The repath policy baked by AstarAgentAuthoring marks a pedestrian as routable.
            return EntityManager.HasComponent<Pathfinding.ECS.AutoRepathPolicy>(entity);
        }

        public DynamicBuffer<NodeSequenceElement> GetPathBuffer(Entity entity)
        {
            // The buffer is opened read-only.
            return EntityManager.GetBuffer<NodeSequenceElement>(entity, true);
        }

        public override NativeArray<Entity> GetAgentEntities(Allocator allocator)
        {
            return pedestrianQuery.ToEntityArray(allocator);
        }

        protected override bool AddFollowPathComponents(Entity entity)
        {
            // Returns true only when components had to be requested; an entity that already has
            // them is left as is and false is returned. The request is still queued when
            // structural changes are off, but an error is logged then.
            if (!EntityHasRouteComponent(entity))
            {
                structuralSystem.AddComponents(entity);

                if (!allowStructuralChanges)
                {
                    Debug.LogError($"{nameof(AstarPedestrianPathService)}. Entity found without pathfinding component make sure you have added " +
                        $"<b>{nameof(PedestrianPathfindingAuthoring)}</b> & <b>{nameof(AstarAgentAuthoring)}</b> " +
                        $"to entity traffic prefabs otherwise disable <b>allowStructralChanges</b>");
                }

                return true;
            }

            return false;
        }

        protected override void CityBootstrapBase_OnEntityLoaded()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Systems are registered only after the bootstrap reports that entities have loaded.
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<SequenceNodeReachProccesingSystem, MainThreadEventGroup>(false);
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<SequenceReachDestinationSystem, SimulationGroup>(false);
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianPathfindingAchieveSystem, MainThreadEventGroup>(false);

            // Status changes from the invoker system flow into RaiseStatusUpdate, which drops
            // Winded entities.
            DefaultWorldUtils.CreateAndAddSystemManaged<PedestrianCustomPathEventInvokerSystem, BeforeDestroyGroup>(false).OnStateUpdated += RaiseStatusUpdate;

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<AstarPedestrianStructuralSystem, MainThreadEventPlaybackGroup>(false);
            SystemHandle structuralSystem = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<AstarPedestrianStructuralSystem>();
            // The singleton is cached here so RemoveFollowPath and AddFollowPathComponents can
            // queue component changes.
            this.structuralSystem = EntityManager.GetComponentData<AstarPedestrianStructuralSystem.Singleton>(structuralSystem);

            if (!allowStructuralChanges)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<AstarManagedStateInitSystem, StructuralSystemGroup>(true);
            }

            astarPathEventSystem = DefaultWorldUtils.CreateAndAddSystemManaged<AstarPedestrianPathEventSystem, MainThreadEventPlaybackGroup>(false);
            // Binds the event system to the scene graph; until this line AstarPathEventSystem
            // returns null.
            astarPathEventSystem.Initialize(astarGraph);
        }
    }
}
