/*
 * Builds and recycles traffic cars. OnUpdate fires AddCars once the path graph has paths and every
 * car prefab has finished its run-time conversion. AddCars walks rows of spots along each lane and
 * hands each free spot to Spawn. Spawn takes a pooled car, a prefab instance or a fresh entity of
 * carArchetype, then overwrites its transform, path, destination and driving state. The queries
 * built in OnCreate serve both methods: pooledQuery and prefabQuery feed OfModel, and drivingQuery
 * feeds the car count and the occupancy test.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Spawns the traffic cars: once the road graph has paths, MaxCarsCount cars spread over the
    /// lanes leaving spawn-available lane nodes that no car overlaps, MinSpawnCarDistance apart on a lane (the first
    /// car of every lane before the second of any); later cars through AddCars and Spawn. With random driver
    /// behaviour configured, each car gets its driver profile rolled by TrafficBehaviorInitSystem.
    /// </summary>
    [UpdateInGroup(typeof(SpawnerGroup))]
    [DisableAutoCreation]
    public partial class TrafficSpawnerSystem : SystemBase
    {
        /// <summary>
        /// Every component a plain car has; Spawn also adds this whole set to pooled and prefab
        /// cars, so all of them end with the same layout.
        /// </summary>
        private EntityArchetype carArchetype;
        private EntityQuery graphQuery;
        private EntityQuery resolverQuery;
        private EntityQuery settingsQuery;
        private EntityQuery behaviorQuery;
        /// <summary>
        /// A query on an enableable component matches only entities where it is enabled, so this
        /// finds cars with PooledEventTag on; Spawn reuses these first.
        /// </summary>
        private EntityQuery pooledQuery;
        /// <summary>
        /// Cars out on the road: PooledEventTag present but disabled, user-spawned vehicles left
        /// out; their count stands for the cars already driving.
        /// </summary>
        private EntityQuery drivingQuery;
        private EntityQuery spawnerConfigQuery;
        private EntityQuery prefabQuery;
        private EntityQuery generalSettingsQuery;
        private EntityQuery unconvertedPrefabQuery;
        /// <summary>
        /// Counts every Spawn call, pooled ones too, and picks the next prefab in turn: with 3
        /// prefabs and a count of 4 the car is an instance of prefabs[1].
        /// </summary>
        private int spawnedCount;

        /// <summary>
        /// Half the size of a car (width, height, length) in metres, for a scene without car prefabs.
        /// </summary>
        private static readonly UnityEngine.Vector3 CarExtents = new UnityEngine.Vector3(1f, 0.75f, 2.25f);

        /// <summary>
        /// Set once the first filling of the roads has run; the shown code never sets it back to
        /// false.
        /// </summary>
        public bool InitialSpawned { get; private set; }

        protected override void OnCreate()
        {
            carArchetype = EntityManager.CreateArchetype(
                typeof(LocalTransform), typeof(LocalToWorld), typeof(TrafficTag), typeof(HasDriverTag), typeof(CarEngineStartedTag), typeof(AliveTag),
                typeof(PooledEventTag), typeof(TrafficInitTag), typeof(TrafficIdleTag), typeof(TrafficSwitchTargetNodeRequestTag), typeof(TrafficNextTrafficNodeRequestTag),
                typeof(TrafficBackwardMovementTag), typeof(TrafficSpawnCallbackTag), typeof(VehicleInputReader), typeof(SpeedComponent), typeof(TrafficPathComponent),
                typeof(TrafficDestinationComponent), typeof(TrafficStateComponent), typeof(TrafficMovementComponent), typeof(TrafficSettingsComponent),
                typeof(TrafficApproachDataComponent), typeof(TrafficObstacleComponent), typeof(TrafficTargetDirectionComponent), typeof(VehicleLightComponent), typeof(TrafficRotationSpeedComponent),
                typeof(BoundsComponent), typeof(TrafficNpcObstacleComponent), typeof(TrafficChangeLaneComponent), typeof(TrafficChangingLaneEventTag), typeof(TrafficDefaultTag),
                typeof(TrafficEnteringTriggerNodeTag), typeof(TrafficEnteredTriggerNodeTag), typeof(TrafficLightDataComponent), typeof(TrafficStuckInfoComponent),
                typeof(TrafficRaycastTag), typeof(TrafficRaycastObstacleComponent), typeof(TrafficCustomRaycastTargetTag), typeof(TrafficAtLightNodeTag), typeof(TrafficAtLightData),
                typeof(TrafficTypeComponent));
            graphQuery = GetEntityQuery(ComponentType.ReadOnly<PathGraphSystem.Singleton>());
            resolverQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficNodeResolverSystem.RuntimePathDataRef>());
            settingsQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficSettingsConfigBlobReference>());
            behaviorQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficBehaviorConfigReference>());
            generalSettingsQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficGeneralSettingsReference>());
            pooledQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficSettingsComponent>(), ComponentType.ReadOnly<PooledEventTag>());
            // Car prefabs once baked (TrafficEntityBakingSystem) or converted at run time
            // (TrafficEntityRuntimeConversionSystem) into simulation cars.
            prefabQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<TrafficTag, TrafficPathComponent, Prefab>().WithOptions(EntityQueryOptions.IncludePrefab).Build(this);
            unconvertedPrefabQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<TrafficTag, Prefab>().WithNone<TrafficPathComponent>().WithOptions(EntityQueryOptions.IncludePrefab).Build(this);
            drivingQuery = SystemAPI.QueryBuilder().WithAll<TrafficTag, LocalTransform>().WithDisabled<PooledEventTag>()
                .WithNone<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag>().Build();
            // The system stays idle until graph, node resolver, settings and spawner config exist;
            // behaviour and general settings are optional and are checked per car.
            RequireForUpdate(graphQuery);
            RequireForUpdate(resolverQuery);
            RequireForUpdate(settingsQuery);
            spawnerConfigQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficSpawnerConfigBlobReference>());
            RequireForUpdate(spawnerConfigQuery);
        }

        protected override void OnUpdate()
        {
            // Car prefabs still waiting for their run-time conversion are waited for.
            if (!InitialSpawned && graphQuery.GetSingleton<PathGraphSystem.Singleton>().allPaths.Length > 0 && unconvertedPrefabQuery.IsEmpty)
            {
                // Set before AddCars so the initial fill runs once, even though the conditions
                // stay true on later frames.
                InitialSpawned = true;
                AddCars(false);
            }
        }

        /// <summary>
        /// Adds cars until MaxCarsCount are driving, row by row over the lanes; with skipOccupied a
        /// spot nearer than MinSpawnCarDistance to a driving car is left out.
        /// </summary>
        public void AddCars(bool skipOccupied)
        {
            var graph = graphQuery.GetSingleton<PathGraphSystem.Singleton>();
            ref var config = ref spawnerConfigQuery.GetSingleton<TrafficSpawnerConfigBlobReference>().Reference.Value;
            var resolver = resolverQuery.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();
            // Positions of the cars driving when the call began; cars spawned during this call are
            // not added, so the occupancy test sees only the earlier ones.
            var driving = drivingQuery.ToComponentDataArray<LocalTransform>(Unity.Collections.Allocator.Temp);
            // Driving cars count toward MaxCarsCount, so a call on a full road adds nothing.
            var spawned = driving.Length;

            // added starts at 1 only to enter the loop; a row in which no lane had room for
            // another spot ends it. Spots passed over as occupied still count toward added, so
            // rows further out are still tried.
            for (int row = 0, added = 1; added > 0 && spawned < config.MaxCarsCount; row++)
            {
                added = 0;

                for (int path = 0; path < graph.allPaths.Length && spawned < config.MaxCarsCount; path++)
                {
                    // Spots sit half a gap in from the lane start and one gap apart: with
                    // MinSpawnCarDistance 10, rows fall at 5, 15 and 25 m, so a 30 m lane takes
                    // three, because row 3 at 35 m lies past its length.
                    var distance = config.MinSpawnCarDistance * (row + 0.5f);
                    var node = resolver.TryToGetSourceNode(path);

                    // A lane is passed over when its path data has a negative index, when the row
                    // lies past its end, when its source node has no settings or is not open for
                    // spawn, or when the node carries an availability record set to unavailable.
                    if (graph.GetPathData(path).PathIndex < 0 || distance >= graph.GetPathData(path).PathLength
                        || !EntityManager.HasComponent<TrafficNodeSettingsComponent>(node) || !EntityManager.GetComponentData<TrafficNodeSettingsComponent>(node).IsAvailableForSpawn
                        || EntityManager.HasComponent<TrafficNodeAvailableComponent>(node) && !EntityManager.GetComponentData<TrafficNodeAvailableComponent>(node).IsAvailable)
                    {
                        continue;
                    }

                    var position = graph.GetPositionOnRoad(path, graph.GetStartPosition(path), distance, out var nodeIndex);
                    added++;

                    // OnUpdate's initial fill passes false and so spawns on every spot.
                    if (skipOccupied && IsOccupied(driving, position, config.MinSpawnCarDistance))
                    {
                        continue;
                    }

                    // The car faces from the waypoint before its target toward the target itself.
                    var forward = graph.GetClosestPoint(path, nodeIndex) - graph.GetClosestPoint(path, nodeIndex - 1);
                    Spawn(new TrafficSpawnParams
                    {
                        NodeEntity = node,
                        GlobalPathIndex = path,
                        Position = position,
                        Rotation = quaternion.LookRotationSafe(forward, math.up()),
                        TargetWaypointIndex = nodeIndex,
                    }, false);
                    spawned++;
                }
            }
        }

        /// <summary>
        /// True when any listed car is closer than distance to position; the cost grows with the
        /// number of cars, so a top-up costs spots times cars.
        /// </summary>
        private static bool IsOccupied(Unity.Collections.NativeArray<LocalTransform> driving, float3 position, float distance)
        {
            for (int i = 0; i < driving.Length; i++)
            {
                if (math.distance(driving[i].Position, position) < distance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A car at the spawn point, driving toward its target waypoint: a car back in the pool
        /// (PooledEventTag enabled) when there is one, with its driving state started afresh, else
        /// a new one: an instance of the car prefabs in turn, or, in a scene without car prefabs,
        /// a plain car. With spawnCallback set TrafficSpawnerCallbackSystem reports it. A car of carModel
        /// is made from a car of that model (or a plain car); without one, from any but a train.
        /// </summary>
        public Entity Spawn(TrafficSpawnParams spawnParams, bool spawnCallback, int carModel = -1)
        {
            var graph = graphQuery.GetSingleton<PathGraphSystem.Singleton>();
            var resolver = resolverQuery.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();
            ref var settings = ref settingsQuery.GetSingleton<TrafficSettingsConfigBlobReference>().Reference.Value;
            var path = spawnParams.GlobalPathIndex;
            // The target waypoint gives the lane speed limit, the first destination and the
            // distance still to drive.
            var target = graph.GetPathNodeData(path, spawnParams.TargetWaypointIndex);
            var toTarget = math.distance(spawnParams.Position, target.Position);
            var pooled = OfModel(pooledQuery, carModel);
            var prefabs = OfModel(prefabQuery, carModel);
            // Pick order: the first pooled car of the model, else the next prefab in turn, else a
            // plain car of carArchetype; a carModel that no prefab matches also yields a plain
            // car.
            var car = pooled.Length > 0 ? pooled[0] : prefabs.Length > 0 ? EntityManager.Instantiate(prefabs[spawnedCount % prefabs.Length]) : EntityManager.CreateEntity(carArchetype);
            spawnedCount++;
            // A car made from a prefab also gets what a plain car has and its prefab lacks, and a car
            // the game destroyed gets back its traffic and driver tags.
            EntityManager.AddComponent(car, new ComponentTypeSet(carArchetype.GetComponentTypes().ToArray()));
            // Removing a component the car lacks does nothing, so these clear a dead-end state or
            // custom destination a reused car may still carry.
            EntityManager.RemoveComponent<TrafficNoTargetTag>(car);
            EntityManager.RemoveComponent<TrafficCustomDestinationComponent>(car);
            // Each driving-state record is set back to its zero value, so a pooled car keeps no
            // speed, steering, obstacle, lane-change, stuck or light data from before.
            EntityManager.SetComponentData(car, new TrafficStateComponent());
            EntityManager.SetComponentData(car, new VehicleInputReader());
            EntityManager.SetComponentData(car, new TrafficMovementComponent());
            EntityManager.SetComponentData(car, new TrafficObstacleComponent());
            EntityManager.SetComponentData(car, new TrafficTargetDirectionComponent());
            EntityManager.SetComponentData(car, new TrafficChangeLaneComponent());
            EntityManager.SetComponentData(car, new TrafficStuckInfoComponent());
            EntityManager.SetComponentData(car, new TrafficRaycastObstacleComponent());
            EntityManager.SetComponentData(car, new TrafficAtLightData());
            EntityManager.SetComponentEnabled<TrafficAtLightNodeTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficRaycastTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficCustomRaycastTargetTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficInitTag>(car, true);

            EntityManager.SetComponentData(car, LocalTransform.FromPositionRotation(spawnParams.Position, spawnParams.Rotation));
            EntityManager.SetComponentData(car, new SpeedComponent { LaneLimit = target.SpeedLimit });
            EntityManager.SetComponentData(car, new TrafficApproachDataComponent { ApproachSpeed = -1 });

            // When any matching prefab exists, the car keeps the speed settings and bounds it
            // brought along. Only in the plain case are they set from the settings blob and
            // CarExtents, and that includes a pooled car.
            if (prefabs.Length == 0)
            {
                EntityManager.SetComponentData(car, new TrafficSettingsComponent { MaxSpeed = settings.MaxCarSpeed, Acceleration = settings.Acceleration, BrakePower = settings.BrakePower });
                EntityManager.SetComponentData(car, new BoundsComponent { Extents = CarExtents });
            }
            EntityManager.SetComponentData(car, new TrafficPathComponent
            {
                CurrentGlobalPathIndex = path,
                LocalPathNodeIndex = spawnParams.TargetWaypointIndex,
                DestinationWayPoint = target.Position,
                PreviousDestination = graph.GetPathNodeData(path, math.max(spawnParams.TargetWaypointIndex - 1, 0)).Position,
                PathDirection = target.ForwardNodeDirectionType,
            });
            EntityManager.SetComponentData(car, new TrafficDestinationComponent
            {
                CurrentNode = spawnParams.NodeEntity,
                DestinationNode = resolver.TryToGetConnectedNode(path),
                Destination = graph.GetEndPosition(path),
                NextGlobalPathIndex = -1,
                DistanceToWaypoint = toTarget,
                DistanceToEndOfPath = toTarget + graph.GetPathData(path).PathLength - PathDistance(graph, path, spawnParams.TargetWaypointIndex),
            });

            // Switching PooledEventTag off moves the car out of pooledQuery and into drivingQuery;
            // the request, lane-change and trigger tags start off, and TrafficDefaultTag starts
            // on.
            EntityManager.SetComponentEnabled<PooledEventTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficIdleTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficSwitchTargetNodeRequestTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficNextTrafficNodeRequestTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficBackwardMovementTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficChangingLaneEventTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficDefaultTag>(car, true);
            EntityManager.SetComponentEnabled<TrafficEnteringTriggerNodeTag>(car, false);
            EntityManager.SetComponentEnabled<TrafficEnteredTriggerNodeTag>(car, false);
            // customInitIndex travels in the tag, and the tag is enabled only when spawnCallback
            // asks for the report.
            EntityManager.SetComponentData(car, new TrafficSpawnCallbackTag { HashID = spawnParams.customInitIndex });
            EntityManager.SetComponentEnabled<TrafficSpawnCallbackTag>(car, spawnCallback);

            // Without a behaviour config, or with CustomBehavior off, no behaviour components are
            // added here, and a reused car keeps whatever it already carried.
            if (behaviorQuery.TryGetSingleton<TrafficBehaviorConfigReference>(out var behaviorConfig) && behaviorConfig.Config.Value.CustomBehavior)
            {
                EntityManager.AddComponent<TrafficBehaviorInitTag>(car);
                EntityManager.AddComponent<TrafficBehaviorComponent>(car);
                EntityManager.SetComponentEnabled<TrafficBehaviorInitTag>(car, true);
            }

            // With avoidance support a car carries its avoidance state, started afresh.
            if (generalSettingsQuery.TryGetSingleton<TrafficGeneralSettingsReference>(out var generalSettings) && generalSettings.Config.Value.AvoidanceSupport)
            {
                EntityManager.AddComponent(car, new ComponentTypeSet(typeof(TrafficAvoidanceComponent), typeof(TrafficAvoidanceTag)));
                EntityManager.SetComponentData(car, new TrafficAvoidanceComponent());
                EntityManager.SetComponentEnabled<TrafficAvoidanceTag>(car, false);
            }

            return car;
        }

        /// <summary>
        /// With carModel below 0, every car except trains qualifies; with a model given, cars of
        /// that model and cars with no model record qualify. The Temp native array is copied to a
        /// managed array so LINQ can filter it.
        /// </summary>
        private Entity[] OfModel(EntityQuery query, int carModel)
        {
            return query.ToEntityArray(Unity.Collections.Allocator.Temp).ToArray().Where(car => carModel < 0
                ? !EntityManager.HasComponent<Train.TrainTag>(car)
                : !EntityManager.HasComponent<CarModelComponent>(car) || EntityManager.GetComponentData<CarModelComponent>(car).Value == carModel).ToArray();
        }

        /// <summary>
        /// The length of the path up to its route node nodeIndex.
        /// </summary>
        private static float PathDistance(in PathGraphSystem.Singleton graph, int path, int nodeIndex)
        {
            var nodes = graph.GetRouteNodes(path);
            var distance = 0f;

            // Sums straight segments from node 0 up to nodeIndex: nodes at (0,0,0), (3,0,4) and
            // (3,0,10) give 5 + 6 = 11 for index 2, while index 0 gives 0.
            for (int i = 1; i <= nodeIndex; i++)
            {
                distance += math.distance(nodes[i - 1].Position, nodes[i].Position);
            }

            return distance;
        }
    }
}
