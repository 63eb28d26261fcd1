/*
 * Manages user-placed vehicles in the DOTS traffic simulation. It finds lane points near world
 * positions through a quadtree, picks the cheapest start and end lane pair over the path graph,
 * and asks TrafficSpawnerSystem to spawn an entity. Each vehicle's spawn context waits in
 * _spawnContext until the OnSpawn coroutine registers the entity in _spawnedVehicles. Routing then
 * goes through trafficCustomPathService, whose status events clear idle states, raise arrival
 * callbacks and toggle collision. Early spawns split spawning into BeginEarlySpawn and a later
 * handover, tracked by several sets so either order works. Reachability queries need the graph
 * view that Init builds, and most ECS structural changes are queued on EcsRequestManager with
 * existence rechecks.
 */
using DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.DotsCity.ThirdParty.DormeLin.PathRender.Components;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;


namespace Rentanix.DotsCity.ThirdParty.DormeLin {
    public partial class MapPathfindingManager : MonoBehaviour {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null before the component wakes and
        /// after it is destroyed.
        /// </summary>
        public static MapPathfindingManager Instance { get; private set; }

        /// <summary>
        /// Reads the spawner system resolved in Awake, so it can only be read after Awake has run.
        /// </summary>
        public bool IsLoaded => _trafficSpawnerSystem.InitialSpawned;

        /// <summary>
        /// Vehicle ID to entity. OnSpawn adds an entry only after the entity is fully set up, so a
        /// missing ID means either never spawned or still pending in _spawnContext. Most public
        /// per-ID operations do nothing for a pending vehicle.
        /// </summary>
        private readonly Dictionary<int, Entity> _spawnedVehicles = new Dictionary<int, Entity>();
        private readonly Dictionary<int, Entity> _soundEntities = new Dictionary<int, Entity>();
        /// <summary>
        /// EnableCollision returns early for these entities, so only EnableCollisionPermanently,
        /// which removes the entity first, can give them their bounds back.
        /// </summary>
        private readonly HashSet<Entity> _disabledCollisionPermanently = new HashSet<Entity>();
        /// <summary>
        /// Pending spawn per vehicle ID, from the spawn request until OnSpawn removes it. An
        /// endNodeEntity of Entity.Null tells OnSpawn to make the vehicle free-roaming instead of
        /// routing it. A pending ID with no entry here is what makes OnSpawn return the entity to
        /// the pool.
        /// </summary>
        private readonly Dictionary<int, (Entity startNodeEntity, Entity endNodeEntity, float3 destination, float3 initialPosition, Transform transform, Vector3 boundsCenter, Vector3 boundsSize, LanePoint straightPath)> _spawnContext = new Dictionary<int, (Entity startNodeEntity, Entity endNodeEntity, float3 destinationPosition, float3 initialPosition, Transform transform, Vector3 boundsCenter, Vector3 boundsSize, LanePoint straightPath)>();
        /// <summary>
        /// One path status handler per entity, so SetDestination can unsubscribe the previous
        /// handler before subscribing a new one. The entry is removed when the path reports
        /// Complete.
        /// </summary>
        private readonly Dictionary<Entity, Action<Entity, PathStatus>> _pathStatusHandlers = new Dictionary<Entity, Action<Entity, PathStatus>>();
        /// <summary>
        /// Bounds saved by DisableCollision when it strips BoundsComponent. EnableCollision adds
        /// them back and then forgets the entry; an overwrite keeps only the latest saved bounds.
        /// </summary>
        private readonly Dictionary<Entity, BoundsComponent> _boundsComponents = new Dictionary<Entity, BoundsComponent>();
        /// <summary>
        /// IDs that asked for special driving rights before their entity was registered. OnSpawn
        /// applies the rights and removes the ID.
        /// </summary>
        private readonly HashSet<int> _enableSpecialDrivingRightsVehicleIds = new HashSet<int>();

        /// <summary>
        /// Lane point to the time it was last used as a spawn start. ShoudLanePointBeIgnored uses
        /// it to block that point, and nearby points on the same path, for a while.
        /// </summary>
        private readonly Dictionary<LanePoint, DateTime> _recentlySpawnedLanePoints = new Dictionary<LanePoint, DateTime>();

        // Handover data (transform and bounds) stored by BeginEarlySpawn for a vehicle whose
        // exit-position handover has not happened yet.
        private readonly Dictionary<int, (Transform exitTransform, Vector3 boundsCenter, Vector3 boundsSize)> _earlySpawnHandoverData = new Dictionary<int, (Transform exitTransform, Vector3 boundsCenter, Vector3 boundsSize)>();

        // Entities whose path status (PathStatus.Found) arrived before the early spawn handover;
        // the handover then clears the idle state directly.
        private readonly HashSet<Entity> _earlySpawnPathReady = new HashSet<Entity>();

        // Entities whose early spawn handover ran before PathStatus.Found was reported;
        // the status handler in SetDestination clears the idle state when it fires.
        private readonly HashSet<Entity> _earlySpawnActivateOnPath = new HashSet<Entity>();

        // Per-vehicle (exitPosition, exitRotation, exitSpeed) captured by TryActivateEarlySpawn before OnSpawn
        // registered the entity. OnSpawn consumes the entry and runs the handover once it does.
        private readonly Dictionary<int, (Vector3 exitPosition, Quaternion exitRotation, float exitSpeed)> _pendingEarlySpawnActivations = new Dictionary<int, (Vector3, Quaternion, float)>();

        // Vehicle IDs spawned within 1 m of their destination; OnDestinationReached is deferred to OnSpawn.
        private readonly HashSet<int> _immediateArrivalIds = new HashSet<int>();

        // Forward-reachable GPI sets per source GPI, used by DoesPathExist. Cleared on graph rebuild.
        private readonly Dictionary<int, HashSet<int>> _forwardReachabilityCache = new Dictionary<int, HashSet<int>>();

        // Memo of the best end lane point per (start lane point, end options) for TryFindBestPath,
        // with the rest-of-path and end costs. Cleared on graph rebuild.
        private readonly BestLanePairCache _bestLanePairCache = new BestLanePairCache(1024);

        /// <summary>
        /// SetDestination casts this to EntityCustomPathServiceBase to subscribe to status events,
        /// so the assigned instance must derive from that type or the cast throws
        /// InvalidCastException.
        /// </summary>
        [SerializeField]
        public TrafficCustomPathService trafficCustomPathService;

        // Minimum path length for switching onto parallel paths; updated from the change-lane config in Init.
        public static float switchLaneDistance = 2f;

        /// <summary>
        /// Resolved from the default world in Awake when not already set.
        /// </summary>
        private TrafficSpawnerSystem _trafficSpawnerSystem;
        /// <summary>
        /// Taken from the default injection world in Awake; every component read and write in this
        /// class goes through it.
        /// </summary>
        private EntityManager _entityManager;
        /// <summary>
        /// Copy of the path graph singleton. EnsureGraph re-queries it when IsCreated reports
        /// false, but that does not rebuild the graph view or the lane point cache.
        /// </summary>
        private PathGraphSystem.Singleton _graph;

        /// <summary>
        /// Default injection world captured in Awake.
        /// </summary>
        private World _world;

        /// <summary>
        /// Lane points grouped by road ID, filled by BuildLanePointCache. It stays null until then;
        /// every lookup helper builds it on demand, and OnDestroy sets it back to null.
        /// </summary>
        private Dictionary<string, List<LanePoint>> _cachedLanePoints;
        /// <summary>
        /// Lane points keyed by their 2D (x, z) position. Queries take axis-aligned rectangles, so
        /// every radius search here is really a square search.
        /// </summary>
        private DynamicQuadtree<LanePoint> _lanePointQuadtree;

        /// <summary>
        /// Compressed adjacency over global path indices: the successors of node g are
        /// Adj[Offsets[g]] up to but excluding Adj[Offsets[g + 1]]. Built by Init and disposed in
        /// Init, OnDisable and OnDestroy.
        /// </summary>
        private global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.GraphView _graphView;

        /// <summary>
        /// Raised with the vehicle ID on PathStatus.Complete, on a spawn or move that starts within
        /// 1 m of the destination, and by MoveVehicle when the vehicle is already within 1 m.
        /// </summary>
        public Action<int> OnDestinationReached;
        /// <summary>
        /// Raised with the vehicle ID on PathStatus.Approaching, and together with
        /// OnDestinationReached when a vehicle starts within 1 m of its destination.
        /// </summary>
        public Action<int> OnDestinationNearlyReached;
        /// <summary>
        /// Raised by OnSpawn for normal spawns and by PerformEarlySpawnActivation for early spawns,
        /// so each vehicle gets it once, after its GameObject follows the entity.
        /// </summary>
        public Action<Entity, int> OnVehicleEntityCreated;
        /// <summary>
        /// Dispatched to the main thread from DestroyVehicle's queued request, also when the entity
        /// no longer exists. It is not raised for a vehicle that was still pending.
        /// </summary>
        public Action<int> OnVehicleEntityDestroyed;

        /// <summary>
        /// Multiplied by TimeManager.StandardTimeScaleFactor before it is compared with the time
        /// elapsed since a lane point's last spawn.
        /// </summary>
        public const float LanePointSpawnBlockedSeconds = 5f;
        /// <summary>
        /// Distance in world units: a lane point on the same path as a recently used one is blocked
        /// when closer than this.
        /// </summary>
        public const float LanePointSpawnBlockedDistance = 10f;

        /// <summary>
        /// Each OnSpawn coroutine runs on this component, so it must stay active while spawns are
        /// pending; Unity stops a MonoBehaviour's coroutines when it is disabled or destroyed.
        /// </summary>
        private void Awake() {
            new LanePoint();
            _world = World.DefaultGameObjectInjectionWorld;
            _entityManager = _world.EntityManager;

            if (_trafficSpawnerSystem == null)
                _trafficSpawnerSystem = _world.GetOrCreateSystemManaged<TrafficSpawnerSystem>();

            // Every spawned entity gets its own OnSpawn coroutine, which finishes the setup at the
            // end of the frame.
            TrafficSpawnerCallbackSystem.RegisterSystem().OnSpawn += (entity) => { StartCoroutine(OnSpawn(entity)); };
            PathHashMapSystem.Register();
            
            Instance = this;
        }

        private void Update() {

        }

        // Builds the path graph, lane point cache and graph view for the current road network
        public void Init() {
            // Reads the change-lane config only when its singleton exists. For a
            // MinChangeLaneOffset of 3, switchLaneDistance becomes 4; on an exception the value is
            // logged and the previous distance, 2 by default, is kept.
            try {
                var em = World.DefaultGameObjectInjectionWorld.EntityManager;
                var query = em.CreateEntityQuery(typeof(TrafficChangeLaneConfigReference));
                if (!query.IsEmptyIgnoreFilter) {
                    var changeLaneDataConfigReference = query.GetSingleton<TrafficChangeLaneConfigReference>();
                    switchLaneDistance = changeLaneDataConfigReference.Config.Value.MinChangeLaneOffset + 1;
                }
            } catch (Exception e) {
                UnityEngine.Debug.LogException(e);
            }

            // The order matters: the graph is read first, the lane cache is built from the current
            // road network, and the graph view is then derived from the fresh graph.
            CreateGraph();
            BuildLanePointCache();
            // Disposes the old persistent view before replacing it, so each rebuild does not leave
            // the previous allocation alive.
            if(_graphView.IsCreated)
                _graphView.Dispose();
            _graphView = BuildGraphView(_graph, Allocator.Persistent, 0.5f);

            // Pair cache is keyed by (GPI, endSet) — no spatial invariant across road rebuilds. Flush.
            _bestLanePairCache.Clear();

            // Reachability cache is keyed by source GPI; invalidate on graph rebuild so removed/re-IDed
            // paths can't leak stale sets.
            _forwardReachabilityCache.Clear();
        }

        // Rebuilds the graph for a new road network and re-routes all spawned vehicles
        public void ResetRoadNetwork(NativeHashSet<Entity> entities) {
            // Rebuilds everything through Init, then re-routes each registered vehicle towards the
            // last node of its fixed route. The entity set is only disposed, so the caller hands
            // over ownership and must not use it afterwards.
            Init();
            // Finishes running jobs before ResetVehicle reads buffers and components on the main
            // thread.
            _entityManager.CompleteAllTrackedJobs();
            // Iterates over a snapshot of the registered entities rather than over the live
            // dictionary.
            foreach (var item in _spawnedVehicles.Values.ToList()) {
                ResetVehicle(item);
            }

            entities.Dispose();
        }

        // Call when vehicle is selected to show its path
        public void ShowPath(int vehicleId) {
            // Does nothing for unknown or still pending IDs. The tag is added later through the
            // request queue, which is why the entity's existence is checked again when the request
            // runs.
            if (!_spawnedVehicles.TryGetValue(vehicleId, out var entity)) return;

            EcsRequestManager.Instance.Enqueue(commandBuffer =>
            {
                if (!_entityManager.Exists(entity))
                {
                    UnityEngine.Debug.LogError($"Entity not found: Show path {vehicleId}");
                    return;
                }
                commandBuffer.AddComponent<ShowPathTag>(entity);
            }); 
        }

        // Call when vehicle is deselected to hide its path
        public void HidePath(int vehicleId) {
            // Same rule as ShowPath: only registered vehicles are handled.
            if (!_spawnedVehicles.TryGetValue(vehicleId, out var entity)) return;
            HidePath(entity);
        }

        // Overload taking the entity directly
        private void HidePath(Entity entity) {
            // The tag is removed only if it is present when the queued request runs, so hiding a
            // path that was never shown is harmless.
            EcsRequestManager.Instance.Enqueue(commandBuffer =>
            {
                if (!_entityManager.Exists(entity))
                {
                    UnityEngine.Debug.LogError("Entity not found: Hide path");
                    return;
                }

                if (_entityManager.HasComponent<ShowPathTag>(entity))
                {
                    commandBuffer.RemoveComponent<ShowPathTag>(entity);
                }
            });
        }

