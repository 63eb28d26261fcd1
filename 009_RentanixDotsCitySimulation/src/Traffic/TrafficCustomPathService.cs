/*
 * Lets callers send traffic entities along custom routes in the ECS world. Awake creates queries
 * for the road graph singleton, the runtime path data reference and entities tagged with
 * TrafficFixedRouteTag. Awake then registers the pathfinding, achieve, event and structural
 * systems in the default world and caches the singletons of the event and structural systems. It
 * also publishes a blob config built from the inspector fields. The SetFollowPath overloads turn a
 * path index or world position into a destination node, and route components are added or removed
 * structurally or through non-structural variants, depending on allowStructuralChanges. Instance
 * is assigned only after all of this setup has run.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Navigation;
    using Rentanix.DotsCity.Simulation.TrafficPublic;
    using UnityEngine;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Rentanix.DotsCity.Simulation.Initialization;
    using System.Collections.Generic;
    using Rentanix.DotsCity.Simulation.Level.Streaming;
    using Rentanix.DotsCity.Simulation.Road;

    public class TrafficCustomPathService : EntityCustomPathServiceBase
    {
        /// <summary>
        /// Copied into PathAgentConfig.AgentCount when the blob is built in Awake, so later
        /// inspector edits do not reach the running config.
        /// </summary>
        [Tooltip("Limit agent count calculation per frame")]
        [SerializeField] private int limitAgentCount = 50;

        /// <summary>
        /// Copied into PathAgentConfig.BufferSize at the same moment as limitAgentCount.
        /// </summary>
        [Tooltip("Max number of paths")]
        [SerializeField] private int bufferSize = 2000;

        /// <summary>
        /// Chooses between the structural and NonStructural calls on structuralEventSystem, both
        /// when route components are added and when they are removed.
        /// </summary>
        [Tooltip("Suitable for infrequent navigation for certain entities, if you plan to use a large amount of entities, disable this option & add <b>TrafficPathfindingAuthoring</b> component to entity prefab")]
        [SerializeField] private bool allowStructuralChanges = true;

        /// <summary>
        /// Only when true is TrafficCustomPathEventInvokerSystem created and its OnStateUpdated
        /// hooked to RaiseStatusUpdate.
        /// </summary>
        [SerializeField] private bool registerStatusEvents = true;

        /// <summary>
        /// GetSingleton on each of these queries needs exactly one matching entity at the time of
        /// the call.
        /// </summary>
        private EntityQuery graphQuery;
        private EntityQuery entityGraphQuery;
        private EntityQuery trafficQuery;

        /// <summary>
        /// Both singletons are read from their systems' entities in Initialize and are used for
        /// every path request and component change afterwards.
        /// </summary>
        private TrafficCustomPathEventSystem.Singleton eventSystem;
        private TrafficCustomPathStructuralSystem.Singleton structuralEventSystem;

        /// <summary>
        /// Owned by this service: built with a persistent allocator in CreateBlobConfig and
        /// released in OnDestroy.
        /// </summary>
        private BlobAssetReference<PathAgentConfig> blobRef;

        public static TrafficCustomPathService Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            graphQuery = EntityManager.CreateEntityQuery(typeof(PathGraphSystem.Singleton));
            entityGraphQuery = EntityManager.CreateEntityQuery(typeof(TrafficNodeResolverSystem.RuntimePathDataRef));

            trafficQuery = EntityManager.CreateEntityQuery(typeof(TrafficFixedRouteTag));

            // Initialize runs before Instance is assigned, so code reaching the service through
            // Instance finds the systems and config already in place.
            Initialize();

            Instance = this;
        }

        private void OnDestroy()
        {
            // The IsCreated check skips Dispose when the blob was never built.
            if (blobRef.IsCreated)
            {
                blobRef.Dispose();
            }
        }

        /// <summary>
        /// Sets agent follow path
        /// </summary>
        /// <param name="endPath">Path</param>
        public void SetFollowPath(Entity trafficEntity, int endPath)
        {
            var entityGraphRef = GetEntityGraph();
            // Resolves the path index to a connected node entity without a target position, so the
            // route ends at that node.
            var destinationNode = entityGraphRef.TryToGetConnectedNode(endPath);
            SetFollowPath(trafficEntity, destinationNode);
        }

        /// <summary>
        /// Sets agent follow path
        /// </summary>
        /// <param name="endPath">Path</param>
        /// <param name="destination">End position</param>
        public void SetFollowPath(Entity trafficEntity, int endPath, float3 destination)
        {
            var entityGraphRef = GetEntityGraph();
            var destinationNode = entityGraphRef.TryToGetConnectedNode(endPath);

            var pathGraph = GetRoadGraph();
            // Snaps the requested point onto path endPath; a point beside the lane becomes the
            // nearest point on it before it is passed on with the node.
            destination = pathGraph.GetClosestPoint(endPath, destination);
            SetFollowPath(trafficEntity, destinationNode, destination);
        }

        public void SetFollowPath(Entity trafficEntity, float3 destination)
        {
            // Looks up the nearest path through PathHashMapSystem, then reuses the
            // index-and-position overload, so the destination is snapped the same way.
            var path = PathHashMapSystem.GetClosestPath(destination, true);
            SetFollowPath(trafficEntity, path, destination);
        }

        /// <summary>
        /// Check if entity has pathfinding component
        /// </summary>
        /// <returns>True if has pathfinding component</returns>
        public override bool EntityHasRouteComponent(Entity entity)
        {
            return EntityManager.HasComponent<TrafficFixedRouteTag>(entity);
        }

        /// <summary>
        /// Check if entity current following path
        /// </summary>
        /// <returns>True if entity is following path</returns>
        public override bool IsFollowingPath(Entity entity)
        {
            // An entity with the route tag that also carries TrafficNoTargetTag counts as not
            // following, even though its route components are present.
            return EntityHasRouteComponent(entity) && !EntityManager.HasComponent<TrafficNoTargetTag>(entity);
        }

        public DynamicBuffer<FixedRouteNodeElement> GetPathBuffer(Entity entity)
        {
            // Readonly since structure can be changed onJobScheduled or onJobFinished
            return EntityManager.GetBuffer<FixedRouteNodeElement>(entity, true);
        }

        /// <summary>
        /// Remove following path
        /// </summary>
        public override bool RemoveFollowPath(Entity trafficEntity)
        {
            // Returns false and changes nothing when the entity has no route tag.
            if (EntityHasRouteComponent(trafficEntity))
            {
                if (allowStructuralChanges)
                {
                    structuralEventSystem.RemoveComponents(trafficEntity);
                }
                else
                {
                    structuralEventSystem.RemoveComponentsNonStructural(trafficEntity);
                }

                return true;
            }

            return false;
        }

        public override void GetPathPoints(Entity entity, ref List<Vector3> points)
        {
            // The list is cleared first so a caller can reuse one list; it ends with one point per
            // buffer element, in buffer order.
            points.Clear();
            var agentBuffer = GetPathBuffer(entity);

            for (int i = 0; i < agentBuffer.Length; i++)
            {
                points.Add(agentBuffer[i].Position);
            }
        }

        public override void RecalculateTarget(Entity entity)
        {
            eventSystem.RecalculatePath(entity);
        }

        public override void StartPath(Entity entity)
        {
            eventSystem.StartPath(entity);
        }

        public override NativeArray<Entity> GetAgentEntities(Allocator allocator)
        {
            // The caller owns the returned array and must dispose it with the allocator it passed
            // in.
            return trafficQuery.ToEntityArray(allocator); 
        }

        public PathGraphSystem.Singleton GetRoadGraph()
        {
            return graphQuery.GetSingleton<PathGraphSystem.Singleton>();
        }

        public TrafficNodeResolverSystem.RuntimePathDataRef GetEntityGraph()
        {
            return entityGraphQuery.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();
        }

        protected override void SetTargetInternal(Entity entity, Entity endNode)
        {
            eventSystem.FindPath(entity, endNode);
        }

        protected override void SetTargetInternal(Entity entity, Entity endNode, float3 destination)
        {
            eventSystem.FindPath(entity, endNode, destination);
        }

        protected override bool AddFollowPathComponents(Entity trafficEntity)
        {
            // There are three outcomes. Without the tag, components are added and true is
            // returned, with an error logged if structural changes are off because the prefab
            // should already have them. With the tag and structural changes off, the
            // non-structural add is used and true is returned. With the tag and structural changes
            // on, nothing is done and false is returned.
            if (!EntityHasRouteComponent(trafficEntity))
            {
                structuralEventSystem.AddComponents(trafficEntity);

                if (!allowStructuralChanges)
                {
                    Debug.LogError($"TrafficCustomPathService. Entity found without pathfinding component make sure you have added <b>TrafficPathfindingAuthoring</b> to entity traffic prefabs otherwise disable <b>allowStructralChanges</b>");
                }

                return true;
            }
            else if (!allowStructuralChanges)
            {
                structuralEventSystem.AddComponentsNonStructural(trafficEntity);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void Initialize()
        {
            TrafficInitializer.RegisterFixedRouteSystems();

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPathfindingSystem, TrafficSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPathfindingAchieveSystem, TrafficProcessNodeGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPathfindingAchieveNearlySystem, TrafficProcessNodeGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficCustomPathEventSystem, MainThreadEventPlaybackGroup>();

            // The handle can only be fetched after the system has been created on the line above,
            // and its entity holds the Singleton read next.
            var eventSystemHandle = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<TrafficCustomPathEventSystem>();
            this.eventSystem = EntityManager.GetComponentData<TrafficCustomPathEventSystem.Singleton>(eventSystemHandle);

            if (registerStatusEvents)
            {
                // The invoker is placed in BeforeDestroyGroup.
                var eventInvokerSystem = DefaultWorldUtils.CreateAndAddSystemManaged<TrafficCustomPathEventInvokerSystem, BeforeDestroyGroup>(true);
                eventInvokerSystem.OnStateUpdated += RaiseStatusUpdate;
            }

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficCustomPathStructuralSystem, MainThreadEventPlaybackGroup>();
            var structuralEventSystemHandle = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<TrafficCustomPathStructuralSystem>();
            this.structuralEventSystem = EntityManager.GetComponentData<TrafficCustomPathStructuralSystem.Singleton>(structuralEventSystemHandle);

            // The config entity is created last, after all systems that may query
            // TrafficPathAgentConfigReference are registered.
            CreateConfig();
        }

        private void CreateConfig()
        {
            var entity = EntityManager.CreateEntity(typeof(TrafficPathAgentConfigReference));
            blobRef = CreateBlobConfig();

            EntityManager.AddComponentData(entity, new TrafficPathAgentConfigReference() { Config = blobRef });
        }

        private BlobAssetReference<PathAgentConfig> CreateBlobConfig()
        {
            // The Temp builder is disposed by the using block, while the returned reference is
            // persistent and outlives it.
            using (var blobBuilder = new BlobBuilder(Allocator.Temp))
            {
                ref var config = ref blobBuilder.ConstructRoot<PathAgentConfig>();
                config.AgentCount = limitAgentCount;
                config.BufferSize = bufferSize;

                return blobBuilder.CreateBlobAssetReference<PathAgentConfig>(Allocator.Persistent);
            }
        }
    }
}
