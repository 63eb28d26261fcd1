/*
 * Connects pedestrian entities to custom ECS pathfinding. On Awake it creates the reach,
 * pathfinding, event and structural systems in the default world, caches the event and structural
 * singletons, and publishes a blob config with the agent limit and node buffer size. Target, start
 * and recalculate requests go through the event singleton. Adding and removing route components
 * goes through the structural singleton, either structurally or non-structurally depending on
 * allowStructuralChanges. Path points are read back from the entity's NodeSequenceElement buffer.
 * Instance is assigned in Awake, so callers need Awake to have run first.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Navigation;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public class PedestrianCustomPathService : EntityCustomPathServiceBase
    {
        /// <summary>
        /// Copied into PathAgentConfig.AgentCount only when CreateBlobConfig runs during Awake, so
        /// later edits do not reach the blob.
        /// </summary>
        [Tooltip("Limit agent count calculation per frame")]
        [SerializeField] private int limitAgentCount = 50;
        [Tooltip("Max number of pedestrian nodes")]
        [SerializeField] private int bufferSize = 2000;
        [Tooltip("Suitable for infrequent navigation for certain entities, if you plan to use a large amount of entities, disable this option & add <b>PedestrianPathfindingAuthoring</b> component to entity prefab")]
        [SerializeField] private bool allowStructuralChanges = true;
        /// <summary>
        /// When true, Initialize creates the managed invoker system and subscribes
        /// RaiseStatusUpdate to its OnStateUpdated event.
        /// </summary>
        [SerializeField] private bool registerStatusEvents = true;

        /// <summary>
        /// Singleton copies are read once in Initialize, and every path request below goes through
        /// them.
        /// </summary>
        private PedestrianCustomPathEventSystem.Singleton eventSystem;
        private PedestrianCustomPathStructuralSystem.Singleton structuralEventSystem;
        /// <summary>
        /// This service owns the persistent blob and disposes it in OnDestroy.
        /// </summary>
        private BlobAssetReference<PathAgentConfig> blobRef;
        /// <summary>
        /// Matches entities that have both NodeSequenceElement and CustomReachTargetTag, and backs
        /// GetAgentEntities.
        /// </summary>
        private EntityQuery pedestrianQuery;

        public static PedestrianCustomPathService Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
            Initialize();
        }

        private void OnDestroy()
        {
            // The IsCreated guard skips disposal when CreateConfig never ran.
            if (blobRef.IsCreated)
                blobRef.Dispose();
        }

        protected override void SetTargetInternal(Entity entity, Entity endNode)
        {
            eventSystem.FindPath(entity, endNode);
        }

        public override bool EntityHasRouteComponent(Entity entity)
        {
            return EntityManager.HasComponent<NodeSequenceElement>(entity);
        }

        /// <summary>
        /// Returns true only when the route buffer exists and IdleTag is disabled; an entity
        /// without the buffer never counts as following.
        /// </summary>
        public override bool IsFollowingPath(Entity entity)
        {
            if (EntityHasRouteComponent(entity))
                return !EntityManager.IsComponentEnabled<State.IdleTag>(entity);

            return false;
        }

        /// <summary>
        /// Returns whether the entity had a route buffer; the removal itself is handed to the
        /// structural singleton.
        /// </summary>
        public override bool RemoveFollowPath(Entity entity)
        {
            if (EntityHasRouteComponent(entity))
            {
                if (allowStructuralChanges)
                {
                    structuralEventSystem.RemoveComponents(entity);
                }
                else
                {
                    structuralEventSystem.RemoveComponentsNonStructural(entity);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Result order is current position, then the destination point unless the first node
        /// already is the destination node, then each buffered node's position. Example: buffer [A,
        /// B] with destination node C gives [pos, dest, A, B]; buffer [C] gives [pos, C]; an empty
        /// buffer gives [pos, dest]. The entity needs LocalTransform and DestinationComponent.
        /// </summary>
        public override void GetPathPoints(Entity entity, ref List<Vector3> points)
        {
            points.Clear();
            points.Add(EntityManager.GetComponentData<LocalTransform>(entity).Position);

            var buffer = GetPathBuffer(entity);
            var dest = EntityManager.GetComponentData<DestinationComponent>(entity);

            if (buffer.Length > 0)
            {
                if (buffer[0].Entity != dest.DestinationNode)
                {
                    points.Add(dest.Value);
                }
            }
            else
            {
                points.Add(dest.Value);
            }

            for (int i = 0; i < buffer.Length; i++)
            {
                var pos = EntityManager.GetComponentData<LocalTransform>(buffer[i].Entity).Position;
                points.Add(pos);
            }
        }

        public override void RecalculateTarget(Entity entity)
        {
            eventSystem.RecalculatePath(entity);
        }

        public DynamicBuffer<NodeSequenceElement> GetPathBuffer(Entity entity)
        {
            return EntityManager.GetBuffer<NodeSequenceElement>(entity, true);
        }

        public override void StartPath(Entity entity)
        {
            eventSystem.StartPath(entity);
        }

        /// <summary>
        /// The caller owns the returned array and must dispose it.
        /// </summary>
        public override NativeArray<Entity> GetAgentEntities(Allocator allocator)
        {
            return pedestrianQuery.ToEntityArray(allocator);
        }

        /// <summary>
        /// Returns true whenever the route buffer was missing, even when structural changes are off
        /// and only an error is logged; returns false if the buffer is already present.
        /// </summary>
        protected override bool AddFollowPathComponents(Entity entity)
        {
            if (!EntityHasRouteComponent(entity))
            {
                if (allowStructuralChanges)
                {
                    structuralEventSystem.AddComponents(entity);
                }
                else
                {
                    Debug.LogError($"PedestrianCustomPathService. Entity found without pathfinding component make sure you have added <b>PedestrianPathfindingAuthoring</b> to entity pedestrian prefabs otherwise disable <b>allowStructralChanges</b>");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Each singleton is read only after its system has been created, because the singleton
        /// component sits on that system's entity. CreateConfig runs last.
        /// </summary>
        private void Initialize()
        {
            pedestrianQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<NodeSequenceElement>(), ComponentType.ReadOnly<CustomReachTargetTag>());

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<SequenceNodeReachProccesingSystem, MainThreadEventGroup>(false);
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<SequenceReachDestinationSystem, SimulationGroup>(false);

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianPathfindingSystem, PreEarlyJobGroup>(false);
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianPathfindingAchieveSystem, MainThreadEventGroup>(false);
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianCustomPathEventSystem, MainThreadEventPlaybackGroup>(false);
            var eventSystemHandle = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<PedestrianCustomPathEventSystem>();
            eventSystem = EntityManager.GetComponentData<PedestrianCustomPathEventSystem.Singleton>(eventSystemHandle);

            if (registerStatusEvents)
            {
                var eventInvokerSystem = DefaultWorldUtils.CreateAndAddSystemManaged<PedestrianCustomPathEventInvokerSystem, BeforeDestroyGroup>(true);
                eventInvokerSystem.OnStateUpdated += RaiseStatusUpdate;
            }

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianCustomPathStructuralSystem, MainThreadEventPlaybackGroup>(false);
            var structuralSystemHandle = DefaultWorldUtils.WorldUnmanaged.GetExistingUnmanagedSystem<PedestrianCustomPathStructuralSystem>();
            structuralEventSystem = EntityManager.GetComponentData<PedestrianCustomPathStructuralSystem.Singleton>(structuralSystemHandle);

            CreateConfig();
        }

        private void CreateConfig()
        {
            var configEntity = EntityManager.CreateEntity(typeof(PedestrianPathAgentConfigReference));
            blobRef = CreateBlobConfig();
            EntityManager.AddComponentData(configEntity, new PedestrianPathAgentConfigReference()
            {
                Config = blobRef
            });
        }

        /// <summary>
        /// The Temp builder is disposed by using, while the returned Persistent reference lives on
        /// in blobRef.
        /// </summary>
        private BlobAssetReference<PathAgentConfig> CreateBlobConfig()
        {
            using (BlobBuilder blobBuilder = new BlobBuilder(Allocator.Temp))
            {
                ref PathAgentConfig data = ref blobBuilder.ConstructRoot<PathAgentConfig>();
                data.AgentCount = limitAgentCount;
                data.BufferSize = bufferSize;

                return blobBuilder.CreateBlobAssetReference<PathAgentConfig>(Allocator.Persistent);
            }
        }
    }
}