        /// <summary>
        /// GetSingleton throws when the query matches no entity or more than one, so this requires
        /// exactly one path graph singleton in the world.
        /// </summary>
        public void CreateGraph() {
            _graph = _entityManager.CreateEntityQuery(typeof(Rentanix.DotsCity.Simulation.Road.PathGraphSystem.Singleton))
                .GetSingleton<Rentanix.DotsCity.Simulation.Road.PathGraphSystem.Singleton>();
        }

        // Pre-spawns a vehicle at a base entrance; its exit-position handover happens later via TryActivateEarlySpawn.
        // Returns false when the vehicle is already tracked or no valid path is found.
        public bool BeginEarlySpawn(int vehicleId,
            List<Vector3> baseEntrances,
            float3 destinationPosition,
            Transform vehicleTransform,
            Vector3 boundsCenter,
            Vector3 boundsSize) {
            // Splits spawning in two: this call finds a route from the base entrances and requests
            // the entity, and TryActivateEarlySpawn later places it at the exit. Starts are
            // searched from 1 m outward in 5 m steps up to 500 m, including recently used lane
            // points. Lane points at the start of a road are tried first and all starts second;
            // when both searches fail, nothing is stored and false is returned.
            EnsureGraph();

            // Vehicle already active or already pending — nothing to do.
            if (_spawnedVehicles.ContainsKey(vehicleId) || _spawnContext.ContainsKey(vehicleId)) return false;

            // Collect start options from all base entrances.
            List<LanePoint> allStart = new List<LanePoint>();
            // Start options from every entrance go into one pool, so the cheapest route over all
            // entrances wins.
            foreach (var be in baseEntrances)
                allStart.AddRange(FindAllLanePoints(be, initialRadius: 1f, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 5f));

            List<LanePoint> allEnd = FindAllLanePoints(destinationPosition, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 5f);

            // Prefer lane points at the start of a road; fall back to all start options.
            List<LanePoint> bestStartPool = GetBestStartRoadPoints(allStart);

            // The second search runs only when the road-start pool gave no path, which includes
            // the case of an empty pool.
            if (!TryFindBestPath(bestStartPool, allEnd, out var straightPath, out var bestPath)
                && !TryFindBestPath(allStart, allEnd, out straightPath, out bestPath)) {
                return false;
            }

            // Store handover data before spawning so OnSpawn can access it synchronously.
            _earlySpawnHandoverData[vehicleId] = (vehicleTransform, boundsCenter, boundsSize);

            // Blocks this start lane point, and close points on its path, for other spawns that
            // skip recently used points.
            MarkRecentlySpawned(straightPath);

            // The spawn parameters place the agent on the start lane point's local path at its
            // normalized position along that path.
            TrafficSpawnParams spawnParams = Rentanix.DotsCity.Simulation.Traffic.TrafficSpawnUtils.GetSpawnParams(
                ref _graph,
                _entityManager,
                straightPath.StartNodeEntity,
                startTrafficAgentLocation: LocationType.InitTransform,
                customInitType: TrafficCustomInitType.FollowTarget,
                defaultCustomInitIndex: straightPath.LocalPathIndex,
                defaultNormalizedPoint: straightPath.NormalizedPosition);

            // Replaces the default index with the vehicle ID. OnSpawn looks the context up by the
            // entity's TrafficSpawnCallbackTag.HashID and treats that value as the vehicle ID.
            spawnParams.customInitIndex = vehicleId;

            // The context must exist before Spawn, because OnSpawn returns the entity of an ID
            // with no context to the pool.
            _spawnContext.Add(vehicleId, (straightPath.StartNodeEntity, bestPath.EndNodeEntity, bestPath.Position, straightPath.Position, vehicleTransform, boundsCenter, boundsSize, straightPath));
            // OnSpawn sees the handover data and leaves the GameObject unlinked and idle until the
            // handover.
            _trafficSpawnerSystem.Spawn(spawnParams, true);
            return true;
        }

        // Moves an early-spawned vehicle to the exit position and hands it over to the traffic system.
        // Deferred until OnSpawn when the entity is not registered yet.
        public bool TryActivateEarlySpawn(int vehicleId, Vector3 exitPosition, Quaternion exitRotation, float exitSpeed) {
            // Returns false when no early spawn is waiting for a handover: it never began, it was
            // already activated, or DestroyVehicle cleared it. A deferred activation still returns
            // true.
            if (!_earlySpawnHandoverData.ContainsKey(vehicleId)) return false;

            // A vehicle is missing from _spawnedVehicles until OnSpawn has run, so calling this
            // right after BeginEarlySpawn usually takes this branch.
            if (!_spawnedVehicles.TryGetValue(vehicleId, out var entity)) {
                // OnSpawn hasn't registered the entity yet — defer handover until it does.
                _pendingEarlySpawnActivations[vehicleId] = (exitPosition, exitRotation, exitSpeed);
                UnityEngine.Debug.Log($"TryActivateEarlySpawn called before OnSpawn completed — deferring activation.");
                return true;
            }

            // The handover data was removed only here or in DestroyVehicle, so the check above
            // guarantees the handover has not run yet.
            PerformEarlySpawnActivation(vehicleId, entity, exitPosition, exitRotation, exitSpeed);
            return true;
        }

        /// <summary>
        /// Runs at most once per vehicle, because it consumes the handover entry and any pending
        /// activation before doing anything else.
        /// </summary>
        private void PerformEarlySpawnActivation(int vehicleId, Entity entity, Vector3 exitPosition, Quaternion exitRotation, float exitSpeed) {
            if (!_earlySpawnHandoverData.TryGetValue(vehicleId, out var handoverData)) return;
            _earlySpawnHandoverData.Remove(vehicleId);
            _pendingEarlySpawnActivations.Remove(vehicleId);

            // Place the ECS entity at the exit, projected 1.5 fixed steps ahead at the exit speed.
            float3 forwardProj = math.mul((quaternion)exitRotation, math.forward()) * (exitSpeed * Time.fixedDeltaTime);
            // The entity is placed 1.5 fixed steps ahead of the exit. For example, 10 m/s with a
            // fixed step of 0.02 s gives 0.2 m per step, so the entity starts 0.3 m past the exit.
            float3 entityHandoverPos = (float3)exitPosition + 1.5f * forwardProj;
            SetPosition(entity, entityHandoverPos, exitRotation);

            // Move the GameObject to the exit and seed the interpolation so it moves from there
            // towards the entity position, then re-enable copying the transform.
            handoverData.exitTransform.SetPositionAndRotation(exitPosition, exitRotation);
            // Interpolating from the exit to the entity position lets the visible vehicle glide
            // forward instead of jumping the 1.5 steps.
            _entityManager.SetComponentData(entity, new InterpolateTransformDataNoPhysics {
                PreviousPosition = exitPosition,
                PreviousRotation = exitRotation,
                CurrentPosition  = entityHandoverPos,
                CurrentRotation  = exitRotation
            });
            // The component was added disabled by OnSpawn; enabling it here is what makes the
            // GameObject follow the entity from now on.
            _entityManager.SetComponentEnabled<CopyTransformToGameObject>(entity, true);

            // If the path status already arrived, clear the idle state now.
            // Otherwise the status handler in SetDestination clears it when the path is ready.
            if (_earlySpawnPathReady.Remove(entity)) {
                // The path was already found, so nothing else will clear the idle state.
                _entityManager.RemoveIdleState(entity, TrafficIdleState.FirstFrameActivate);
            }
            else {
                // The handler created in SetDestination with deferActivation set consumes this
                // entry when PathStatus.Found arrives.
                _earlySpawnActivateOnPath.Add(entity);
            }

            // Carry the exit speed over to the entity.
            SetVehicleSpeed(entity, exitSpeed, exitPosition);
            // Early spawns raise the creation event here rather than in OnSpawn, once the
            // GameObject is at the exit and follows the entity.
            OnVehicleEntityCreated?.Invoke(entity, vehicleId);
        }

        // Returns the start lane point position of the best path from a base entrance towards destinationPosition,
        // or the first start option when no path is found.
        public Vector3? GetFirstRoadPosition(List<Vector3> baseEntrances, float3 destinationPosition) {
            // Runs the same two-stage search as BeginEarlySpawn but spawns nothing and marks no
            // lane point as used. It returns null only when no entrance produced any lane point.
            EnsureGraph();

            List<LanePoint> allStart = new List<LanePoint>();
            foreach (var be in baseEntrances)
                allStart.AddRange(FindAllLanePoints(be, initialRadius: 1f, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 5f));

            List<LanePoint> allEnd = FindAllLanePoints(destinationPosition, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 5f);
            List<LanePoint> bestStartPool = GetBestStartRoadPoints(allStart);

            // Only the start lane point's position is used; the chosen end is discarded.
            if (TryFindBestPath(bestStartPool, allEnd, out var straightPath, out _))
                return straightPath.Position;

            if (TryFindBestPath(allStart, allEnd, out straightPath, out _))
                return straightPath.Position;

            // With no path at all, the first start option is returned, which is simply the first
            // lane point found near the first entrance that had one.
            return allStart.FirstOrDefault()?.Position;
        }

        /// <summary>
        /// Keeps lane points that have a road ID and sit at local waypoint 0, the first waypoint of
        /// their path. An empty result makes TryFindBestPath return false, so callers fall back to
        /// the full list.
        /// </summary>
        private List<LanePoint> GetBestStartRoadPoints(List<LanePoint> allLanePoints) {
            return allLanePoints
                .Where(option => option.RoadId != "" && option.LocalWaypointIndex == 0)
                .ToList();
        }

        /// <summary>
        /// A registered vehicle is re-routed with MoveVehicle, and the base entrances, position and
        /// rotation are then ignored. Otherwise the vehicle spawns at currentPosition and
        /// currentRotation. A false return can still mean a spawn happened, at the destination lane
        /// point, when no route was found.
        /// </summary>
        public bool SpawnVehicleAtBaseAndDriveToPosition(List<Vector3> baseEntrances,
                float3 destinationPosition,
                int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize,
                Vector3 currentPosition, Quaternion currentRotation) {
            EnsureGraph();

            // A vehicle that is still pending is not registered, so it goes on to SpawnViaPath,
            // which updates its pending context instead of spawning a second entity.
            if (_spawnedVehicles.ContainsKey(vehicleId)) {
                return MoveVehicle(vehicleId, destinationPosition);
            }

            // Unlike BeginEarlySpawn, these start options skip lane points blocked by a recent
            // spawn, so two vehicles leaving the same base do not share a start point.
            List<LanePoint> allStart = new List<LanePoint>();
            foreach (var be in baseEntrances)
                allStart.AddRange(FindAllLanePoints(be, initialRadius: 1f, maxRadius: 500f, ignoreRecentlySpawned: true, radiusStep: 5f));
            List<LanePoint> allEnd = FindAllLanePoints(destinationPosition, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 5f);

            return SpawnViaPath(allStart, allEnd, vehicleId, vehicleTransform, boundsCenter, boundsSize, currentPosition, currentRotation, true);
        }

        /// <summary>
        /// Chooses a start on a lane that drives towards the base and whose start node is farthest
        /// from it, so the vehicle approaches the base from a distance. The destination lane points
        /// are those around the entrance. The transform is not moved here.
        /// </summary>
        public bool SpawnVehicleNearBaseAndDriveToBase(float3 baseEntrance,
                int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize) {
            EnsureGraph();

            // Registered vehicles are only re-routed to the base.
            if (_spawnedVehicles.ContainsKey(vehicleId)) {
                return MoveVehicleToBase(vehicleId, new List<Vector3>() { baseEntrance });
            }

            // Searches from 1.5 m outward in the default 5 m steps, without adding the other lanes
            // of the same road.
            List<LanePoint> lanePoints = FindAllLanePoints(baseEntrance, searchAdditionalNearPoints: false, initialRadius: 1.5f, ignoreRecentlySpawned: false);
            // Drops lane points without both nodes, and those whose start node is at least as
            // close to the base as their end node, keeping only lanes that head towards the base.
            lanePoints.RemoveAll(endOption => {
                if (endOption.StartNodeEntity == Entity.Null || endOption.EndNodeEntity == Entity.Null) return true;

                float3 startPosEntity = _entityManager.GetComponentData<LocalTransform>(endOption.StartNodeEntity).Position;
                float3 endPosEntity = _entityManager.GetComponentData<LocalTransform>(endOption.EndNodeEntity).Position;

                return Vector3.Distance(startPosEntity, baseEntrance) <= Vector3.Distance(endPosEntity, baseEntrance);
            });

            // When no lane heads towards the base, the unfiltered list is used again as
            // destination options.
            if (lanePoints.Count == 0) {
                lanePoints = FindAllLanePoints(baseEntrance, searchAdditionalNearPoints: false, initialRadius: 1.5f, ignoreRecentlySpawned: false);
            }

            // For each road near the base, at most one start lane point is collected, taken from
            // all of that road's cached lane points.
            List<LanePoint> roadPoints = new List<LanePoint>();
            foreach (LanePoint lanePoint in lanePoints) {
                if (!string.IsNullOrEmpty(lanePoint.RoadId) && _cachedLanePoints.TryGetValue(lanePoint.RoadId, out var polylines)) {
                    LanePoint farthestLanePoint = null;
                    float farthestStartDistance = -1;

                    foreach (var polyline in polylines) {
                        if (polyline.StartNodeEntity == Entity.Null || polyline.EndNodeEntity == Entity.Null) continue;

                        float3 startPosEntity = _entityManager.GetComponentData<LocalTransform>(polyline.StartNodeEntity).Position;
                        float3 endPosEntity = _entityManager.GetComponentData<LocalTransform>(polyline.EndNodeEntity).Position;

                        float startDistanceToBaseEntrance = Vector3.Distance(startPosEntity, baseEntrance);
                        float endDistanceToBaseEntrance = Vector3.Distance(endPosEntity, baseEntrance);

                        // Skips lanes whose start is not farther from the base than their end,
                        // which includes lanes whose two nodes are equally far away.
                        if (startDistanceToBaseEntrance <= endDistanceToBaseEntrance) continue;

                        // Keeps the lane whose start node is the farthest from the base among
                        // lanes heading towards it.
                        if (startDistanceToBaseEntrance > farthestStartDistance) {
                            farthestStartDistance = startDistanceToBaseEntrance;
                            farthestLanePoint = polyline;
                        }
                    }

                    // Two nearby lane points on the same road would pick the same farthest lane
                    // point, so duplicates are skipped.
                    if (farthestLanePoint != null && !roadPoints.Contains(farthestLanePoint)) {
                        roadPoints.Add(farthestLanePoint);
                    }
                }
            }

            // Only lane points whose road ID is exactly the empty string are removed here.
            roadPoints.RemoveAll(startOption => {
                return startOption.RoadId == "";
            });

            lanePoints.RemoveAll(endOption => {
                return endOption.RoadId == "";
            });

            // Both lists fall back to a fresh search when filtering emptied them; the start
            // fallback also adds the other lanes of the same road.
            if (lanePoints.Count == 0) {
                lanePoints = FindAllLanePoints(baseEntrance, searchAdditionalNearPoints: false, initialRadius: 1.5f, ignoreRecentlySpawned: false);
            }

            if (roadPoints.Count == 0) {
                roadPoints = FindAllLanePoints(baseEntrance, initialRadius: 1.5f, ignoreRecentlySpawned: false);
            }

            // With setStartLocation false the transform stays where the caller put it; OnSpawn
            // later moves it to the entity's position.
            return SpawnViaPath(roadPoints, lanePoints, vehicleId, vehicleTransform, boundsCenter, boundsSize, setStartLocation: false);
        }

