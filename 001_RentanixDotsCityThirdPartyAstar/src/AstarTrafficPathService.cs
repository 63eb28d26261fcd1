/*
 * Traffic flavour of the A* path service. After the scene's entities load, it registers the
 * fixed-route systems plus the achieve and event invoker systems. It also caches the structural
 * system singleton and creates the path event system for the graph, so calls that use either need
 * that to have run first. An entity counts as routed, and is queried as an agent, through
 * TrafficFixedRouteTag. Its path points are the positions stored in its fixed-route buffer, and
 * allowStructuralChanges selects structural or non-structural component changes.
 */
using Pathfinding;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarTrafficPathService : AstarPathServiceBase
    {
        /// <summary>
        /// When this is off, prefabs are expected to carry the route components, and Initialize
        /// registers AstarManagedStateInitSystem.
        /// </summary>
        [Tooltip("Suitable for infrequent navigation for certain entities," +
          " if you plan to use a large amount of entities," +
          " disable this option & add <b>TrafficPathfindingAuthoring</b> & <b>AstarAgentAuthoring</b> components to entity prefab")]
        [SerializeField]
        private bool allowStructuralChanges = true;

        /// <summary>
        /// Built on the same tag that EntityHasRouteComponent checks.
        /// </summary>
        private EntityQuery trafficQuery;

        private AstarTrafficStructuralSystem.Singleton structuralSystem;

        private AstarTrafficPathEventSystem astarPathEventSystem;

        protected override AstarPathEventSystemBase AstarPathEventSystem => astarPathEventSystem;

        protected override void Awake()
        {
            base.Awake();

            trafficQuery = EntityManager.CreateEntityQuery(new ComponentType[]
            {
                ComponentType.ReadOnly<TrafficFixedRouteTag>(),
            });
        }

        public override void GetPathPoints(Entity entity, ref List<Vector3> points)
        {
            points.Clear();
            var buffer = GetPathBuffer(entity);

            // Unlike the pedestrian service, points come only from stored positions, with no
            // current position or separate destination.
            for (int i = 0; i < buffer.Length; i++)
            {
                points.Add(buffer[i].Position);
            }
        }

        public override bool IsFollowingPath(Entity entity)
        {
            if (EntityHasRouteComponent(entity))
            {
                // Routed vehicles count as following until they carry IdleTimeComponent.
                return !EntityManager.HasComponent<IdleTimeComponent>(entity);
            }

            return false;
        }

        public override bool RemoveFollowPath(Entity trafficEntity)
        {
            // The entity is removed from the event system first, whether or not route components
            // are present.
            RemoveEntity(trafficEntity);

            if (EntityHasRouteComponent(trafficEntity))
            {
                if (allowStructuralChanges)
                {
                    structuralSystem.RemoveComponents(trafficEntity);
                }
                else
                {
                    structuralSystem.RemoveComponentsNonStructural(trafficEntity);
                }

                return true;
            }

            // False tells the caller there were no route components to remove.
            return false;
        }

        public DynamicBuffer<FixedRouteNodeElement> GetPathBuffer(Entity entity)
        {
            return EntityManager.GetBuffer<FixedRouteNodeElement>(entity, true);
        }

        protected override bool AddFollowPathComponents(Entity trafficEntity)
        {
            // There are three outcomes. Missing components are requested and true is returned,
            // with an error logged when structural changes are off. Present components with
            // structural changes off get the non-structural add and true. Otherwise nothing
            // changes and false is returned.
            if (!EntityHasRouteComponent(trafficEntity))
            {
                structuralSystem.AddComponents(trafficEntity);

                if (!allowStructuralChanges)
                {
                    Debug.LogError($"{nameof(AstarTrafficPathService)}. Entity found without pathfinding component make sure you have added" +
                        $" <b>{nameof(Simulation.Traffic.Authoring.TrafficPathfindingAuthoring)}</b> & <b>{nameof(AstarAgentAuthoring)}</b>" +
                        $" to entity traffic prefabs otherwise disable <b>allowStructralChanges</b>");
                }

                return true;
            }
            else if (!allowStructuralChanges)
            {
                structuralSystem.AddComponentsNonStructural(trafficEntity);
                return true;
            }

            return false;
        }

        public override bool EntityHasRouteComponent(Entity entity)
        {
            return EntityManager.HasComponent<TrafficFixedRouteTag>(entity);
        }

        public override void StartPath(Entity entity)
        {
            // There is no tag to enable here, so Complete is reported at once.
            UpdateStatus(entity, Simulation.Navigation.PathStatus.Complete);
        }

        public override NativeArray<Entity> GetAgentEntities(Allocator allocator)
        {
            return trafficQuery.ToEntityArray(allocator);
        }

        protected override void CityBootstrapBase_OnEntityLoaded()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Registers the shared fixed-route systems before the traffic-specific ones below.
            Simulation.Initialization.TrafficInitializer.RegisterFixedRouteSystems();

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPathfindingAchieveSystem, Simulation.TrafficProcessNodeGroup>(false);

            // Invoker status changes feed RaiseStatusUpdate, which removes Winded entities from
            // the event system.
            DefaultWorldUtils.CreateAndAddSystemManaged<TrafficCustomPathEventInvokerSystem, BeforeDestroyGroup>(false).OnStateUpdated += RaiseStatusUpdate;

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<AstarTrafficStructuralSystem, MainThreadEventPlaybackGroup>(false);
            SystemHandle structuralSystem = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<AstarTrafficStructuralSystem>();
            // Cached for RemoveFollowPath and AddFollowPathComponents.
            this.structuralSystem = EntityManager.GetComponentData<AstarTrafficStructuralSystem.Singleton>(structuralSystem);

            if (!allowStructuralChanges)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<AstarManagedStateInitSystem, StructuralSystemGroup>(true);
            }

            astarPathEventSystem = DefaultWorldUtils.CreateAndAddSystemManaged<AstarTrafficPathEventSystem, MainThreadEventPlaybackGroup>(false);
            // Until this line AstarPathEventSystem is null, so targets cannot be set or
            // recalculated earlier.
            astarPathEventSystem.Initialize(astarGraph);
        }
    }
}