        /// <summary>
        /// Spawns near spawnPosition and routes to whichever base entrance is cheapest to reach.
        /// Start options skip recently used lane points and include the other lanes of the same
        /// road; end options are searched from 1 m around each entrance.
        /// </summary>
        public bool SpawnVehicleAndDriveToBase(float3 spawnPosition, List<Vector3> baseEntrances,
                int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize) {
            EnsureGraph();

            // Registered vehicles are only re-routed to the base.
            if (_spawnedVehicles.ContainsKey(vehicleId)) {
                return MoveVehicleToBase(vehicleId, baseEntrances);
            }

            List<LanePoint> startOptions = FindAllLanePoints(spawnPosition, searchAdditionalNearPoints: true);
            List<LanePoint> endOptions = new List<LanePoint>();
            foreach (var be in baseEntrances)
                endOptions.AddRange(FindAllLanePoints(be, initialRadius: 1f, ignoreRecentlySpawned: false));

            // As with the other spawn methods, false can still mean the vehicle spawned, at a
            // destination lane point, because no route was found.
            return SpawnViaPath(startOptions, endOptions, vehicleId, vehicleTransform, boundsCenter, boundsSize);
        }

        // Spawns a vehicle at the nearest lane point without a destination (free-roaming traffic)
        public bool SpawnVehicle(float3 spawnPosition, int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize) {
            // Spawns free-roaming traffic at the nearest lane point that is not blocked by a
            // recent spawn. The context has no end node and a zero destination, which OnSpawn
            // reads as "no target": it adds TrafficNoTargetTag and disables collision.
            EnsureGraph();

            // The nearest-point search grows from 2 m by doubling and stops after 64 m, so false
            // means no unblocked lane point within that square.
            LanePoint nearest = FindNearestLanePointWithNode(spawnPosition);
            if (nearest == null) return false;

            MarkRecentlySpawned(nearest);

            TrafficSpawnParams spawnParams = Rentanix.DotsCity.Simulation.Traffic.TrafficSpawnUtils.GetSpawnParams(
                ref _graph,
                _entityManager,
                nearest.StartNodeEntity,
                startTrafficAgentLocation: LocationType.InitTransform,
                customInitType: TrafficCustomInitType.FollowTarget,
                defaultCustomInitIndex: nearest.LocalPathIndex,
                defaultNormalizedPoint: nearest.NormalizedPosition);

            spawnParams.customInitIndex = vehicleId;

            // The GameObject is placed on the lane point now; OnSpawn moves it again to the
            // entity's final transform.
            vehicleTransform.position = nearest.Position;
            vehicleTransform.rotation = nearest.Rotation;

            // If a spawn for this ID is still pending (_spawnContext is not empty until OnSpawn fires),
            // update its context instead of spawning a duplicate.
            if (_spawnContext.ContainsKey(vehicleId)) {
                // A pending spawn keeps its single entity; OnSpawn reads the context only after
                // the end of the frame, so it picks up this replacement.
                _spawnContext[vehicleId] = (nearest.StartNodeEntity, Entity.Null, float3.zero, nearest.Position, vehicleTransform, boundsCenter, boundsSize, nearest);
            }
            else {
                _spawnContext.Add(vehicleId, (nearest.StartNodeEntity, Entity.Null, float3.zero, nearest.Position, vehicleTransform, boundsCenter, boundsSize, nearest));
                _trafficSpawnerSystem.Spawn(spawnParams, true);
            }

            return true;
        }

        /// <summary>
        /// Spawns near spawnPosition and routes to destinationPosition. Registered vehicles are
        /// re-routed instead, and pending ones have their context replaced by SpawnViaPath.
        /// </summary>
        public bool SpawnVehicleAndDriveToPosition(float3 spawnPosition,
                float3 destinationPosition,
                int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize) {
            EnsureGraph();

            if (_spawnedVehicles.ContainsKey(vehicleId)) {
                return MoveVehicle(vehicleId, destinationPosition);
            }

            // Start options skip recently used lane points, while end options keep them, since a
            // destination does not compete with other spawns.
            List<LanePoint> allStart = FindAllLanePoints(spawnPosition, searchAdditionalNearPoints: true);
            List<LanePoint> allEnd = FindAllLanePoints(destinationPosition, ignoreRecentlySpawned: false);

            return SpawnViaPath(allStart, allEnd, vehicleId, vehicleTransform, boundsCenter, boundsSize);
        }

        /// <summary>
        /// Only the graph singleton is restored; the graph view and the caches are built by Init.
        /// </summary>
        private void EnsureGraph() {
            if(_graph.IsCreated() == false) {
                CreateGraph();
            }
        }


        // Overload where the exact start and end lane points are already known (no path search needed)
        private bool SpawnViaPath(LanePoint bestStart, LanePoint bestEnd, int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize,
                Vector3? currentPosition = null, Quaternion? currentRotation = null) {
            // Uses the given lane points as they are. The transform is placed at currentPosition
            // or at the start lane point, and the pending-context rule of the list overload
            // applies.
            vehicleTransform.position = currentPosition ?? bestStart.Position;
            vehicleTransform.rotation = currentRotation ?? bestStart.Rotation;

            // The start lane point is blocked for other spawns even when the transform is placed
            // elsewhere.
            MarkRecentlySpawned(bestStart);

            TrafficSpawnParams spawnParams = Rentanix.DotsCity.Simulation.Traffic.TrafficSpawnUtils.GetSpawnParams(
                ref _graph,
                _entityManager,
                bestStart.StartNodeEntity,
                startTrafficAgentLocation: LocationType.InitTransform,
                customInitType: TrafficCustomInitType.FollowTarget,
                defaultCustomInitIndex: bestStart.LocalPathIndex,
                defaultNormalizedPoint: bestStart.NormalizedPosition,
                currentPosition ,
                currentRotation);

            // OnSpawn looks the context up by this ID, so it must equal the key used in
            // _spawnContext.
            spawnParams.customInitIndex = vehicleId;

            // Only spawn a new entity if one doesn't already exist for this ID.
            if (_spawnContext.ContainsKey(vehicleId)) {
                // Spawn already pending (e.g. early spawn pre-allocated this ID) — update destination only.
                _spawnContext[vehicleId] = (bestStart.StartNodeEntity, bestEnd.EndNodeEntity, bestEnd.Position, currentPosition ?? bestStart.Position, vehicleTransform, boundsCenter, boundsSize, bestStart);
            }
            else {
                // A new entity is requested only when no spawn is pending for this ID; otherwise
                // the pending entity simply picks up the new context.
                _spawnContext.Add(vehicleId, (bestStart.StartNodeEntity, bestEnd.EndNodeEntity, bestEnd.Position, currentPosition ?? bestStart.Position, vehicleTransform, boundsCenter, boundsSize, bestStart));
                _trafficSpawnerSystem.Spawn(spawnParams, true);
            }

            return true;
        }

        // Picks the best path from explicit start/end lists, then spawns
        private bool SpawnViaPath(List<LanePoint> startOptions, List<LanePoint> endOptions, int vehicleId,
                Transform vehicleTransform,
                Vector3 boundsCenter, Vector3 boundsSize,
                Vector3? currentPosition = null, Quaternion? currentRotation = null,
                bool setStartLocation = true) {

            // The stopwatch only feeds the timing log below.
            Stopwatch stopwatch = Stopwatch.StartNew();
            stopwatch.Start();
            // Stays true unless the destination fallback is used, so callers can tell a routed
            // spawn from a spawn placed at the destination.
            bool straightResult = true;

            // When the search fails, both fallbacks set start and end to the same lane point. For
            // example, with currentPosition null, the initial position equals the destination,
            // SetDestination sees a distance of 0 m and queues an immediate arrival that OnSpawn
            // reports.
            if (!TryFindBestPath(startOptions, endOptions, out var bestStart, out var bestEnd)) {
                // With no destination options at all, the vehicle is placed on the first start
                // option and true is still returned; only an empty start list as well returns
                // false without spawning.
                if (endOptions.Count == 0) {
                    if (startOptions.Count == 0) return false;

                    // If we are unable to find a path, but we have a start option, we just set the vehicle to that location.
                    bestStart = startOptions.First();
                    bestEnd = startOptions.First();
                }
                else {
                    // With destination options but no route, the vehicle is spawned on the first
                    // destination lane point itself.
                    bestStart = endOptions.First();
                    bestEnd = endOptions.First();

                    straightResult = false;
                }
            }
            stopwatch.Stop();
            UnityEngine.Debug.Log($"Pathfinding took {stopwatch.ElapsedMilliseconds} ms for vehicle {vehicleId} from {bestStart.Position} to {bestEnd.Position}");
           
            // When false, the transform keeps its current pose; the spawn parameters still receive
            // currentPosition and currentRotation.
            if (setStartLocation) {
                vehicleTransform.position = currentPosition ?? bestStart.Position;
                vehicleTransform.rotation = currentRotation ?? bestStart.Rotation;
            }
            // Marks the chosen start even when it came from a fallback, so the point is blocked
            // for other spawns.
            MarkRecentlySpawned(bestStart);

            TrafficSpawnParams spawnParams = Rentanix.DotsCity.Simulation.Traffic.TrafficSpawnUtils.GetSpawnParams(
                ref _graph,
                _entityManager,
                bestStart.StartNodeEntity,
                startTrafficAgentLocation: LocationType.InitTransform,
                customInitType: TrafficCustomInitType.FollowTarget,
                defaultCustomInitIndex: bestStart.LocalPathIndex,
                defaultNormalizedPoint: bestStart.NormalizedPosition,
                currentPosition,
                currentRotation);

            spawnParams.customInitIndex = vehicleId;

            // Only spawn a new entity if one doesn't already exist for this ID.
            // MoveVehicle only covers vehicles in _spawnedVehicles (fully bootstrapped); a vehicle
            // that early-spawned to _spawnContext but isn't yet in _spawnedVehicles would otherwise
            // get a second entity via this path.
            if (_spawnContext.ContainsKey(vehicleId)) {
                _spawnContext[vehicleId] = (bestStart.StartNodeEntity, bestEnd.EndNodeEntity, bestEnd.Position, currentPosition ?? bestStart.Position, vehicleTransform, boundsCenter, boundsSize, bestStart);
            }
            else {
                _spawnContext.Add(vehicleId, (bestStart.StartNodeEntity, bestEnd.EndNodeEntity, bestEnd.Position, currentPosition ?? bestStart.Position, vehicleTransform, boundsCenter, boundsSize, bestStart));
                // This is the only place in this overload that creates an entity; every later
                // change for the ID goes through the context until OnSpawn registers it.
                _trafficSpawnerSystem.Spawn(spawnParams, true);
            }

            // False means a vehicle was still spawned, at the destination fallback; it does not
            // mean that nothing happened.
            return straightResult;
        }

        /// <summary>
        /// Inserts or refreshes the time of last use, so repeated spawns from one point extend its
        /// blocking window.
        /// </summary>
        private void MarkRecentlySpawned(LanePoint bestStart) {
            if (!_recentlySpawnedLanePoints.ContainsKey(bestStart)) {
                _recentlySpawnedLanePoints.Add(bestStart, TimeManager.CurrentTime);
            }
            else {
                _recentlySpawnedLanePoints[bestStart] = TimeManager.CurrentTime;
            }
        }



        // Moves an already spawned vehicle to a new destination
        public bool MoveVehicle(int id, float3 destinationPosition, bool resetVehicle = false) {
            // Ignore while the early spawn handover of this vehicle is still pending.
            if (_earlySpawnHandoverData.ContainsKey(id) || _pendingEarlySpawnActivations.ContainsKey(id)) {
                UnityEngine.Debug.LogWarning($"MoveVehicle called for vehicle {id} while early spawn is still pending — ignoring.");
                return false;
            }

            // Only registered vehicles can move. The vehicle's nearest unblocked lane point
            // becomes the single start, and end lane points are searched up to 500 m in 5 m steps.
            // Returns true also when the vehicle was teleported because no route exists.
            if (!_spawnedVehicles.TryGetValue(id, out var entity)) {
                return false;
            }

            // Reads the entity's simulated transform, not the GameObject's.
            LocalTransform currentLocaltransform = _entityManager.GetComponentData<LocalTransform>(entity);
            float3 currentPosition = currentLocaltransform.Position;
            float3 forward = math.mul(currentLocaltransform.Rotation, math.forward());


            // Within 1 m only OnDestinationReached is raised, without OnDestinationNearlyReached,
            // and the current route is left unchanged.
            if (Vector3.Distance(currentPosition, destinationPosition) < 1f) {
                OnDestinationReached?.Invoke(id);
                return true;
            }

            LanePoint currentLanePoint = FindNearestLanePointWithNode(currentPosition);
            // The start-at arguments exclude lane points on the vehicle's own path at or behind
            // its current waypoint, so a destination behind the vehicle on its own path is not
            // taken as an end option.
            List<LanePoint> allEnd = FindAllLanePoints(destinationPosition, currentLanePoint.GlobalPathIndex, currentLanePoint.LocalWaypointIndex, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 5f);
         
            List<LanePoint> allStart = new List<LanePoint>();
            allStart.Add(currentLanePoint);
            // When the search fails, the entity is teleported to the first end option and the
            // start becomes that same point. SetDestination then finds a distance under 1 m and
            // raises both arrival events after the end of the frame.
            if (!TryFindBestPath(allStart, allEnd, out var straightPath, out var bestPath)) {
                if (allEnd.Count == 0) return false;

                // If we are unable to find a path, but we have end options, we just set the vehicle to destination location.
                currentLanePoint = allEnd.First();
                bestPath = allEnd.First();
                straightPath = allEnd.First();
                SetPosition(entity, bestPath.Position, bestPath.Rotation);
            }

            // On a road network reset, the path component is aligned to the start lane point's
            // path, and the Found handler later enables TrafficSwitchTargetNodeRequestTag.
            if (resetVehicle) {
                AlignCurrentGlobalPathIndex(entity, currentLanePoint);
            }

            // With initSpawn false, SetDestination first waits for the end of the frame;
            // deferActivation false makes PathStatus.Found clear the idle state directly.
            StartCoroutine(SetDestination(entity, bestPath.StartNodeEntity, bestPath.EndNodeEntity, bestPath.Position, false, currentLanePoint.Position, resetVehicle, deferActivation: false));

            return true;
        }

        /// <summary>
        /// Entities without a TrafficPathComponent are left unchanged.
        /// </summary>
        private void AlignCurrentGlobalPathIndex(Entity entity, LanePoint start) {
            if (_entityManager.HasComponent<TrafficPathComponent>(entity)) {
                var trafficPathComponent = _entityManager.GetComponentData<TrafficPathComponent>(entity);
                trafficPathComponent.CurrentGlobalPathIndex = start.GlobalPathIndex;
                _entityManager.SetComponentData(entity, trafficPathComponent);
            }
        }

        // Moves an already spawned vehicle to the best reachable base entrance
        public bool MoveVehicleToBase(int id, List<Vector3> baseEntrances) {
            // Unlike MoveVehicle, this returns false when the vehicle had to be teleported, and it
            // has no guard for a pending early spawn.
            bool straightResult = true;

            if (!_spawnedVehicles.TryGetValue(id, out var entity)) {
                return false;
            }

            // The end options come from every entrance, so the cheapest reachable entrance wins.
            float3 currentPosition = _entityManager.GetComponentData<LocalTransform>(entity).Position;

            LanePoint currentLanePoint = FindNearestLanePointWithNode(currentPosition);
            List<LanePoint> allEnd = new List<LanePoint>();
            // The 0.5 m radius step makes the search around each entrance finer than elsewhere, at
            // the cost of up to 999 queries when the nearest lane point is far away.
            foreach (var be in baseEntrances)
                allEnd.AddRange(FindAllLanePoints(be, initialRadius: 1f, maxRadius: 500f, ignoreRecentlySpawned: false, radiusStep: 0.5f));

            List<LanePoint> allStart = new List<LanePoint>();
            allStart.Add(currentLanePoint);

            if (!TryFindBestPath(allStart, allEnd, out var straightPath, out var bestPath)) {
                if (allEnd.Count == 0) return false;

                // If we are unable to find a path, but we have end options, we just set the vehicle to destination location.
                currentLanePoint = allEnd.First();
                straightPath = allEnd.First();
                bestPath = allEnd.First();

                // The teleport target is the first end option from the first entrance that had
                // one.
                SetPosition(entity, bestPath.Position, bestPath.Rotation);

                straightResult = false;
            }

            // SetDestination waits for the end of the frame and keeps the idle state handling of a
            // normal move.
            StartCoroutine(SetDestination(entity, bestPath.StartNodeEntity, bestPath.EndNodeEntity, bestPath.Position, false, currentLanePoint.Position));

            return straightResult;
        }

        /// <summary>
        /// Only position and rotation are replaced; the scale in LocalTransform is kept.
        /// </summary>
        private void SetPosition(Entity entity, float3 position, quaternion rotation) {
            LocalTransform localTransform = _entityManager.GetComponentData<LocalTransform>(entity);
            localTransform.Position = position;
            localTransform.Rotation = rotation;
            _entityManager.SetComponentData(entity, localTransform);
        }

        // Returns true if a path exists between start and destination without spawning the vehicle
        public bool CanBeReached(float3 startPosition, float3 destinationPosition) {
            // Start options skip recently used lane points and include the other lanes of the same
            // road, so a freshly used spawn point can leave no start options and make this return
            // false.
            List<LanePoint> startOptions = FindAllLanePoints(startPosition, searchAdditionalNearPoints: true);
            List<LanePoint> endOptions = FindAllLanePoints(destinationPosition, ignoreRecentlySpawned: false);
            return DoesPathExist(startOptions, endOptions);
        }

        // Overload that checks from base entrances to a destination position
        public bool CanBeReached(List<Vector3> baseEntrances, float3 destinationPosition) {
            // Entrances are searched from 1 m with the defaults, which skip recently used lane
            // points and add lanes of the same road.
            List<LanePoint> allStart = new List<LanePoint>();
            foreach (var be in baseEntrances) allStart.AddRange(FindAllLanePoints(be, initialRadius: 1f));
            List<LanePoint> endOptions = FindAllLanePoints(destinationPosition, ignoreRecentlySpawned: false);
            return DoesPathExist(allStart, endOptions);
        }

        // Overload that checks reachability between two base-entrance sets
        public bool CanBeReached(List<Vector3> startBaseEntrances, List<Vector3> destinationBaseCEntrances) {
            // End options around the destination entrances keep recently used lane points.
            List<LanePoint> allStart = new List<LanePoint>();
            foreach (var be in startBaseEntrances) allStart.AddRange(FindAllLanePoints(be, initialRadius: 1f));
            List<LanePoint> allEnd = new List<LanePoint>();
            foreach (var be in destinationBaseCEntrances) allEnd.AddRange(FindAllLanePoints(be, ignoreRecentlySpawned: false));
            return DoesPathExist(allStart, allEnd);
        }

        // Overload that checks from a single world position to multiple destination entrances
        public bool CanBeReached(float3 startPosition, List<Vector3> destinationEntrances) {
            // Same option rules as the first overload, with end options gathered from every
            // destination entrance.
            List<LanePoint> allStart = FindAllLanePoints(startPosition, searchAdditionalNearPoints: true);
            List<LanePoint> allEnd = new List<LanePoint>();
            foreach (var be in destinationEntrances) allEnd.AddRange(FindAllLanePoints(be, ignoreRecentlySpawned: false));
            return DoesPathExist(allStart, allEnd);
        }

        // Overview on how much road is reachable from one point along with how much can reach one point.
        public RoadNetworkReachability GetRoadNetworkReachability(Vector3 position) {
            // Returns zeroed counts when no lane point is found or Init has not built the graph
            // view. The start path is that of the first returned lane point.
            EnsureGraph();

            List<LanePoint> lanePoints = FindAllLanePoints(position, ignoreRecentlySpawned: false);
            if (lanePoints.Count == 0 || !_graphView.IsCreated) {
                return default;
            }

            // Counts the graph nodes that have a path index; the forward and backward counts are
            // compared against this total.
            int n = _graphView.NodeCount;
            int totalNodes = 0;
            for (int i = 0; i < n; i++)
                if (_graph.GetPathData(i).PathIndex >= 0) totalNodes++;

            // Both counts include the start path itself, so an isolated path gives 1 and 1.
            int startGpi = lanePoints[0].GlobalPathIndex;
            return new RoadNetworkReachability {
                ReachableFromHere = BfsForward(startGpi, n),
                CanReachHere = BfsBackward(startGpi, n),
                TotalNodes = totalNodes
            };
        }

        // True if the nearest path at position can be reached from at least one other path
        public bool IsReachableFromNetwork(Vector3 position) {
            EnsureGraph();

            List<LanePoint> lanePoints = FindAllLanePoints(position, ignoreRecentlySpawned: false);
            if (lanePoints.Count == 0 || !_graphView.IsCreated) return false;

            int n = _graphView.NodeCount;
            // The count includes the start path itself, so more than 1 means at least one other
            // path leads into it.
            return BfsBackward(lanePoints[0].GlobalPathIndex, n) > 1;
        }

        /// <summary>
        /// Makes a single square query with half-width maxRadius. With the default 20, a point 28 m
        /// away diagonally still counts as nearby.
        /// </summary>
        public bool HasRoadNearby(Vector3 position, float maxRadius = 20f) {
            if (_cachedLanePoints == null) BuildLanePointCache();
            return FindAllLanePoints(position, initialRadius: maxRadius, maxRadius: maxRadius, ignoreRecentlySpawned: false).Count > 0;
        }

        // Forward BFS: counts the GPIs reachable from startGpi (including itself).
        // n must match _graphView.NodeCount (caller already has it).
        private int BfsForward(int startGpi, int n) {
            // Returns 0 for an index outside the view. Offsets must hold n + 1 entries, because
            // the last node reads Offsets[n] as its end.
            if (startGpi < 0 || startGpi >= n) return 0;
            // A temporary bit array, allocated and disposed within this call.
            var visited = new NativeBitArray(n, Allocator.Temp);
            var queue   = new Queue<int>();
            visited.Set(startGpi, true);
            queue.Enqueue(startGpi);
            int count = 1;
            while (queue.Count > 0) {
                int gpi = queue.Dequeue();
                // Successors of a node are the adjacency entries between its offset and the next
                // node's offset.
                int start = _graphView.Offsets[gpi], end = _graphView.Offsets[gpi + 1];
                for (int e = start; e < end; e++) {
                    int next = _graphView.Adj[e];
                    // Each node is counted once, when it is first discovered; indices outside
                    // 0..n-1 are ignored.
                    if (next >= 0 && next < n && !visited.IsSet(next)) {
                        visited.Set(next, true);
                        queue.Enqueue(next);
                        count++;
                    }
                }
            }
            visited.Dispose();
            return count;
        }

        // Backward BFS over predecessors:
        //   next in ConnectedByPaths  OR  current ∈ ParallelPaths(next) with length ≥ switchLaneDistance
        private int BfsBackward(int startGpi, int n) {
            // Walks predecessors from ConnectedByPaths, plus the parallel paths of the current
            // path when that path is long enough. With switchLaneDistance 4, a 3 m path
            // contributes no parallel paths.
            if (startGpi < 0 || startGpi >= n) return 0;
            var visited = new NativeBitArray(n, Allocator.Temp);
            var queue   = new Queue<int>();
            visited.Set(startGpi, true);
            queue.Enqueue(startGpi);
            int count = 1;
            while (queue.Count > 0) {
                int gpi = queue.Dequeue();

                var connectedBy = _graph.GetConnectedByPaths(gpi);
                for (int i = 0; i < connectedBy.Length; i++) {
                    int pred = connectedBy[i];
                    if (pred < 0 || pred >= n || visited.IsSet(pred)) continue;
                    // Unlike BfsForward, predecessors without a path index are neither counted nor
                    // expanded.
                    if (_graph.GetPathData(pred).PathIndex < 0) continue; // skip entries without a path index
                    visited.Set(pred, true); queue.Enqueue(pred); count++;
                }

                // The length test applies to the path being expanded, and the parallels come from
                // GetParallelPaths of that same path.
                if (_graph.GetPathData(gpi).PathLength >= switchLaneDistance) {
                    var parallels = _graph.GetParallelPaths(gpi, false);
                    for (int i = 0; i < parallels.Length; i++) {
                        int par = parallels[i];
                        if (par < 0 || par >= n || visited.IsSet(par)) continue;
                        if (_graph.GetPathData(par).PathIndex < 0) continue; // skip entries without a path index
                        visited.Set(par, true); queue.Enqueue(par); count++;
                    }
                }
            }
            visited.Dispose();
            return count;
        }

        // Returns the set of GPIs reachable forward from the nearest path at position
        public HashSet<int> GetForwardReachableIndices(Vector3 position) {
            // Unlike DoesPathExist, this builds a fresh set on every call rather than using the
            // reachability cache.
            EnsureGraph();
            List<LanePoint> lanePoints = FindAllLanePoints(position, ignoreRecentlySpawned: false);
            if (lanePoints.Count == 0 || !_graphView.IsCreated) return new HashSet<int>();
            // The start is the first returned lane point's path, and the set includes it.
            return BfsForwardSet(lanePoints[0].GlobalPathIndex, _graphView.NodeCount);
        }

        // Returns the set of GPIs that can reach position via the predecessor graph
        public HashSet<int> GetBackwardReachableIndices(Vector3 position) {
            EnsureGraph();
            List<LanePoint> lanePoints = FindAllLanePoints(position, ignoreRecentlySpawned: false);
            if (lanePoints.Count == 0 || !_graphView.IsCreated) return new HashSet<int>();
            return BfsBackwardSet(lanePoints[0].GlobalPathIndex, _graphView.NodeCount);
        }

        // Resolves the nearest path GPI from a world position
        public bool TryGetNearestPathIndex(Vector3 position, out int gpi, float maxRadius = 50f) {
            // Makes a single square query with half-width maxRadius; on a miss, gpi is -1.
            if (_cachedLanePoints == null) BuildLanePointCache();
            List<LanePoint> lanePoints = FindAllLanePoints(position, initialRadius: maxRadius, maxRadius: maxRadius, ignoreRecentlySpawned: false);
            // A path index of -1 is the "not found" value, so callers must check the return value.
            if (lanePoints.Count == 0) { gpi = -1; return false; }
            gpi = lanePoints[0].GlobalPathIndex;
            return true;
        }

        /// <summary>
        /// The visited set is the result: it contains the start and every node reached through the
        /// adjacency. The start index is not range-checked here.
        /// </summary>
        private HashSet<int> BfsForwardSet(int startGpi, int n) {
            var visited = new HashSet<int> { startGpi };
            var queue   = new Queue<int>();
            queue.Enqueue(startGpi);
            while (queue.Count > 0) {
                int gpi   = queue.Dequeue();
                // Same adjacency layout as in BfsForward.
                int start = _graphView.Offsets[gpi], end = _graphView.Offsets[gpi + 1];
                for (int e = start; e < end; e++) {
                    int next = _graphView.Adj[e];
                    if (next >= 0 && next < n && visited.Add(next)) queue.Enqueue(next);
                }
            }
            return visited;
        }

        /// <summary>
        /// Same predecessor and parallel rules as BfsBackward, but it returns the set of indices
        /// instead of a count.
        /// </summary>
        private HashSet<int> BfsBackwardSet(int startGpi, int n) {
            var visited = new HashSet<int> { startGpi };
            var queue   = new Queue<int>();
            queue.Enqueue(startGpi);
            while (queue.Count > 0) {
                // The try block covers one dequeued node, so an exception on that node is logged
                // and the search continues with the rest of the queue.
                try {
                    int gpi = queue.Dequeue();

                    var connectedBy = _graph.GetConnectedByPaths(gpi);
                    for (int i = 0; i < connectedBy.Length; i++) {
                        int pred = connectedBy[i];
                        if (pred >= 0 && pred < n && _graph.GetPathData(pred).PathIndex >= 0 && visited.Add(pred)) queue.Enqueue(pred);
                    }

                    if (_graph.GetPathData(gpi).PathLength >= switchLaneDistance) {
                        var parallels = _graph.GetParallelPaths(gpi, false);
                        for (int i = 0; i < parallels.Length; i++) {
                            int par = parallels[i];
                            if (par >= 0 && par < n && _graph.GetPathData(par).PathIndex >= 0 && visited.Add(par)) queue.Enqueue(par);
                        }
                    }
                }
                catch (Exception e) {
                    UnityEngine.Debug.LogException(e);
                }
            }
            return visited;
        }

        /// <summary>
        /// Per-ID state is cleared first. A vehicle that is still pending therefore loses its
        /// context, and OnSpawn returns its entity to the pool instead of registering it.
        /// Per-entity state and the queued ECS release only apply to a registered vehicle.
        /// </summary>
        public void DestroyVehicle(int vehicleId) {
            UnityEngine.Debug.Log($"Destroy vehicle {vehicleId}");
            _earlySpawnHandoverData.Remove(vehicleId);
            _pendingEarlySpawnActivations.Remove(vehicleId);
            _immediateArrivalIds.Remove(vehicleId);
            _spawnContext.Remove(vehicleId);
            // Pending vehicles stop here, so no OnVehicleEntityDestroyed is raised for them.
            if (!_spawnedVehicles.TryGetValue(vehicleId, out var entity)) return;
            _earlySpawnPathReady.Remove(entity);
            _earlySpawnActivateOnPath.Remove(entity);
            _disabledCollisionPermanently.Remove(entity);
            _boundsComponents.Remove(entity);
            // HidePath is queued before the release request, so the tag removal runs first.
            HidePath(entity);
            _spawnedVehicles.Remove(vehicleId);

            // The entity manager is captured in a local for the queued request.
            var em = _entityManager;
            EcsRequestManager.Instance.Enqueue(ecb =>
            {
                if (!em.Exists(entity))
                {
                    UnityEngine.Debug.LogError($"Entity not found: Destroy vehicle {vehicleId}");

                    // Still report the release so listeners can clean up.
                    UnityMainThreadDispatcher.Instance().Enqueue(() => {
                        OnVehicleEntityDestroyed?.Invoke(vehicleId);
                    });

                    return;
                }

                // Removes the Transform component object attached in OnSpawn and the traffic tags,
                // then enables the pooled tag; this mirrors OnSpawn's branch that returns
                // unclaimed entities to the pool.
                ecb.RemoveComponent<Transform>(entity);
                ecb.RemoveComponent<TrafficTag>(entity);
                ecb.RemoveComponent<HasDriverTag>(entity);

                ecb.AddComponent<CulledEventTag>(entity);
                ecb.AddComponent<PooledEventTag>(entity);
                ecb.SetComponentEnabled<PooledEventTag>(entity, true);

                // The event is queued to the main thread dispatcher instead of being raised inside
                // the queued request.
                UnityMainThreadDispatcher.Instance().Enqueue(() => {
                    OnVehicleEntityDestroyed?.Invoke(vehicleId);
                });

            }); 
        }

        // Returns current world position of tracked vehicle (falls back to spawn context)
        public Vector3 GetVehiclePosition(int vehicleId) {
            // A registered vehicle reports its entity position, and a pending one the initial
            // position of its context. Unknown IDs and exceptions both give Vector3.zero, which
            // looks the same as a vehicle at the origin.
            try {
                if (_spawnedVehicles.TryGetValue(vehicleId, out var entity))
                    return _entityManager.GetComponentData<LocalTransform>(entity).Position;
                // For a pending spawn this is where the vehicle was asked to appear, which may
                // differ from the start lane point.
                if (_spawnContext.TryGetValue(vehicleId, out var context))
                    return context.initialPosition;
                return Vector3.zero;
            }
            catch (Exception e) {
                UnityEngine.Debug.LogException(e);
                return Vector3.zero;
            }
        }

        // Sets world position/rotation of a spawned tracked vehicle by ID
        public void SetVehiclePosition(int vehicleId, Vector3 position, Quaternion rotation) {
            // Unknown and pending IDs are ignored silently; only the entity transform changes, not
            // the GameObject's.
            try {
                if (_spawnedVehicles.TryGetValue(vehicleId, out var entity)) {
                    var lt = _entityManager.GetComponentData<LocalTransform>(entity);
                    lt.Position = position;
                    lt.Rotation = rotation;
                    _entityManager.SetComponentData(entity, lt);
                }
            }
            catch (Exception e) {
                UnityEngine.Debug.LogException(e);
            }
        }

        // Sets world position/rotation of a directly specified entity
        public void SetVehiclePosition(Entity entity, Vector3 position, Quaternion rotation) {
            // The entity must have a LocalTransform; otherwise the exception is caught and logged.
            try {
                var lt = _entityManager.GetComponentData<LocalTransform>(entity);
                lt.Position = position;
                lt.Rotation = rotation;
                _entityManager.SetComponentData(entity, lt);
            }
            catch (Exception e) {
                UnityEngine.Debug.LogException(e);
            }
        }

        // Directly sets scalar speed and initialises velocity, movement and throttle of the entity.
        // The direction points from position towards the current destination waypoint.
        public void SetVehicleSpeed(Entity entity, float speed, float3 position) {
            // Only the components present on the entity are set. When the entity has
            // VelocityComponent and LocalTransform it must also have TrafficPathComponent,
            // otherwise the read throws and the exception is logged. For position (0,0,0),
            // waypoint (3,0,4) and speed 10, the direction is (0.6,0,0.8) and the velocity is
            // (6,0,8).
            try {
                if (_entityManager.HasComponent<SpeedComponent>(entity)) {
                    var speedComp = _entityManager.GetComponentData<SpeedComponent>(entity);
                    speedComp.Value = speed;
                    _entityManager.SetComponentData(entity, speedComp);
                }
                if (_entityManager.HasComponent<VelocityComponent>(entity) && _entityManager.HasComponent<LocalTransform>(entity)) {
                    var vel = _entityManager.GetComponentData<VelocityComponent>(entity);

                    // Direction from TrafficPathComponent destination rather than the spawn transform forward.
                    var pathData = _entityManager.GetComponentData<TrafficPathComponent>(entity);
                    // normalizesafe gives a zero vector when the position equals the waypoint, so
                    // the velocity becomes zero while the scalar speed keeps its value.
                    var dir = math.normalizesafe(pathData.DestinationWayPoint - position);
                    vel.Value = dir * speed;
                    _entityManager.SetComponentData(entity, vel);

                    if (_entityManager.HasComponent<TrafficMovementComponent>(entity)) {
                        var movementComp = _entityManager.GetComponentData<TrafficMovementComponent>(entity);
                        movementComp.LinearVelocity           = dir * speed;
                        movementComp.TargetSpeed              = speed;
                        movementComp.TargetDirection          = dir;
                        // A negative speed sets the movement direction to -1; zero counts as
                        // forward.
                        movementComp.CurrentMovementDirection = speed >= 0f ? 1 : -1;
                        // Fresh takeover: reset any inherited turn state.
                        movementComp.AngularVelocity          = float3.zero;
                        movementComp.SteeringAngle            = 0f;
                        movementComp.DesiredSteeringAngle     = 0f;
                        _entityManager.SetComponentData(entity, movementComp);
                    }

                    // Throttle proportional to speed over max speed, clamped to ±1.
                    if (_entityManager.HasComponent<VehicleInputReader>(entity) &&
                        _entityManager.HasComponent<TrafficSettingsComponent>(entity)) {
                        var input = _entityManager.GetComponentData<VehicleInputReader>(entity);
                        var settings = _entityManager.GetComponentData<TrafficSettingsComponent>(entity);
                        // The throttle is left untouched when the maximum speed is 0.001 or less.
                        // Otherwise a speed of 10 with a maximum of 20 gives a throttle of 0.5,
                        // and a speed of 30 clamps to 1.
                        if (settings.MaxSpeed > 0.001f) {
                            input.Throttle = math.clamp(speed / settings.MaxSpeed, -1f, 1f);
                            _entityManager.SetComponentData(entity, input);
                        }
                    }
                }
            }
            catch (Exception e) {
                UnityEngine.Debug.LogException(e);
            }
        }

        // Waits until any pending spawn of the vehicle has completed, then reports whether the vehicle is tracked
        // and not still waiting for its early spawn handover.
        public IEnumerator IsVehicleOnMap(int vehicleId, StrongBox<bool> result) {
            // Polls once per frame while a spawn is pending. If OnSpawn never removes the context,
            // the coroutine never finishes. The result comes back through a StrongBox because
            // iterator methods cannot have out parameters.
            while (_spawnContext.ContainsKey(vehicleId))
                yield return null;
            // An early spawn that is registered but still waiting for its handover reports false.
            result.Value = _spawnedVehicles.ContainsKey(vehicleId) && !_earlySpawnHandoverData.ContainsKey(vehicleId);
        }

        // True if the vehicle is spawned or its spawn is pending
        public bool IsVehicleOnMapOrIsSpawningOnMap(int vehicleId)
            => _spawnedVehicles.ContainsKey(vehicleId) || _spawnContext.ContainsKey(vehicleId);

        /// <summary>
        /// Scores a start lane point, start s and end e as the distance from s to the end of its
        /// path, plus the graph cost between paths, plus the distance from the end path's start to
        /// e. A point further along the start's own path is scored by straight-line distance. Start
        /// options that cannot beat the best total so far are skipped, each result is memoised per
        /// start lane point and end option list, and the native buffers are freed even on early
        /// returns.
        /// </summary>
        private bool TryFindBestPath(List<LanePoint> startOptions,
            List<LanePoint> endOptions,
            out LanePoint bestStart, out LanePoint bestEnd) {

            // Both outputs are null on every false return.
            bestStart = null;
            bestEnd = null;

            if (startOptions == null || startOptions.Count == 0 || endOptions == null || endOptions.Count == 0)
                return false;

            // Path costs are rebuilt on every call, and all three buffers are job allocations
            // freed in the finally block.
            var costCache = StaticPathfinderUtility.BuildPathCostCache(_graph, Allocator.TempJob);
            var endSet = new NativeBitArray(costCache.Count, Allocator.TempJob);
            var bestCost = new NativeArray<float>(costCache.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            int targetGpi = default;
            float targetDistance = default;

            try {
                // Resets every bit, so only the end paths set below count as targets.
                endSet.Clear();

                // End candidates grouped by path, with their distance from the path start.
                var endCandidates = new Dictionary<int, List<(LanePoint ep, float c)>>(endOptions.Count);
                // The smallest end cost is the lower bound used in the pruning test and in the
                // search budget.
                float minEndCost = float.MaxValue;

                foreach (var ep in endOptions) {
                    // The cast to uint turns negative indices into huge values, so one comparison
                    // skips indices that are below zero or beyond the cost cache.
                    if ((uint)ep.GlobalPathIndex >= (uint)costCache.Count) continue;
                    endSet.Set(ep.GlobalPathIndex, true);
                    // The end cost is the distance from the end path's start to the end lane
                    // point; several points on the same path are kept, and the cheapest one is
                    // chosen once the search settles on that path.
                    float c = math.distance(_graph.GetStartPosition(ep.GlobalPathIndex), ep.Position);
                    if (!endCandidates.TryGetValue(ep.GlobalPathIndex, out var list))
                        endCandidates[ep.GlobalPathIndex] = list = new List<(LanePoint, float)>(4);
                    list.Add((ep, c));
                    if (c < minEndCost) minEndCost = c;
                }

                // When every end option had an out-of-range index, the minimum is still
                // float.MaxValue and nothing can be routed.
                if (Mathf.Approximately(minEndCost, float.MaxValue)) return false; // no valid end candidates

                // Every path starts at infinity, and each end path is then seeded with its
                // cheapest end cost before the graph search reads the array.
                for (int i = 0; i < costCache.Count; i++)
                    bestCost[i] = float.PositiveInfinity;

                foreach (var egEntry in endCandidates)
                {
                    float bestEgCost = float.MaxValue;
                    foreach (var (_, ec) in egEntry.Value)
                        if (ec < bestEgCost) bestEgCost = ec;
                    bestCost[egEntry.Key] = bestEgCost;
                }

                float minTotalCost = float.MaxValue;
                LanePoint finalSp = null, finalEp = null;

                // The start options are scored independently; the overall minimum keeps the first
                // start that reaches it.
                foreach (var sp in startOptions) {
                    int gs = sp.GlobalPathIndex;
                    if ((uint)gs >= (uint)costCache.Count) continue;

                    // The start cost is the distance from the lane point to the end of its own
                    // path, the part of that path still to drive.
                    float spCost = math.distance(sp.Position, _graph.GetEndPosition(gs));
                    // Skips a start whose start cost plus the smallest possible end cost cannot
                    // beat the current best. For example, with spCost 12, minEndCost 5 and a best
                    // of 15, the bound 17 is already worse.
                    if (spCost + minEndCost >= minTotalCost && minTotalCost < float.MaxValue) continue;

                    // The key depends on the start lane point and the end options, so the memo
                    // entries are flushed by Init when the graph is rebuilt.
                    ulong key = BestLanePairKey.Make(sp, endOptions);
                    if (_bestLanePairCache.TryGet(key, out var cachedEp, out var cachedRestCost, out var cachedEndCost))
                    {
                        // A memo hit is only added up and compared with the best so far; no graph
                        // search runs for it.
                        float cachedCost = spCost + cachedRestCost + cachedEndCost;
                        if (cachedCost < minTotalCost) { minTotalCost = cachedCost; finalSp = sp; finalEp = cachedEp; }
                        continue;
                    }

                    // Closest end candidate further along the same path ("ahead on path").
                    LanePoint endPoint = null;
                    // float.MaxValue here means no end point lies ahead on the start's own path.
                    float totalCost = float.MaxValue;
                    for (int oi = 0; oi < endOptions.Count; oi++)
                    {
                        LanePoint eo = endOptions[oi];
                        if (eo.GlobalPathIndex != gs) continue;
                        // Only points with a higher waypoint index count, since a vehicle cannot
                        // drive backwards along its path.
                        if (eo.LocalWaypointIndex <= sp.LocalWaypointIndex) continue;
                        float c = math.distance(sp.Position, eo.Position);
                        if (c < totalCost) { totalCost = c; endPoint = eo; }
                    }

                    // Search the graph for a cheaper route to any end path within the remaining budget.
                    float cutoff = totalCost < minTotalCost ? totalCost : minTotalCost;
                    // The search may spend whatever remains once the start and minimum end costs
                    // are paid. For example, spCost 10, minEndCost 5 and a same-path cost of 18
                    // leave a budget of 3; without any cutoff the budget is -1.
                    float budget = cutoff < float.MaxValue ? cutoff - spCost - minEndCost : -1f;
                    // The search is skipped only when the budget lies between 0 and 0.001, where
                    // no route could beat the cutoff; any negative budget lets the search run.
                    bool search = budget < 0f || budget > 0.001f;
                    float restCost = 0f;
                    float endCost = 0f;
                    bool found = false;

                    if (search && StaticPathfinderUtility.TryGetBestToAnyTarget(gs, ref endSet, ref _graphView, ref costCache, bestCost, minEndCost, ref targetGpi, ref targetDistance, Allocator.TempJob, budget, true)) {
                        // The distance returned by the graph search includes the length of the
                        // target path, which is subtracted so that the end lane point's own end
                        // cost can be added instead.
                        float graphRestCost = targetDistance - costCache.SegLen[targetGpi];
                        LanePoint graphEndPoint = null;
                        float graphEndCost = float.MaxValue;
                        float graphTotalCost = float.MaxValue;

                        // Among the end lane points on the target path, the one with the lowest
                        // total is chosen.
                        if (endCandidates.TryGetValue(targetGpi, out var targets)) {
                            foreach (var (candidate, candidateCost) in targets) {
                                float candidateTotal = spCost + graphRestCost + candidateCost;
                                if (candidateTotal < graphTotalCost) {
                                    graphTotalCost = candidateTotal;
                                    graphEndPoint = candidate;
                                    graphEndCost = candidateCost;
                                }
                            }
                        }

                        // A graph route replaces the same-path point only when it is strictly
                        // cheaper.
                        if (graphTotalCost < totalCost) {
                            totalCost = graphTotalCost;
                            endPoint = graphEndPoint;
                            restCost = graphRestCost;
                            endCost = graphEndCost;
                            found = true;
                        }
                    }

                    // With only a same-path point, the whole cost after the start cost is stored
                    // as rest cost and the end cost as 0. For spCost 10 and totalCost 18 the rest
                    // cost is 8, so a later memo hit again adds up to 18.
                    if (!found && endPoint != null && totalCost < float.MaxValue) {
                        restCost = totalCost - spCost;
                        endCost = 0f;
                        found = true;
                    }

                    // A result is memoised even when it does not beat the current best, so later
                    // calls with the same start and end options can reuse it.
                    if (found) {
                        if (totalCost < minTotalCost) {
                            minTotalCost = totalCost;
                            finalSp = sp;
                            finalEp = endPoint;
                        }
                        _bestLanePairCache.Put(key, endPoint, restCost, endCost, true);
                    }
                    else {
                        // A failed start is memoised with no end point and its found flag set to
                        // false.
                        _bestLanePairCache.Put(key, null, 0f, 0f, false);
                    }
                }

                // Still float.MaxValue means no start produced a route or a memo hit.
                if (Mathf.Approximately(minTotalCost, float.MaxValue))
                    return false;

                bestStart = finalSp;
                bestEnd = finalEp;

                return true;
            }
            finally {
                // Every buffer is released here, for the early returns as well as for the normal
                // exit.
                if (bestCost.IsCreated)
                    bestCost.Dispose();
                if (endSet.IsCreated)
                    endSet.Dispose();
                if (costCache.IsCreated)
                    costCache.Dispose();
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each path index, in input order; lane points that share a
        /// path collapse to one index.
        /// </summary>
        private static List<int> GetUniquePathIndices(List<LanePoint> lanePoints) {
            // Preallocate capacity so the list amortizes growth instead of reallocating mid-fill.
            var indices = new List<int>(lanePoints.Count);
            var seen = new HashSet<int>();

            for (int i = 0; i < lanePoints.Count; i++) {
                int gpi = lanePoints[i].GlobalPathIndex;

                // HashSet.Add returns false for an index already seen, so no separate lookup is
                // needed.
                if (seen.Add(gpi)) {
                    indices.Add(gpi);
                }
            }

            return indices;
        }

        /// <summary>
        /// The returned set is shared with the cache, so callers must not modify it or later
        /// reachability answers would change. Init clears the cache on every rebuild.
        /// </summary>
        private HashSet<int> GetOrCreateForwardReachableSet(int startGpi)
        {
            // Use TryGetValue to avoid allocating on the common cache-hit path.
            if (_forwardReachabilityCache.TryGetValue(startGpi, out var cached))
                return cached;

            // Builds the set with the forward search over the current graph view.
            var reachable = BfsForwardSet(startGpi, _graphView.NodeCount);
            _forwardReachabilityCache[startGpi] = reachable;
            return reachable;
        }

        /// <summary>
        /// True as soon as any start path's forward set contains any end path. A forward set
        /// contains its own start, so a start and an end on the same path count as connected
        /// whatever their waypoint order. False when Init has not built the graph view.
        /// </summary>
        private bool DoesPathExist(List<LanePoint> startOptions, List<LanePoint> endOptions) {
            EnsureGraph();
            if (!_graphView.IsCreated) {
                return false;
            }

            if (startOptions == null || startOptions.Count == 0 ||
                endOptions == null || endOptions.Count == 0) {
                return false;
            }

            // Different lane points on one path share one cached search.
            var startIndices = GetUniquePathIndices(startOptions);
            var endIndices = GetUniquePathIndices(endOptions);

            if (startIndices.Count == 0 || endIndices.Count == 0)
                return false;

            // Destination set for membership checks against each reachable set
            var endIndexSet = new HashSet<int>(endIndices);

            // Stops at the first start that reaches any end.
            for (int i = 0; i < startIndices.Count; i++) {
                int startPathIndex = startIndices[i];
                HashSet<int> reachable = GetOrCreateForwardReachableSet(startPathIndex);
                foreach (var endPathIndex in endIndexSet) {
                    if (reachable.Contains(endPathIndex)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Grows a square around the position until some lane point falls inside, then keeps the
        /// closest lane point per lane segment, that is per start and end node pair. With the
        /// defaults the half-widths are 5, 10 and so on up to 500, at most 100 queries. The startAt
        /// indices exclude points on that path at or behind that waypoint, and their defaults of -1
        /// leave valid lane points unaffected.
        /// </summary>
        private List<LanePoint> FindAllLanePoints(float3 position, int startAtGlobalPathIndex = -1, int startAtLocalWaypointIndex = -1, bool searchAdditionalNearPoints = true, float initialRadius = 5f, float maxRadius = 500f, bool ignoreRecentlySpawned = true, float radiusStep = 5f) {
            if (_cachedLanePoints == null) {
                BuildLanePointCache();
            }

            // The search works in the ground plane: y is dropped and z becomes the second axis.
            Vector2 position2D = new Vector2(position.x, position.z);

            float currentRadius = initialRadius;
            Dictionary<(Entity, Entity), LanePoint> lanePoints = null;

            // If maxRadius is below initialRadius the loop never runs, and an empty list is
            // returned.
            while (currentRadius <= maxRadius) {
                Rect searchArea = new Rect(
                        position2D - Vector2.one * currentRadius,
                        Vector2.one * currentRadius * 2f
                    );

                // Each larger square is queried again from scratch, and lanePoints is rebuilt for
                // every radius.
                var candidates = _lanePointQuadtree.Query(searchArea);
                lanePoints = new Dictionary<(Entity, Entity), LanePoint>();

                foreach (var item in candidates) {
                    LanePoint option = item.Value;

                    // Skip lane points blocked by a recent spawn when requested.
                    if (ShoudLanePointBeIgnored(option) && ignoreRecentlySpawned) continue;

                    if (option.GlobalPathIndex == startAtGlobalPathIndex && option.LocalWaypointIndex <= startAtLocalWaypointIndex)
                        continue;


                    // Lane points of the same segment compete, and only the one nearest to the
                    // position survives.
                    var key = (option.StartNodeEntity, option.EndNodeEntity);
                    float sqrDistance = (item.Key - position2D).sqrMagnitude;

                    if (!lanePoints.TryGetValue(key, out var existing)) {
                        lanePoints[key] = option;
                    }
                    else {
                        float sqrDistanceExisting = math.distancesq(existing.Position.xz, (float2)position2D);
                        if (sqrDistance < sqrDistanceExisting) {
                            lanePoints[key] = option;
                        }
                    }
                }

                // The first radius that yields any lane point ends the search, even if a farther
                // square would add more lanes.
                if (lanePoints.Count > 0)
                    break;

                currentRadius += radiusStep;
            }

            // Null only when the loop never ran.
            var result = lanePoints?.Values.ToList() ?? new List<LanePoint>();

            // Given the allowed lane points, we expand out the range where we will start from. This increases the chance of us being able to find a path.
            if (searchAdditionalNearPoints && result.Count > 0) {
                AddOtherLanesPointsFromRoad(ref result, ignoreRecentlySpawned);
            }

            return result;
        }

        /// <summary>
        /// For each found lane point on a named road, collects the road's cached lane points on
        /// other paths and keeps one per path: the point nearest to the lane point being processed.
        /// The grouping is redone for each input, so a later input can replace an earlier pick.
        /// Points not in the list yet and not blocked are appended.
        /// </summary>
        private void AddOtherLanesPointsFromRoad(ref List<LanePoint> lanePoints, bool ignoreRecentlySpawned = true) {
            List<LanePoint> totalLanePoints = new List<LanePoint>();

            foreach (var lanePoint in lanePoints) {
                var globalPathIndex = lanePoint.GlobalPathIndex;
                var roadId = lanePoint.RoadId;
                // Lane points without a road ID have no sibling lanes to add.
                if (roadId == "") continue;

                if (_cachedLanePoints.TryGetValue(roadId, out var roadPolylines)) {
                    var otherPolylines = new List<LanePoint>();
                    foreach (var polyline in roadPolylines) {
                        // The lane point's own path is already represented, so its other points
                        // are not added.
                        if (polyline.GlobalPathIndex == globalPathIndex) continue;

                        otherPolylines.Add(polyline);
                    }

                    totalLanePoints.AddRange(otherPolylines);

                    // Grouping by path index leaves one candidate per path, so a road with lanes 7
                    // and 8 and a found point on 7 adds one point on 8.
                    totalLanePoints = totalLanePoints
                        .GroupBy(p => p.GlobalPathIndex)
                        .Select(g => g.OrderBy(p => math.distance(p.Position, lanePoint.Position)).First())
                        .ToList();
                }
            }

            // The blocking check runs only on the added points; the original entries stay in the
            // list.
            foreach (var lanePoint in totalLanePoints) {
                if (ShoudLanePointBeIgnored(lanePoint) && ignoreRecentlySpawned) continue;

                // Contains relies on LanePoint equality to avoid adding a point that is already in
                // the list.
                if (!lanePoints.Contains(lanePoint))
                    lanePoints.Add(lanePoint);
            }
        }

        /// <summary>
        /// Re-routes a registered vehicle to the last node of its fixed route with resetVehicle
        /// set. Entities that do not exist, or have no fixed route nodes, are skipped.
        /// </summary>
        public void ResetVehicle(Entity entity) {
            if (!_entityManager.Exists(entity) || !_entityManager.HasBuffer<FixedRouteNodeElement>(entity))
                return;

            var entityNodeBuffer = _entityManager.GetBuffer<FixedRouteNodeElement>(entity);
            if (entityNodeBuffer.Length == 0)
                return;

            // A linear reverse lookup from entity to vehicle ID over all registered vehicles.
            var vehicleId = _spawnedVehicles.FirstOrDefault(x => x.Value == entity).Key;
            var lastFixedRouteElement = entityNodeBuffer[entityNodeBuffer.Length - 1];
            MoveVehicle(vehicleId, lastFixedRouteElement.Position, true);
        }

        /// <summary>
        /// Blocked lane points are skipped. The square grows from 2 m by doubling, 2, 4, 8, 16, 32
        /// and 64, because 128 exceeds the default limit of 100; null is returned when nothing is
        /// found.
        /// </summary>
        private LanePoint FindNearestLanePointWithNode(float3 position, float maxSearchRadius = 100f) {
            if (_cachedLanePoints == null) {
                BuildLanePointCache();
            }

            Vector2 position2D = new Vector2(position.x, position.z);
            float searchRadius = 2f;
            LanePoint result = null;
            float minDistSq = float.MaxValue;

            while (searchRadius <= maxSearchRadius) {
                Rect searchArea = new Rect(
                    position2D - Vector2.one * searchRadius,
                    Vector2.one * searchRadius * 2f
                );

                foreach (var item in _lanePointQuadtree.Query(searchArea)) {
                    LanePoint lanePoint = item.Value;
                    // Blocked lane points are skipped here regardless of the caller, unlike in
                    // FindAllLanePoints.
                    if (ShoudLanePointBeIgnored(lanePoint)) continue;

                    float distSq = (item.Key - position2D).sqrMagnitude;
                    if (distSq < minDistSq) {
                        minDistSq = distSq;
                        result = lanePoint;
                    }
                }

                // The nearest hit within the first non-empty square wins; a larger square is not
                // checked.
                if (minDistSq < float.MaxValue) break;
                searchRadius *= 2f;
            }

            return result;
        }


        /// <summary>
        /// Blocks a lane point that was used for a spawn recently, or that lies on the same path
        /// within LanePointSpawnBlockedDistance of one. With a time scale factor of 1 the window is
        /// 5 s, so a point 6 m from a start used 3 s ago is blocked and one 12 m away is not.
        /// </summary>
        private bool ShoudLanePointBeIgnored(LanePoint lanePoint) {
            // Check exact lane point match first
            if (_recentlySpawnedLanePoints.ContainsKey(lanePoint)) {
                // Compares elapsed game time against the blocking window scaled by the time scale
                // factor.
                if ((TimeManager.CurrentTime - _recentlySpawnedLanePoints[lanePoint]).TotalSeconds < LanePointSpawnBlockedSeconds * TimeManager.StandardTimeScaleFactor) {
                    return true;
                }
                else {
                    // An expired exact entry is removed here, before the dictionary is enumerated
                    // below; expired entries on other lane points stay until they are looked up
                    // directly.
                    _recentlySpawnedLanePoints.Remove(lanePoint);
                }
            }

            // Check distance-based blocking for any lane point on the same path
            foreach (var key in _recentlySpawnedLanePoints.Keys) {
                // This same-path test covers points on the path that are not the exact key, and
                // also re-checks the exact key's time, which the first test already handled.
                if (key.GlobalPathIndex == lanePoint.GlobalPathIndex && (TimeManager.CurrentTime - _recentlySpawnedLanePoints[key]).TotalSeconds < LanePointSpawnBlockedSeconds * TimeManager.StandardTimeScaleFactor) {
                    float distance = math.distance(key.Position, lanePoint.Position);
                    if (distance < LanePointSpawnBlockedDistance) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finishes a spawn at the end of the frame. With a pending context the entity is tagged as
        /// user-spawned, routed or made free-roaming, registered, linked to its GameObject, given
        /// bounds and driving settings, and left idle until its path is ready. Without a context,
        /// because the vehicle was destroyed while pending, the entity returns to the pool.
        /// </summary>
        private IEnumerator OnSpawn(Entity entity) {
            // Waiting lets the spawner finish this frame's setup, and gives callers time to
            // replace the context of a pending ID.
            yield return new WaitForEndOfFrame();
            _entityManager.CompleteAllTrackedJobs(); // structural changes below need all tracked jobs completed
            // The HashID is the vehicle ID that the spawn methods stored as customInitIndex and
            // used as the _spawnContext key.
            int vehicleId = _entityManager.GetComponentData<TrafficSpawnCallbackTag>(entity).HashID;

            if (_spawnContext.TryGetValue(vehicleId, out var context)) {

                // Mark user-spawned agents so they can be told apart from background traffic
                if (_entityManager.Exists(entity)) {
                    _entityManager.AddComponent<UserSpawnedVehicleTag>(entity);
                }

                // Evaluated before any yield, so the branch chosen below stays consistent even if
                // the handover data is consumed meanwhile.
                bool isEarlySpawn = _earlySpawnHandoverData.ContainsKey(vehicleId);

                // With initSpawn true, SetDestination runs without its extra frame wait; yielding
                // the iterator runs it as a nested coroutine before setup continues.
                if (context.endNodeEntity != Entity.Null) {
                    // Early-spawned vehicles defer clearing their idle state until the exit handover.
                    yield return SetDestination(entity, context.startNodeEntity, context.endNodeEntity, context.destination, true, context.initialPosition, deferActivation: isEarlySpawn);
                }
                else {
                    // Create a spawn without a destination. Used by background traffic. The traffic will be allowed to drive freely from random to random point.
                    if (_entityManager.Exists(entity))
                        _entityManager.AddComponent<TrafficNoTargetTag>(entity);

                    // Free-roaming traffic drives without bounds; DisableCollision runs without
                    // waiting, and its request is queued.
                    yield return DisableCollision(entity, delay: false);
                }

                // Jobs are completed again because the nested coroutine may have let jobs be
                // scheduled.
                _entityManager.CompleteAllTrackedJobs(); // structural changes below need all tracked jobs completed

                // Dictionary.Add throws if the ID is already registered. Registering before the
                // driving rights and speed multiplier calls below is required, since both look the
                // entity up by ID.
                _spawnedVehicles.Add(vehicleId, entity);
                _spawnContext.Remove(vehicleId);

                // Early-spawn entities keep CopyTransformToGameObject disabled until the exit handover
                // (PerformEarlySpawnActivation) re-enables it.
                if (!isEarlySpawn) {
                    // A normal spawn links the GameObject right away: interpolation is seeded with
                    // the current transform on both ends, so there is no initial jump, and the
                    // GameObject is moved onto the entity and activated.
                    if (_entityManager.Exists(entity))
                        _entityManager.AddComponent<CopyTransformToGameObject>(entity);

                    var localTransform = _entityManager.GetComponentData<LocalTransform>(entity);
                    _entityManager.AddComponentData(entity, new InterpolateTransformDataNoPhysics {
                        PreviousPosition = localTransform.Position,
                        PreviousRotation = localTransform.Rotation,
                        CurrentPosition = localTransform.Position,
                        CurrentRotation = localTransform.Rotation
                    });

                    // Attaching the Transform as a component object is what DestroyVehicle later
                    // removes again.
                    _entityManager.AddComponentObject(entity, context.transform);
                    context.transform.position = localTransform.Position;
                    context.transform.rotation = localTransform.Rotation;
                    context.transform.gameObject.SetActive(true);
                }
                else {
                    // An early spawn gets the copy component disabled, so its GameObject stays
                    // where it is until PerformEarlySpawnActivation enables copying.
                    if (_entityManager.Exists(entity))
                        _entityManager.AddComponent<CopyTransformToGameObject>(entity);
                    _entityManager.SetComponentEnabled<CopyTransformToGameObject>(entity, false);

                    var localTransform = _entityManager.GetComponentData<LocalTransform>(entity);
                    _entityManager.AddComponentData(entity, new InterpolateTransformDataNoPhysics {
                        PreviousPosition = localTransform.Position,
                        PreviousRotation = localTransform.Rotation,
                        CurrentPosition = localTransform.Position,
                        CurrentRotation = localTransform.Rotation
                    });
                    // The GameObject is linked but neither moved nor activated here.
                    _entityManager.AddComponentObject(entity, context.transform);
                }

                // Clears the same culled and pooled tags that DestroyVehicle and the pool branch
                // below add.
                _entityManager.RemoveComponent<CulledEventTag>(entity);

                _entityManager.RemoveComponent<PooledEventTag>(entity);

                // The component is added first when missing so that SetComponentData below does
                // not throw.
                if (!_entityManager.HasComponent<BoundsComponent>(entity)) {
                    _entityManager.AddComponent<BoundsComponent>(entity);
                }

                // The stored size is converted to half extents, so a size of (4, 2, 2) becomes
                // extents of (2, 1, 1).
                var bc = new BoundsComponent() {
                    Extents = context.boundsSize / 2f,
                    Center = context.boundsCenter,
                };

                _entityManager.SetComponentData(entity, bc);

                // Rights requested while the vehicle was pending are applied now; otherwise the
                // multiplier values 1.4 and 2.77 are set, the same ones
                // DisableSpecialDrivingRights restores.
                if (_enableSpecialDrivingRightsVehicleIds.Contains(vehicleId)) {
                    EnableSpecialDrivingRights(vehicleId);
                    _enableSpecialDrivingRightsVehicleIds.Remove(vehicleId);
                }
                else {
                    // Queued through EcsRequestManager, so the values take effect when the request
                    // runs.
                    SetPreferredSpeedMultiplier(vehicleId, 1.4f, 2.77f);
                }

                // Idle until the path is ready; cleared by the path status handler or the early spawn handover.
                _entityManager.AddIdleState(entity, TrafficIdleState.FirstFrameActivate);

                // Early spawns raise OnVehicleEntityCreated from PerformEarlySpawnActivation
                // instead, which runs here only if the handover arrived during bootstrapping.
                if (!isEarlySpawn) {
                    OnVehicleEntityCreated?.Invoke(entity, vehicleId);
                }
                else {
                    // Apply any exit-position/speed handover that arrived while this entity was still bootstrapping.
                    if (_pendingEarlySpawnActivations.TryGetValue(vehicleId, out var pending)) {
                        PerformEarlySpawnActivation(vehicleId, entity, pending.exitPosition, pending.exitRotation, pending.exitSpeed);
                    }
                }

                // Deferred from SetDestination: the vehicle spawned at its destination — signal arrival now.
                if (_immediateArrivalIds.Remove(vehicleId)) {
                    OnDestinationNearlyReached?.Invoke(vehicleId);
                    OnDestinationReached?.Invoke(vehicleId);
                }
            }
            else if (_entityManager.Exists(entity)) {
                // The vehicle was destroyed before its spawn finished: its entity goes back to the pool.
                _entityManager.RemoveComponent<TrafficTag>(entity);
                // The pending vehicle never got its Transform attached, so only the tags are
                // changed, as in DestroyVehicle.
                _entityManager.RemoveComponent<HasDriverTag>(entity);
                _entityManager.AddComponent<CulledEventTag>(entity);
                _entityManager.AddComponent<PooledEventTag>(entity);
                _entityManager.SetComponentEnabled<PooledEventTag>(entity, true);
            }
        }

        /// <summary>
        /// Routes the entity to destinationPosition. Outside the initial spawn it waits for the end
        /// of the frame, and a start within 1 m of the destination only signals arrival. Otherwise
        /// it clears any no-target state, restores collision, replaces the entity's status handler
        /// and asks the path service to follow the destination.
        /// </summary>
        private IEnumerator SetDestination(Entity entity, Entity sourceNodeEntity, Entity destinationEndNode, float3 destinationPosition, bool initSpawn, float3 startPosition, bool resetVehicle = false, bool deferActivation = false) {
            if (!initSpawn) {
                yield return new WaitForEndOfFrame();
            }

            // The 1 m test compares the given start position, not the entity's live position.
            if (Vector3.Distance(startPosition, destinationPosition) < 1f) {
                // Reading the HashID requires the entity to still have TrafficSpawnCallbackTag.
                int id = _entityManager.GetComponentData<TrafficSpawnCallbackTag>(entity).HashID;
                if (initSpawn) {
                    // Defer — entity not yet in _spawnedVehicles at this point, so OnSpawn signals arrival
                    // after it has registered the entity.
                    _immediateArrivalIds.Add(id);
                }
                else {
                    OnDestinationNearlyReached?.Invoke(id);
                    OnDestinationReached?.Invoke(id);
                }
                yield break;
            }

            // This runs for entities with the no-target tag and for entities without a fixed route
            // component; the idle state is cleared at once while the tag removal is queued.
            if (_entityManager.HasComponent<TrafficNoTargetTag>(entity) || !_entityManager.HasComponent<TrafficFixedRouteComponent>(entity)) {
                // The vehicle gets a target now: remove the no-target tag and idle state.
                EcsRequestManager.Instance.Enqueue(ecb => {
                    if (!_entityManager.Exists(entity))
                    {
                        UnityEngine.Debug.LogError($"Entity not found: Remove traffic no target tag");
                        return;
                    }

                    ecb.RemoveComponent<TrafficNoTargetTag>(entity);
                });
                // NoTarget is a separate idle reason from FirstFrameActivate, which the Found
                // handler clears.
                _entityManager.RemoveIdleState(entity, TrafficIdleState.NoTarget);
            }

            // Re-enable collision in case it was disabled by DisableCollision earlier.
            EnableCollision(entity);
         
            // Unsubscribing the previous handler keeps a re-routed vehicle from getting events for
            // its old destination, and from getting two Complete callbacks.
            if (_pathStatusHandlers.TryGetValue(entity, out var oldHandler)) {
                ((EntityCustomPathServiceBase)trafficCustomPathService).OnStatusUpdated -= oldHandler;
                _pathStatusHandlers.Remove(entity);
            }

            Action<Entity, PathStatus> handler = null;
            // The event is shared by all vehicles, so each handler ignores other entities.
            handler = (targetEntity, pathstatus) => {
                if (targetEntity != entity)
                    return;

                // With deferActivation, the idle state is cleared only when both the path and the
                // exit handover are ready; whichever comes second clears it, using the two
                // early-spawn sets as the handshake.
                if (pathstatus == PathStatus.Found) {
                    // Early spawn: clear the idle state only once the exit handover has happened.
                    if (deferActivation) {
                        if (_earlySpawnActivateOnPath.Remove(entity)) {
                            // Handover already happened — clear the idle state now.
                            _entityManager.RemoveIdleState(entity, TrafficIdleState.FirstFrameActivate);
                        }
                        else {
                            _earlySpawnPathReady.Add(entity);
                        }
                    }
                    else {
                        _entityManager.RemoveIdleState(entity, TrafficIdleState.FirstFrameActivate);
                    }

                    // A no-target tag that came back before the path was found is removed again;
                    // if that throws, the removal is still queued from the catch block.
                    try {
                        if (_entityManager.HasComponent<TrafficNoTargetTag>(entity)) {
                            EcsRequestManager.Instance.Enqueue(ecb =>
                            {
                                if (!_entityManager.Exists(entity))
                                {
                                    UnityEngine.Debug.LogError($"Entity not found: Remove traffic no target tag2");
                                    return;
                                }

                                // Entity may drop this TrafficNoTargetTag themself
                                if (_entityManager.HasComponent<TrafficNoTargetTag>(entity)) ecb.RemoveComponent<TrafficNoTargetTag>(entity);
                            });
                            _entityManager.RemoveIdleState(entity, TrafficIdleState.NoTarget);
                        }
                    }
                    catch (Exception e) {
                        UnityEngine.Debug.LogException(e);

                        EcsRequestManager.Instance.Enqueue(ecb =>
                        {
                            if (!_entityManager.Exists(entity))
                            {
                                UnityEngine.Debug.LogError($"Entity not found: Remove traffic no target tag3 ");
                                return;
                            }
                            if (_entityManager.HasComponent<TrafficNoTargetTag>(entity)) ecb.RemoveComponent<TrafficNoTargetTag>(entity);
                        });
                    }
                    // Only a road-network reset requests a target node switch, and only for
                    // entities that have the request tag.
                    if (resetVehicle && _entityManager.HasComponent<TrafficSwitchTargetNodeRequestTag>(entity)) {
                        _entityManager.SetComponentEnabled<TrafficSwitchTargetNodeRequestTag>(entity, true);
                    }
                }

                // Arrival unsubscribes the handler and forgets it, then strips bounds and obstacle
                // handling through DisableCollision after the end of the frame.
                if (pathstatus == PathStatus.Complete) {
                    OnDestinationReached?.Invoke(_entityManager.GetComponentData<TrafficSpawnCallbackTag>(entity).HashID);
                    ((EntityCustomPathServiceBase)trafficCustomPathService).OnStatusUpdated -= handler;
                    _pathStatusHandlers.Remove(entity);

                    StartCoroutine(DisableCollision(entity));
                }

                if (pathstatus == PathStatus.Approaching) {
                    OnDestinationNearlyReached?.Invoke(_entityManager.GetComponentData<TrafficSpawnCallbackTag>(entity).HashID);
                }

                // At this status the path service is called again with the stored end node as well
                // as the position.
                if (pathstatus == PathStatus.DriveToDestinationPoint) {
                    ((EntityCustomPathServiceBase)trafficCustomPathService).SetFollowPath(entity, destinationEndNode, destinationPosition);
                }
            };

            ((EntityCustomPathServiceBase)trafficCustomPathService).OnStatusUpdated += handler;
            // Stored so the next SetDestination call for this entity can unsubscribe it.
            _pathStatusHandlers[entity] = handler;

            // The first request passes only the position; the end node is supplied later on
            // DriveToDestinationPoint.
            trafficCustomPathService.SetFollowPath(entity, destinationPosition);
        }

        /// <summary>
        /// Only acts when DisableCollision saved bounds for the entity; otherwise it does nothing.
        /// The permanent-off set is checked now and again when the queued request runs, since it
        /// may change in between.
        /// </summary>
        private void EnableCollision(Entity entity) {
            if (_disabledCollisionPermanently.Contains(entity)) return;
            if (_boundsComponents.TryGetValue(entity, out var boundsComponent)) {
                EcsRequestManager.Instance.Enqueue(ecb =>
                {
                    if (!_entityManager.Exists(entity))
                    {
                        UnityEngine.Debug.LogError($"Entity not found: Enable collision");
                        return;
                    }
                    if (_disabledCollisionPermanently.Contains(entity)) return;

                    // The saved bounds are re-added and then forgotten; the approach data that
                    // DisableCollision changed is left as it is.
                    ecb.AddComponent(entity, boundsComponent);

                    if (_entityManager.HasComponent<TrafficObstacleComponent>(entity)) {
                        var obstacleComponent = _entityManager.GetComponentData<TrafficObstacleComponent>(entity);
                        obstacleComponent.IgnoreType = IgnoreType.None;
                        _entityManager.SetComponentData(entity, obstacleComponent);
                    }

                    if (_entityManager.HasComponent<TrafficCustomApproachTag>(entity)) {
                        if (_disabledCollisionPermanently.Contains(entity)) return;

                        ecb.RemoveComponent<TrafficCustomApproachTag>(entity);
                    }

                    _boundsComponents.Remove(entity);
                });
            }
        }

        // Could be disabled by calling EnableSpecialDrivingRights 
        public void EnableCollisionPermanently(int vehicleId) {
            // Removes the entity from the permanent set before calling EnableCollision, whose
            // early return would otherwise block the restore. Nothing is restored if no bounds
            // were saved.
            if (_spawnedVehicles.TryGetValue(vehicleId, out var entity)) {
                _disabledCollisionPermanently.Remove(entity);

                EnableCollision(entity);
            }
        }

        /// <summary>
        /// Unknown and pending IDs are ignored; EnableSpecialDrivingRights remembers pending IDs
        /// itself.
        /// </summary>
        public void DisableCollisionPermanently(int vehicleId) {
            if (_spawnedVehicles.TryGetValue(vehicleId, out var entity)) {
                _disabledCollisionPermanently.Add(entity);                
                
                // Disables without the end-of-frame delay.
                StartCoroutine(DisableCollision(entity, false));
            }
        }

        /// <summary>
        /// Saves and removes the bounds, makes the obstacle check ignore obstacles, and sets the
        /// approach type to None with an approach speed of -1 plus the custom approach tag. With
        /// delay it first waits for the end of the frame.
        /// </summary>
        private IEnumerator DisableCollision(Entity entity, bool delay = true) {
            if (delay)
                yield return new WaitForEndOfFrame();

            EcsRequestManager.Instance.Enqueue(ecb =>
            {
                if (!_entityManager.Exists(entity))
                {
                    UnityEngine.Debug.LogError($"Entity not found: Remove bounds component ");
                    return;
                }
                // Saving overwrites earlier bounds, so EnableCollision restores the most recent
                // ones.
                if (_entityManager.HasComponent<BoundsComponent>(entity)) {
                    var boundsComponent = _entityManager.GetComponentData<BoundsComponent>(entity);
                    _boundsComponents[entity] = boundsComponent;
                    ecb.RemoveComponent<BoundsComponent>(entity);
                }

                if (_entityManager.HasComponent<TrafficObstacleComponent>(entity)) {
                    var obstacleComponent = _entityManager.GetComponentData<TrafficObstacleComponent>(entity);
                    obstacleComponent.IgnoreType = IgnoreType.Obstacle;
                    _entityManager.SetComponentData(entity, obstacleComponent);
                }

                if (_entityManager.HasComponent<TrafficApproachDataComponent>(entity)) {
                    var approachComponent = _entityManager.GetComponentData<TrafficApproachDataComponent>(entity);
                    approachComponent.ApproachType = ApproachType.None;
                    approachComponent.ApproachSpeed = -1f;
                    _entityManager.SetComponentData(entity, approachComponent);

                    ecb.AddComponent<TrafficCustomApproachTag>(entity);
                }
            });
        }

        /// <summary>
        /// For a registered vehicle, sets the multiplier values 2 and 8.3 and turns collision off
        /// permanently. Any other ID, pending or unknown, is remembered and applied by OnSpawn if
        /// that ID spawns.
        /// </summary>
        public void EnableSpecialDrivingRights(int vehicleId) {

            if (_spawnedVehicles.TryGetValue(vehicleId, out var entity)) {
                
                SetPreferredSpeedMultiplier(vehicleId, 2f, 8.3f);
                DisableCollisionPermanently(vehicleId);
            }
            else {
                _enableSpecialDrivingRightsVehicleIds.Add(vehicleId);
            }
        }

        /// <summary>
        /// Restores the multiplier values OnSpawn uses by default and re-enables collision; the
        /// pending request is dropped for IDs not yet registered.
        /// </summary>
        public void DisableSpecialDrivingRights(int vehicleId) {
            SetPreferredSpeedMultiplier(vehicleId, 1.4f, 2.77f);
            EnableCollisionPermanently(vehicleId);
            _enableSpecialDrivingRightsVehicleIds.Remove(vehicleId);
        }

        public void StopVehicle(Entity entity) {
            SetVehicleStopped(entity, true);
        }

        public void ContinueStoppedVehicle(Entity entity) {
            SetVehicleStopped(entity, false);
        }

        /// <summary>
        /// A stopped vehicle has its AliveTag disabled; entities without that component are not
        /// affected.
        /// </summary>
        private void SetVehicleStopped(Entity entity, bool stopped) {
            if (_entityManager.HasComponent<AliveTag>(entity)) {
                _entityManager.SetComponentEnabled<AliveTag>(entity, !stopped);
            }
        }

        // Returns current speed in km/h; zero when vehicle absent
        public float GetVehicleSpeedKmh(int vehicleId) => GetVehicleSpeedMs(vehicleId) * 3.6f;

        // Returns current speed in m/s; zero when vehicle absent
        public float GetVehicleSpeedMs(int vehicleId) {
            // Reads SpeedComponent; 10 m/s reported here becomes 36 km/h in GetVehicleSpeedKmh.
            if (_spawnedVehicles.TryGetValue(vehicleId, out var entity) && _entityManager.HasComponent<SpeedComponent>(entity))
                return _entityManager.GetComponentData<SpeedComponent>(entity).Value;
            return 0f;
        }

        /// <summary>
        /// Applied through a queued request for registered vehicles only. The component is read
        /// when the request runs, so its other fields keep their values, and a missing component is
        /// added with defaults plus these two fields.
        /// </summary>
        public void SetPreferredSpeedMultiplier(int vehicleId, float multiplier, float minSpeeding) {
            if (_spawnedVehicles.TryGetValue(vehicleId, out var entity)) {

                EcsRequestManager.Instance.Enqueue(ecb =>
                {
                    if (!_entityManager.Exists(entity))
                    {
                        UnityEngine.Debug.LogError($"Entity not found: Driver Behaviour component {vehicleId}");
                        return;
                    }
                    bool hasDriverBehaviorComponent = _entityManager.HasComponent<DriverBehaviourComponent>(entity);

                    var driverBehaviourComponent = hasDriverBehaviorComponent ? _entityManager.GetComponentData<DriverBehaviourComponent>(entity) : new DriverBehaviourComponent();
                    driverBehaviourComponent.PreferredSpeedMultiplier = multiplier;
                    driverBehaviourComponent.PreferredMinSpeeding = minSpeeding;

                    if (hasDriverBehaviorComponent) {
                        ecb.SetComponent(entity, driverBehaviourComponent);
                    }
                    else {
                        ecb.AddComponent(entity, driverBehaviourComponent);
                    }
                });
            }
        }

        /// <summary>
        /// Only the native graph view is released here; Init builds a new one.
        /// </summary>
        private void OnDisable() {
            if (_graphView.IsCreated)
                _graphView.Dispose();
        }

        /// <summary>
        /// Only this component's bookkeeping is cleared; entities that are still spawned are
        /// neither destroyed nor pooled here.
        /// </summary>
        private void OnDestroy() {
            // Clear all managed collections
            _spawnedVehicles?.Clear();
            _spawnContext?.Clear();
            _earlySpawnHandoverData?.Clear();
            _earlySpawnPathReady?.Clear();
            _earlySpawnActivateOnPath?.Clear();
            _pendingEarlySpawnActivations?.Clear();
            _immediateArrivalIds?.Clear();
            _disabledCollisionPermanently?.Clear();
            _recentlySpawnedLanePoints?.Clear();
            _enableSpecialDrivingRightsVehicleIds?.Clear();
            _soundEntities?.Clear();
            _pathStatusHandlers?.Clear();
            _bestLanePairCache?.Clear();
            _forwardReachabilityCache?.Clear();
            _boundsComponents?.Clear();
            _lanePointQuadtree?.Clear();
            // Setting the cache to null lets any later lookup rebuild it on demand.
            _cachedLanePoints = null;

            if (_graphView.IsCreated)
                _graphView.Dispose();

            // Callers reaching Instance after this see null.
            Instance = null;
        }
    }
}
